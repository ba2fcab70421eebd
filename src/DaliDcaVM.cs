/*
 * Wraps each supplied device in a ChannelManager and exposes them, the project title and the
 * project notes to the UI, along with progress and status values. WorkProgress and StatusMessage
 * raise change notifications through ViewModelBase only when their value actually changes. Message
 * boxes are passed on to DcaAppMain.Instance.ActiveUI when one is set. Dispose disposes every
 * ChannelManager before the base class clears its handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Knx.Ets.Sdk.Project;
using Dalie64.Localization;
using System.Collections;
using System.Windows;
using Briritor.Dalie64.DcaApp;
using Knx.Ets.Sdk;
using System.Threading;

namespace Dalie64.DcaApp
{
    public class DaliDcaVM : ViewModelBase, IProgressIndicator, IMessageDisplay
    {
        public DaliDcaVM(IEnumerable<Device> theDevices, Func<String> theTitleFunc, Project theProject)
        {
            mGetTitle = theTitleFunc;
            mProject = theProject;

            // ToList builds the managers once, so Devices, ActiveDevice and Dispose all see the
            // same instances; a lazy Select would create new managers on every enumeration.
            mDevices = theDevices.Select(device => new ChannelManager(device) ).ToList();
            // SetFactory's result is used to set the culture, which is taken from the current
            // thread's UI culture at construction.
            LanguageContext.Instance.SetFactory(Dalie64.Localization.XmlLangDictionary.LoadDictionary).Culture = Thread.CurrentThread.CurrentUICulture;
        }

        #region IProgressIndicator

        private int mLoadProgress;
        private string mStatusMessage;       

        #endregion IProgressIndicator

        #region INotifyPropertyChanged

        #region Properties

        public String Title
        {
            // Calls the supplied function on every read, so the title is never cached, and no
            // change notification is raised for it.
            get { return this.mGetTitle(); }
        }

        public String ProjectNotes
        {
            // Decodes the add-in data stored under ProjectNotesId as UTF-8, giving an empty string
            // when that entry holds no data.
            get { return mProject.AddinData[DcaAppMain.Instance.ProjectNotesId].Data == null ? string.Empty : Encoding.UTF8.GetString(mProject.AddinData[DcaAppMain.Instance.ProjectNotesId].Data); }
            set { ; }
        }

        public IEnumerable<ChannelManager> Devices
        {
            get { return mDevices; }
        }

        public ChannelManager ActiveDevice
        {
            // Always the first manager; ElementAt(0) throws when the device list is empty.
            get { return mDevices.ElementAt(0); }
        }

        #endregion

        #region IProgressIndicator

        public int WorkProgress
        {
            get { return mLoadProgress; }
            set
            {
                // Negative values are ignored, and setting the current value again raises no
                // notification.
                if (value >= 0 && value != mLoadProgress)
                {
                    mLoadProgress = value;
                    NotifyPropertyChanged("WorkProgress");
                }
            }
        }

        /// <summary>
        /// Status message to be displayed on the UI
        /// </summary>
        public string StatusMessage
        {
            get { return mStatusMessage; }
            set
            {
                if (value != mStatusMessage)
                {
                    mStatusMessage = value;
                    NotifyPropertyChanged("StatusMessage");
                }
            }
        }

        public MessageBoxResult ShowMessageBox(string theMessage, string theCaption = null, MessageBoxButton theButtons = MessageBoxButton.OK, MessageBoxImage theIcon = MessageBoxImage.None)
        {
            // With no active UI, nothing is shown and MessageBoxResult.None is returned.
            if (DcaAppMain.Instance.ActiveUI == null)
                return MessageBoxResult.None;
            return DcaAppMain.Instance.ActiveUI.ShowMessageBox(theMessage, theCaption, theButtons, theIcon);            
        }

        public void LogMessage(String theMessage)
        {                      
            // Each entry is the local time in brackets, then the message, then a newline.
            String lMessage = string.Format("[{0}] {1}\n", DateTime.Now, theMessage);
            ProjectNotes += lMessage;    
        }


        public void ShowProgress(Int32 theValue, String theMessage)
        {
            WorkProgress = theValue;
            // A null message keeps the previous status, while an empty string clears it.
            if (theMessage != null)
                StatusMessage = theMessage;
        }

        public void ResetProgressIndicator()
        {
            WorkProgress = 0;
            StatusMessage = string.Empty;
        }

        #endregion

        #endregion INotifyPropertyChanged

        #region IDispose

        public override void Dispose()
        {           
            // Managers are disposed first, then base.Dispose drops the PropertyChanged handlers
            // and dispatcher.
            foreach (ChannelManager lDevice in mDevices)
                lDevice.Dispose();
            base.Dispose();
        }

        #endregion IDispose

        #region Private Properties

        private readonly Func<String> mGetTitle;
        private IEnumerable<ChannelManager> mDevices;
        private Project mProject;

        #endregion Private Properties

  
    

    }
}
