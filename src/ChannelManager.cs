/*
 * Keeps one DeviceWrapper per DALI channel of an ETS device and moves each channel's state between
 * the device, its ETS parameters and a per-channel XML backup blob. The constructor creates the
 * channels and routes every parameter instance ref to its channel by name prefix. Initialize then
 * restores each channel from its blob, encoded as UTF-16 text. The transfer methods open a
 * connection for the active channel, hand it to the wrapper and report any exception through the
 * progress indicator. PersistData writes a channel's serialized XML back to the same blob. The
 * cached firmware, the latched connection flag and mInitFailed are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using Dalie64.Diagnostics;
using Dalie64.Localization;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    ///     The channel manager is the overall DCA state manager. It holds all channels with all groups and provides 
    ///     methods for uploading data and for reading/writing backup data. Additionally some global data like the connection
    ///     status are kept in this class.
    /// </summary>
    public class ChannelManager : CommonViewModel
    {
        #region #### Static members ####

        /// <summary>
        /// Of these limits, only MAX_TEMPLATES is used here: the constructor accepts template
        /// numbers from 1 to 16 only.
        /// </summary>
        public static readonly ushort MAX_EFFECTS = 16;
        public static readonly ushort MAX_SCENES = 16;
        public static readonly ushort MAX_TEMPLATES = 16;
        public static readonly ushort MAX_TPL_COMMANDS = 300;
        public static readonly ushort MAX_EFFECT_STEPS = 500;
        /// <summary>
        /// Initial value of mPort; Port exposes it read-only.
        /// </summary>
        public static readonly ushort DEFAULT_KNX_PORT = 3671;

        public static readonly string XML_ROOTNAME = "device";
        public static readonly string XML_NODE_GROUPS    = "groups";
        public static readonly string XML_NODE_DEVECGS      = "devecgs";
        public static readonly string XML_NODE_ECGS      = "ecgs";
        public static readonly string XML_NODE_EFFECTS   = "effects";
        public static readonly string XML_NODE_SCENES    = "scenes";
        public static readonly string XML_NODE_TEMPLATES = "templates";

        public static readonly string XML_ATTR_CANRESTORE = "CanRestore";

        #endregion #### Static members ####

        #region #### Members ####

        /// <summary>
        /// Source of the parameter instance refs read by the constructor and owner of the binary
        /// data blobs used for backup.
        /// </summary>
        private readonly Device mEtsDevice;

        private readonly CollectionViewSource mParameterRefViewSource;
        /// <summary>
        /// Index into DaliChannels; the ActiveChannelIdx setter keeps it within 0..Count-1.
        /// </summary>
        private int mActiveChannelIdx = 0;
        private ushort mPort = DEFAULT_KNX_PORT;
        /// <summary>
        /// Cached firmware description, filled by GetFirmware the first time it is asked for while
        /// not valid.
        /// </summary>
        private Firmware mFirmware;
        /// <summary>
        /// Set when Initialize catches an exception; from then on PersistData(DeviceWrapper) writes
        /// nothing, so the stored blobs stay as they were.
        /// </summary>
        private bool mInitFailed = false;
        private bool mIsMaster = true;
        /// <summary>
        /// True while the constructor runs; it is cleared at the end of the constructor without a
        /// change notification.
        /// </summary>
        private bool mIsBusy = true;
        private bool mCanRestore = false;
        /// <summary>
        /// Latched: once IsConnectionAvailable finds a connection it is not queried again until a
        /// failed GetConnection clears this flag.
        /// </summary>
        private bool mIsConnectionAvailable = false;
        private bool mUseIpTransfer = false;
        private Trace mTrace;

        /// <summary>
        /// Makes Dispose run its body at most once.
        /// </summary>
        private bool mIsDisposed = false;
        #endregion #### Members ####

        #region <<<< Constructor >>>>
        /// <summary>
        /// Builds the channel list and links every ETS parameter to its channel before the view
        /// over active parameters is created.
        /// </summary>
        public ChannelManager(Device theDevice)
        {
            InitialisationDone = false;
            mInitFailed = false;
            mIsBusy = true;
            mIsMaster = true;
            mIsConnectionAvailable = false;
            mUseIpTransfer = false;
            mEtsDevice = theDevice;

            // Uses the device name, falls back to the product description when the name is empty,
            // and uses a localized "N/A" when there is no device.
            DisplayName = mEtsDevice != null ? (string.IsNullOrEmpty(mEtsDevice.Name) ? mEtsDevice.Product.VisibleDescription : mEtsDevice.Name) : XmlLangDictionary.Get("TEXT_NA", "N/A");
            mPort       = DEFAULT_KNX_PORT;
            mCanRestore = false;

            DaliChannels = new List<DeviceWrapper>();
            // Channel 0 always exists; further channels are added only when the first parameter
            // holds a channel count.
            DaliChannels.Add(new DeviceWrapper(this, 0));
            mActiveChannelIdx = 0;

            // The parameter at index 0 is read as the number of channels when its name has the
            // device prefix and the NUMDALI suffix. For example, a value of 2 makes the loop add
            // channel 1, for two channels in all; a value of 0 or 1 adds none.
            ParameterInstanceRef pir0 = mEtsDevice.ParameterInstanceRefs[(ushort)0];
            string name = pir0.ParameterRef.Name;
            if (name.StartsWith(ETSParameters.ETS_DEV_PREFIX) && name.EndsWith(ETSParameters.ETS_PARAM_NUMDALI))
            {
                int numChnl = Convert.ToUInt16(pir0.Value);
                for (int n = 1; n < numChnl; n++)
                {
                    DaliChannels.Add(new DeviceWrapper(this, n));
                }
            }

            // Each parameter is routed by its name prefix to a group, an ECG or a template of its
            // channel; parameters that match no prefix are ignored.
            foreach (ParameterInstanceRef parRef in mEtsDevice.ParameterInstanceRefs)
            {
                int chnlNr = 0;
                name = parRef.ParameterRef.Name;
                Trace.WriteLine("Checking parameter: " + name + "=" + parRef.Value);
                // A single leading digit selects the channel and is stripped from the name. For
                // example, "1" followed by the DCA prefix and "3-Name" gives chnlNr 1, while names
                // without a digit go to channel 0, so only channels 0 to 9 can be addressed.
                if (Char.IsDigit(name[0]))
                {
                    chnlNr = name[0] - '0';
                    name = name.Substring(1);
                }

                // Parameters for a channel number at or above the channel count are skipped.
                if (chnlNr < DaliChannels.Count)
                {
                    if (name.StartsWith(ETSParameters.ETS_DCA_PREFIX)) // DCA group selected
                    {
                        // The group number is the text between the prefix and the first '-'. For
                        // example, prefix followed by "5-Name" gives group 5; non-numeric text
                        // makes Convert.ToUInt16 throw out of the constructor.
                        ushort groupNr = Convert.ToUInt16(name.Substring(ETSParameters.ETS_DCA_PREFIX.Length, name.IndexOf('-') - ETSParameters.ETS_DCA_PREFIX.Length));
                        LinkGroupParameter(chnlNr, groupNr, parRef, name);
                    }
                    else if (name.StartsWith(ETSParameters.ETS_DCE_PREFIX)) // DCE selected
                    {
                        // ECG number is cut out the same way as the group number above.
                        ushort nr = Convert.ToUInt16(name.Substring(ETSParameters.ETS_DCE_PREFIX.Length, name.IndexOf('-') - ETSParameters.ETS_DCE_PREFIX.Length));
                        LinkEcgParameter(chnlNr, nr, parRef, name);
                    }
                    else if (name.StartsWith(ETSParameters.ETS_PROP_PREFIX))
                    {
                        int lastPoint = name.LastIndexOf('.');
                        if (lastPoint > 0)
                        {
                            int nr = 0;
                            // Accepts only a number after the last '.' in the range
                            // 1..MAX_TEMPLATES, and only when the text after the prefix starts
                            // with TEMPLATE_MODE. For example, "...TEMPLATE_MODE.3" registers
                            // template 3, while ".0" or ".17" is dropped.
                            if (int.TryParse(name.Substring(lastPoint + 1).TrimEnd(), out nr) && nr > 0 && nr <= MAX_TEMPLATES &&
                                name.Substring(ETSParameters.ETS_PROP_PREFIX.Length).StartsWith("TEMPLATE_MODE"))
                            {
                                DaliChannels[chnlNr].AddTemplateParameter(nr, parRef);
                            }
                        }
                    }
                }
            }

            // Create a CollectionViewSource and get the View
            mParameterRefViewSource        = new CollectionViewSource();
            // The view wraps the device's own parameter collection, and the filter below shows
            // only active parameters.
            mParameterRefViewSource.Source = mEtsDevice.ParameterInstanceRefs;
            // add the filter
            mParameterRefViewSource.Filter += OnParameterRefViewSourceOnFilter;

            mIsBusy = false;
        }
        #endregion <<<< Constructor >>>>

        #region <<<< Public properties >>>>

        public Device BaseDevice
        {
            get
            {
                return mEtsDevice;
            }
        }

        public List<DeviceWrapper> DaliChannels { get; private set; }

        /// <summary>
        /// Determines the channel which is configured
        /// </summary>
        public DeviceWrapper ActiveChannel
        {
            get
            {
                return DaliChannels[mActiveChannelIdx];
            }
        }

        public int ActiveChannelIdx
        {
            get
            {
                return mActiveChannelIdx;
            }
            set
            {
                // Values outside 0..Count-1 or equal to the current index are ignored silently;
                // listeners are told that ActiveChannel changed.
                if (value != mActiveChannelIdx && value >= 0 && value < DaliChannels.Count)
                {
                    mActiveChannelIdx = value;
                    NotifyPropertyChanged("ActiveChannel");
                }
            }
        }

        public bool IsConnectionAvailable
        {
            get
            {
                if (!mIsConnectionAvailable)
                {
                    // Available only if the device has an individual address and the active
                    // project's root reports a connection for it.
                    mIsConnectionAvailable = mEtsDevice.HasIndividualAddress && ((Knx.Ets.Sdk.DomObject)Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveProject).Root.IsConnectionAvailable(mEtsDevice);
                }

                return mIsConnectionAvailable;
            }
        }

        public ushort Port
        {
            get
            {
                return mPort;
            }
        }

        /// <summary>
        /// Determines if data are available in the xml storage or if a download is required prior editing
        /// </summary>
        public bool CanRestore
        {
            get
            {
                return mCanRestore;
            }
            private set
            {
                if (value != mCanRestore)
                {
                    mCanRestore = value;
                    NotifyPropertyChanged("CanRestore");
                }
            }
        }
        /// <summary>
        /// Determines if all data of this channel are completely initialised (loaded from xml storage)
        /// </summary>
        public bool InitialisationDone { get; private set; }

        public bool IsBusy
        {
            get
            {
                return mIsBusy;
            }
            private set
            {
                if (value != mIsBusy)
                {
                    mIsBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public bool IsMultiChannel
        {
            get
            {
                // True once the constructor has added at least one channel beyond channel 0.
                return DaliChannels.Count > 1;
            }
        }
        
        public ICollectionView ParameterRef
        {
            get
            {
                return mParameterRefViewSource == null ? null : mParameterRefViewSource.View;
            }
        }

        public bool HasNoTemplates
        {
            get
            {
                // False while the firmware has not been read, since IsValid is checked first.
                return mFirmware.IsValid && !mFirmware.HasTemplates;
            }
        }

        /// <summary>
        ///     Checks if we use an IP connection or an RF connection
        /// </summary>
        public bool UseIpTransfer
        {
            get
            {
                return mUseIpTransfer;
            }
            set
            {
                if (value != mUseIpTransfer)
                {
                    mUseIpTransfer = value;
                    NotifyPropertyChanged("UseIpTransfer");
                }
            }
        }

        #endregion <<<< Public properties >>>>

        #region <<<< Public functions >>>>

        public DeviceConnection GetConnection(bool useConnectionLess)
        {
            // Connects to the active channel rather than channel 0.
            return GetConnection(mActiveChannelIdx, useConnectionLess);
        }

        public DeviceConnection GetConnection(int theChannelIndex = 0, bool useConnectionLess = false)
        {
            try
            {
                // The IP-transfer flag is passed on, so the connection kind follows UseIpTransfer
                // at the time of the call.
                return DeviceConnection.createDeviceConnection(mEtsDevice, theChannelIndex, useConnectionLess, mUseIpTransfer);
            }
            catch (DcaException e)
            {
                // Clears the latched availability so the next IsConnectionAvailable asks the
                // project again, then rethrows.
                mIsConnectionAvailable = false;
                throw e;
            }
        }

        public Firmware GetFirmware(DeviceConnection theConnection = null)
        {
            // The firmware is read only while the cache is not valid. A caller-supplied connection
            // stays owned by the caller; a connection opened here is disposed in finally, even if
            // reading throws.
            if (!mFirmware.IsValid)
            {
                bool isLocalConn = theConnection == null;
                if (isLocalConn)
                {
                    // Default arguments give a connection-oriented link to channel 0.
                    theConnection = GetConnection();
                }
                if (theConnection != null)
                {
                    try
                    {
                        mFirmware.buildFromArray(theConnection.ReadFirmwareProperty());
                    }
                    finally
                    {
                        if (isLocalConn)
                        {
                            theConnection.Dispose();
                        }
                    }
                }
            }
            return mFirmware;
        }

        #endregion <<<< Public functions >>>>

        #region <<<< Private functions >>>>

        private Trace Trace
        {
            get
            {
                // The trace object is created on first use and reused afterwards.
                return mTrace ?? (mTrace = new Trace("DcaApp", "DaliController e64-2", true));
            }
        }

        private void OnParameterRefViewSourceOnFilter(object sender, FilterEventArgs args)
        {
            var theParRef = (ParameterInstanceRef)args.Item;

            // Only active parameter refs pass into the ParameterRef view.
            args.Accepted = theParRef.IsActive;
        }

        /// <summary>
        /// map a group (DCA) paramter to the channel object
        /// </summary>
        /// <param name="theChannelIndex"></param>
        /// <param name="theGroupIndex"></param>
        /// <param name="theParameter"></param>
        /// <param name="theName"></param>
        private void LinkGroupParameter(int theChannelIndex, int theGroupIndex, ParameterInstanceRef theParameter, string theName)
        {
            // When channel 0 of a multi-channel device gets back a reference other than
            // theParameter, and both UniqueIds agree up to theParameter's last '-', the parameter
            // is also added to channel 1. For example, "A-7-1" and "A-7-2" share "A-7". Both
            // strings are cut at the dash position of theParameter.
            string paramName      = Utils.ExtractParamName(theName);
            var    refParam       = DaliChannels[theChannelIndex].AddGroupParameter(theGroupIndex, paramName, theParameter);
            if (refParam != null && refParam != theParameter && theChannelIndex==0 && DaliChannels.Count>1 && theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == refParam.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')))
            {
                DaliChannels[theChannelIndex+1].AddGroupParameter(theGroupIndex, paramName, theParameter);
            }
        }

        private void LinkEcgParameter(int theChannelIndex, int theEcgIndex, ParameterInstanceRef theParameter, string theName)
        {
            string paramName       = Utils.ExtractParamName(theName);
            var    refParam        = DaliChannels[theChannelIndex].AddEcgParameter(theEcgIndex, paramName, theParameter);
            // Same mirroring into channel 1 as in LinkGroupParameter, applied to ECG parameters.
            if (refParam != null && refParam != theParameter && theChannelIndex==0 && DaliChannels.Count>1 && theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')) == refParam.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-')))
            {
                DaliChannels[theChannelIndex+1].AddEcgParameter(theEcgIndex, paramName, theParameter);
            }
        }

        /// <summary>
        /// Unhooks the view filter, disposes every channel and drops the list; later calls find
        /// DaliChannels null and do nothing.
        /// </summary>
        public override void Dispose()
        {
            if (!mIsDisposed && DaliChannels != null)
            {
                mIsDisposed = true;
                mParameterRefViewSource.Filter -= OnParameterRefViewSourceOnFilter;

                foreach (DeviceWrapper chnl in DaliChannels)
                {
                    chnl.Dispose();
                }
                DaliChannels.Clear();
                DaliChannels = null;

                base.Dispose();
            }
        }
        #endregion <<<< Private functions >>>>

        #region <<<< Persistence functions >>>>

        private void InitDevice(DeviceWrapper theDevice, IProgressIndicator theIndicator)
        {
            try
            {
                int chnlNr = theDevice.ObjIndex;
                // The blob name is BACKUP_STORE for channel 0 and BACKUP_STORE plus "." and the
                // channel number otherwise, for example ".1" for channel 1; PersistData and
                // ClearXML build the same name.
                var bkpStore = DeviceWrapper.BACKUP_STORE + (chnlNr > 0 ? "."+chnlNr : "");
                DeviceBinaryData binData = null;
                try
                {
                    // A failed lookup is only logged, and the channel then counts as initialized
                    // without restored data.
                    binData = BaseDevice.BinaryDatas[bkpStore];
                }
                catch
                {
                    theIndicator.LogMessage("Error occured when retrieving the blob field " + bkpStore);
                }

                if (binData != null)
                {
                    byte[] backupData = binData.Data;

                    if (backupData != null)
                    {
                        var xDoc = new XmlDocument();
                        // Decoded as UTF-16, matching the encoding PersistData writes.
                        string backupString = Encoding.Unicode.GetString(backupData);
                        xDoc.InnerXml = backupString;
                        theDevice.Initialize(xDoc.DocumentElement, theIndicator);
                    }
                }
                // Reached with or without a blob; an exception instead leaves the channel
                // uninitialized and clears its CanRestore.
                theDevice.IsInitialized = true;
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                theDevice.CanRestore = false;
            }
        }

        public void Initialize(IProgressIndicator theIndicator)
        {
            // With no blobs at all on the device, channels are just marked initialized and keep
            // their defaults.
            var hasValidData = BaseDevice.BinaryDatas.Count > 0;
            if (DaliChannels != null)
            {
                try
                {
                    foreach (DeviceWrapper chnl in DaliChannels)
                    {
                        if (!chnl.IsInitialized)
                        {
                            if (hasValidData)
                            {
                                // Only channels not yet initialized are restored, so repeated
                                // calls leave loaded channels untouched.
                                InitDevice(chnl, theIndicator);
                            }
                            else
                            {
                                chnl.IsInitialized = true;
                            }
                        }
                    }
                }
                catch
                {
                    // Blocks all later persisting so invalid data is not written back over the
                    // stored blobs.
                    mInitFailed = true;
                    theIndicator.ShowMessageBox(XmlLangDictionary.Get("MSGBOX_TEXT_INITERROR", "Fatal Initialisation Error.\nPlease close this DCA window and restart.\nThe configuration data are not valid!"), XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            // Set even after a failure, so it means the attempt finished, not that it succeeded.
            InitialisationDone = true;
        }

        public void Upload(IProgressIndicator theIndicator)
        {
            var chnl = ActiveChannel;
            try
            {
                // A connectionless link to the active channel. The upload, setting CanRestore and
                // persisting all happen before the connection is disposed; any exception shows a
                // message and clears CanRestore.
                using (var conn = GetConnection(chnl.ObjIndex,true))
                {
                    chnl.Upload(conn, theIndicator);
                    chnl.CanRestore = true;
                    PersistData(chnl);
                }
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                chnl.CanRestore = false;
            }
        }

        /// <summary>
        /// Reads all names (device ECGs, groups, scenes) from the DCA
        /// </summary>
        /// <param name="theIndicator"></param>
        public void ReadNames(IProgressIndicator theIndicator)
        {
            var chnl = ActiveChannel;
            try
            {
                using (var conn = GetConnection(chnl.ObjIndex, true))
                {
                    // ECG, group and scene names are read in this order over one connection; a
                    // failure in any step stops the rest and clears CanRestore.
                    chnl.ReadEcgNames(conn, theIndicator);
                    chnl.ReadGroupNames(conn, theIndicator);
                    chnl.ReadSceneNames(conn, theIndicator);
                }
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                chnl.CanRestore = false;
            }
        }

        /// <summary>
        /// Writes all names (device ECGs, groups, scenes) to the DCA
        /// </summary>
        /// <param name="theIndicator"></param>
        public void WriteNames(IProgressIndicator theIndicator)
        {
            var chnl = ActiveChannel;
            try
            {
                using (var conn = GetConnection(chnl.ObjIndex, true))
                {
                    // Names are written in the same order as ReadNames reads them, over one
                    // connection.
                    chnl.WriteEcgNames(conn, theIndicator); 
                    chnl.WriteGroupNames(conn, theIndicator);
                    chnl.WriteSceneNames(conn, theIndicator);
                }
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                chnl.CanRestore = false;
            }
        }

        public void ReadScenes(IProgressIndicator theIndicator)
        {
            var chnl = ActiveChannel;
            try
            {
                using (var conn = GetConnection(chnl.ObjIndex, true))
                {
                    // Unlike the name transfers, a failure here only shows the message and leaves
                    // CanRestore as it is.
                    chnl.ReadScenes(conn, theIndicator, true);
                }
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void ReadFx(IProgressIndicator theIndicator)
        {
            var chnl = ActiveChannel;
            try
            {
                using (var conn = GetConnection(chnl.ObjIndex, true))
                {
                    chnl.ReadEffects(conn, theIndicator, true);
                }
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void ReadTpl(IProgressIndicator theIndicator)
        {
            var chnl = ActiveChannel;
            try
            {
                using (var conn = GetConnection(chnl.ObjIndex, true))
                {
                    chnl.ReadTemplates(conn, theIndicator);
                }
            }
            catch (Exception e)
            {
                theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void PersistData(bool doForce = false)
        {
            foreach (DeviceWrapper chnl in DaliChannels)
            {
                // Uninitialized channels are skipped unless doForce is set, so defaults do not
                // overwrite blobs that have not been loaded.
                if (doForce || chnl.IsInitialized)
                {
                    PersistData(chnl);
                }
            }
        }

        public void PersistData(int theObjIndex, bool doForce = false)
        {
            // An index at or above the channel count is ignored.
            var chnl = DaliChannels.Count>theObjIndex ? DaliChannels[theObjIndex] : null;
            if (chnl != null)
            {
                if (doForce || chnl.IsInitialized)
                {
                    PersistData(chnl);
                }
            }
        }

        public void PersistData(DeviceWrapper theDevice)
        {
            // Nothing is written after a failed Initialize.
            if (!mInitFailed)
            {
                int chnlNr = theDevice.ObjIndex;
                var bkpStore = DeviceWrapper.BACKUP_STORE + (chnlNr > 0 ? "." + chnlNr : "");
                // serialize data
                XmlDocument data = theDevice.Serialize();

                DeviceBinaryData binData = null;
                try
                {
                    // A missing blob makes the indexer fail, and it is then created below.
                    binData = mEtsDevice.BinaryDatas[bkpStore];
                }
                catch { }

                if (binData == null)
                {
                    binData = mEtsDevice.BinaryDatas.Add(bkpStore);
                }

                // Stored as UTF-16 bytes of the document's XML, matching what InitDevice decodes.
                binData.Data = Encoding.Unicode.GetBytes(data.InnerXml);
            }
        }

        internal void ClearXML(IProgressIndicator theIndicator)
        {
            if (DaliChannels != null)
            {
                foreach (DeviceWrapper chnl in DaliChannels)
                {
                    try
                    {
                        int chnlNr = chnl.ObjIndex;
                        var bkpStore = DeviceWrapper.BACKUP_STORE + (chnlNr > 0 ? "." + chnlNr : "");
                        DeviceBinaryData binData = null;
                        try
                        {
                            // A lookup failure leaves binData null, so the delete is skipped.
                            binData = BaseDevice.BinaryDatas[bkpStore];
                        }
                        catch (Exception) { }

                        if (binData != null)
                        {
                            BaseDevice.BinaryDatas.Delete(binData);
                        }

                        // The channel is cleared, and then a forced persist writes its emptied
                        // state to a fresh blob even when it is not initialized.
                        chnl.Clear();
                        PersistData(chnl.ObjIndex, true);
                    }
                    catch (Exception e)
                    {
                        // An error is reported per channel, and the loop goes on with the next
                        // channel.
                        theIndicator.ShowMessageBox(e.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }

                // Runs Initialize after all channels are cleared, which sets InitialisationDone
                // again.
                Initialize(theIndicator);
            }
        }

        #endregion <<<< Persistence functions >>>>

    }

}
