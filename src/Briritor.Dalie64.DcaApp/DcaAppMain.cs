/*
 * The add-in's entry point, shared through one static instance. Start records the project and
 * makes sure it has an add-in data entry under ProjectNotesId. It then builds a DaliDcaVM from the
 * devices and the title callback, makes it the DataContext of a new MainDialog, and starts each
 * ChannelManager's Initialize on the thread pool without waiting for it. Close disposes that view
 * model and drops the dialog. ShowAppHelp goes through ActiveUI, so it is meant for the time
 * between Start and Close.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Dalie64.DcaApp;
using Knx.Ets.Sdk.Project;

namespace Briritor.Dalie64.DcaApp
{
    /// <summary>
    /// The start of the add-in: ETS hands it the project and the device(s) to configure, places the returned
    /// MainDialog in its window and calls Close when that window closes (which saves the configuration).
    /// </summary>
    public class DcaAppMain
    {
        #region Fields

        private static readonly DcaAppMain mInstance = new DcaAppMain();
        /// <summary>
        /// Set by Start and cleared by Close, so that Close can dispose the view model it created.
        /// </summary>
        private DaliDcaVM mViewModel;

        #endregion

        #region Properties

        public static DcaAppMain Instance
        {
            get { return mInstance; }
        }

        public MainDialog ActiveUI { get; private set; }

        public Project ActiveProject { get; private set; }

        /// <summary>
        /// Key of the project notes in the project's add-in data.
        /// </summary>
        public string ProjectNotesId
        {
            get { return "Dalie64Dca.ProjectNotes"; }
        }

        #endregion

        #region Public Methods

        public MainDialog Start(Project theProject, IEnumerable<Device> theDevices, Func<string> theTitleFunc)
        {
            ActiveProject = theProject;
            // The key is added only when it is missing, so a second Start on the same project does
            // not add it twice.
            if (!theProject.AddinData.Contains(ProjectNotesId))
            {
                theProject.AddinData.Add(ProjectNotesId);
            }
            DaliDcaVM theViewModel = new DaliDcaVM(theDevices, theTitleFunc, theProject);
            mViewModel = theViewModel;
            ActiveUI = new MainDialog { DataContext = theViewModel };
            // The loop variable is fresh in each iteration, so each task's lambda captures its own
            // device.
            foreach (ChannelManager theDevice in theViewModel.Devices)
            {
                // The task is not awaited: Start returns the dialog at once while the devices
                // initialise in the background.
                Task.Run(() => theDevice.Initialize(theViewModel));
            }
            return ActiveUI;
        }

        public void Close()
        {
            if (mViewModel != null)
            {
                mViewModel.Dispose();
                // Clearing the field makes a repeated Close, or a Close without a Start, do
                // nothing but reset ActiveUI.
                mViewModel = null;
            }
            ActiveUI = null;
        }

        public void ShowAppHelp()
        {
            // The help text and caption come from the active language's dictionary. When a key is
            // missing there, or no dictionary is loaded, the English defaults given here are used.
            ActiveUI.ShowMessageBox(global::Dalie64.Localization.XmlLangDictionary.Get("HELP_TEXT",
                "Commissioning: assign the ballasts found on the DALI line to the ECGs of the ETS project and commission them.\n" +
                "Scenes, Effects, Templates: edit them and download them to the device.\n" +
                "Report: read the state and the test results of the ballasts.\n" +
                "Data: import, export or read the configuration from the device."),
                global::Dalie64.Localization.XmlLangDictionary.Get("DIALOG_CAPTION_HELP", "Help"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion
    }
}
