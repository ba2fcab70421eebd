/*
 * Keeps the application-side model of one controller device and moves it between three places: an
 * XML blob, the in-memory objects bound to the UI, and the device's property tables reached
 * through a DeviceConnection. The constructor fills fixed-size arrays of Group, ECG and DevECG
 * objects once, while the Effect, Scene and Tpl lists are built lazily on first access and dropped
 * again by Clear. Initialize or InitWithOldXml rebuild the model from XML, Serialize writes it
 * back, and the Read, Write, Synchronize, Upload, Commissioning and Restore methods pack or unpack
 * fixed-width byte rows per property type. Most device operations raise IsBusy while they run, and
 * the two ECG list views are kept current through AssignEcg, UnassignEcg, ListDeviceEcg and the
 * ECG change events.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;

using ColorPicker.Base;

using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Reports;
using Dalie64.DcaApp.Scenes;
using Dalie64.DcaApp.Templates;
using Dalie64.Diagnostics;
using Dalie64.Localization;

using Knx.Ets.Sdk.Project;

using Briritor.Dalie64.DcaApp;
#endregion

namespace Dalie64.DcaApp
{
    /// <summary>
    /// View model for one device. It inherits NotifyPropertyChanged and Dispose from
    /// CommonViewModel. The hand-written setters below raise a change notification only when the
    /// value really differs, so assigning the current value again stays silent.
    /// </summary>
    public class DeviceWrapper : CommonViewModel
    {
        #region Constants

        /// <summary>
        /// Sizes of the lazily built effect, scene and template lists. Each getter fills its list
        /// to exactly this count, so index 0 exists as soon as the list has been touched, and the
        /// Active getters rely on that.
        /// </summary>
        public static readonly ushort MAX_EFFECTS = 16;
        public static readonly ushort MAX_SCENES = 16;
        public static readonly ushort MAX_TEMPLATES = 16;
        /// <summary>
        /// Cap on template commands summed over all templates. WriteTemplates trims the sorted list
        /// to this length, ReadTemplates reads at most this many rows, and TemplateCountExceeds
        /// compares the running total against it.
        /// </summary>
        public static readonly ushort MAX_TPL_COMMANDS = 300;
        /// <summary>
        /// Upper bound for the step rows ReadEffects queries. Rows are read one at a time from 1 up
        /// to this value, unless a failed read or the 0xFF terminator row stops the scan earlier.
        /// </summary>
        public static readonly ushort MAX_EFFECT_STEPS = 500;

        public static readonly ushort DEFAULT_KNX_PORT = 3671;

        /// <summary>
        /// Root element name that Serialize writes and Initialize(XmlNode, ...) requires. Any other
        /// root name, or a null node, makes that Initialize return at once without loading anything
        /// and without setting mBlobLoaded.
        /// </summary>
        public static readonly string XML_ROOTNAME = "device";

        /// <summary>
        /// Child element names under the root, one per collection. Serialize writes them in a fixed
        /// order, and Initialize looks each one up by name, so a missing element just leaves that
        /// collection as it was after InitEcgs.
        /// </summary>
        public static readonly string XML_NODE_GROUPS = "groups";
        public static readonly string XML_NODE_DEVECGS = "devecgs";
        public static readonly string XML_NODE_ECGS = "ecgs";
        public static readonly string XML_NODE_EFFECTS = "effects";
        public static readonly string XML_NODE_SCENES = "scenes";
        public static readonly string XML_NODE_TEMPLATES = "templates";

        /// <summary>
        /// Root attribute that holds CanRestore as a boolean string. Initialize applies it only
        /// when Boolean.TryParse accepts the value, so a missing or malformed attribute keeps the
        /// current CanRestore.
        /// </summary>
        public static readonly string XML_ATTR_CANRESTORE = "CanRestore";

        public static readonly string BACKUP_STORE = "Dalie64-Backup-Store";

        #endregion

        #region Fields

        /// <summary>
        /// Supplies connections, firmware information, the HasNoTemplates flag and persistence for
        /// this device. It is passed to the constructor and is never replaced afterwards.
        /// </summary>
        private readonly ChannelManager mChannelManager;
        /// <summary>
        /// Fixed-size arrays created once in the constructor and indexed directly by group or ECG
        /// index. Their entries are re-initialised in place by InitEcgs, Clear, Synchronize and
        /// Upload rather than replaced, until Dispose disposes and nulls them.
        /// </summary>
        private Group[] mGroupItems;
        private ECG[] mECGItems;
        private DevECG[] mDevItems;
        private Firmware mFirmware;
        /// <summary>
        /// Backing lists for Effects, Scenes and Templates. Null means the list has not been built
        /// yet; Clear disposes the items and resets the field to null, so the next getter access
        /// builds a fresh set.
        /// </summary>
        private List<Effect> mEffectItems;
        private List<Scene> mSceneItems;
        private List<Tpl> mTemplateItems;
        private Report mReport;
        private ushort mExpectedECGs;
        private bool mIsBusy;
        private bool mCanRestore;
        private bool mCanStopExecution;
        /// <summary>
        /// Set in the finally block of both XML loaders, even when the load fails. While it is
        /// true, switching IsInitialized on no longer runs the blank Initialize(), so loaded or
        /// partly loaded data is kept.
        /// </summary>
        private bool mBlobLoaded;
        private Trace mTrace;
        private bool mIsInitialized;
        /// <summary>
        /// Currently selected item of each collection together with its aggregate dirty flag. The
        /// Active getters fall back to item 0 whenever the field is null, for instance after Clear.
        /// </summary>
        private Effect mActiveEffect;
        private bool mHasDirtyEffect;
        private Scene mActiveScene;
        private bool mHasDirtyScene;
        private Tpl mActiveTemplate;
        private bool mHasDirtyTemplate;
        /// <summary>
        /// Running total of template commands across all templates. It is changed only through
        /// UpdateTplCmdCount, which also keeps the TemplateCountExceeds notification in step.
        /// </summary>
        private int mTplCmdCount;
        /// <summary>
        /// Set on the first Dispose call. It stops a second Dispose from running and makes
        /// Initialize, Initialize(XmlNode, ...) and InitWithOldXml throw InvalidOperationException.
        /// </summary>
        private bool mIsDisposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds every group, ECG and device ECG slot up front, so later code can index them
        /// without null checks. theIndex is this device's number in the channel manager and is
        /// passed to GetConnection and PersistData.
        /// </summary>
        public DeviceWrapper(ChannelManager theManager, int theIndex = 0)
        {
            // IsInitialized is still false at this point, and its setter only acts on a change, so
            // this assignment does not call Initialize.
            IsInitialized = false;
            // Busy is written to the field rather than through the property, so no change
            // notification fires while the object is still being built.
            mIsBusy = true;
            mBlobLoaded = false;
            mChannelManager = theManager;
            ObjIndex = theIndex;

            mExpectedECGs = DevECG.MAX_ECG_COUNT;
            mECGItems = new ECG[DevECG.MAX_ECG_COUNT];
            mDevItems = new DevECG[DevECG.MAX_ECG_COUNT];
            mGroupItems = new Group[Group.MAX_GROUP_COUNT];

            UnassignedDeviceECGs = new AsyncObservableCollection<DevECG>();
            FxECGs = new AsyncObservableCollection<ECG>();
            mCanRestore = false;
            mCanStopExecution = false;
            mReport = null;
            // The ECG and device ECG arrays share the same length, so one loop creates both
            // objects for slot i with the same index.
            for (int i = 0; i < mECGItems.Length; i++)
            {
                mECGItems[i] = new ECG(i);
                mDevItems[i] = new DevECG(i);
            }
            for (int i = 0; i < mGroupItems.Length; i++)
            {
                mGroupItems[i] = new Group(i);
            }
            mIsBusy = false;
            AllowNotification = true;
        }

        #endregion

        #region Properties

        public bool AllowNotification { get; set; }

        /// <summary>
        /// Number of this device in the channel manager, used whenever a connection is opened or
        /// data is persisted. The constructor defaults it to 0.
        /// </summary>
        public Int32 ObjIndex { get; private set; }

        /// <summary>
        /// Switching it on runs the blank Initialize() only when no XML blob has been loaded, so a
        /// model restored from a blob keeps its loaded state. Switching it off does nothing beyond
        /// storing the flag.
        /// </summary>
        public bool IsInitialized
        {
            get { return mIsInitialized; }
            internal set
            {
                if (value != mIsInitialized)
                {
                    // Initialize runs before the flag is stored. If it throws, for example because
                    // the device was disposed, IsInitialized stays false.
                    if (value && !mBlobLoaded)
                    {
                        Initialize();
                    }
                    mIsInitialized = value;
                }
            }
        }

        /// <summary>
        /// The arrays are returned directly, so callers work on the live slots. After Dispose these
        /// properties return null.
        /// </summary>
        public Group[] Groups { get { return mGroupItems; } }

        public DevECG[] DevECGs { get { return mDevItems; } }

        public ECG[] ECGs { get { return mECGItems; } }

        /// <summary>
        /// Device ECGs known to the device but not linked to a planned ECG. ListDeviceEcg inserts
        /// them in sorted order, while the XML loaders add them with Add in the order they find
        /// them.
        /// </summary>
        public ObservableCollection<DevECG> UnassignedDeviceECGs { get; private set; }

        /// <summary>
        /// Planned ECGs offered for effects and scenes: only those with a group index of at least
        /// GROUP_SINGLE that are not of the NotSwitchableEmergency lamp type, filtered by
        /// UpdateECGListItems.
        /// </summary>
        public ObservableCollection<ECG> FxECGs { get; private set; }

        /// <summary>
        /// The getter builds Effects if needed and falls back to item 0, so it does not return null
        /// while the list has entries. The setter marks the new item active, clears the old one,
        /// then notifies; assigning the current item is ignored.
        /// </summary>
        public Effect ActiveEffect
        {
            get
            {
                if (mActiveEffect == null)
                {
                    mActiveEffect = Effects[0];
                }
                return mActiveEffect;
            }
            set
            {
                if (mActiveEffect != value)
                {
                    // The previous selection is kept so its IsActive flag can be cleared once the
                    // new item has been marked.
                    Effect lastActive = mActiveEffect;
                    mActiveEffect = value;
                    if (mActiveEffect != null)
                    {
                        mActiveEffect.IsActive = true;
                    }
                    if (lastActive != null)
                    {
                        lastActive.IsActive = false;
                    }
                    NotifyPropertyChanged("ActiveEffect");
                }
            }
        }

        /// <summary>
        /// Built on first access with MAX_EFFECTS items numbered 0 to 15. Each item is subscribed
        /// to Effect_PropertyChanged, so an effect becoming dirty raises HasDirtyEffect.
        /// </summary>
        public List<Effect> Effects
        {
            get
            {
                if (mEffectItems == null)
                {
                    mEffectItems = new List<Effect>(MAX_EFFECTS);
                    for (int i = 0; i < MAX_EFFECTS; i++)
                    {
                        mEffectItems.Add(new Effect(this, i));
                        mEffectItems[i].PropertyChanged += Effect_PropertyChanged;
                    }
                }
                return mEffectItems;
            }
        }

        /// <summary>
        /// Clearing the flag also clears IsDirty on every effect, while setting it to true leaves
        /// the items alone.
        /// </summary>
        public bool HasDirtyEffect
        {
            get
            {
                return mHasDirtyEffect;
            }
            set
            {
                if (value != mHasDirtyEffect)
                {
                    mHasDirtyEffect = value;
                    NotifyPropertyChanged("HasDirtyEffect");
                    if (!mHasDirtyEffect)
                    {
                        // Resetting the items' flags may raise Effect_PropertyChanged, but that
                        // handler only reacts when IsDirty becomes true, so it does not set the
                        // aggregate flag again.
                        foreach (Effect item in mEffectItems)
                        {
                            item.IsDirty = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as ActiveEffect: it falls back to item 0 of the lazily built Scenes list
        /// and swaps the IsActive flags when the selection changes.
        /// </summary>
        public Scene ActiveScene
        {
            get
            {
                if (mActiveScene == null)
                {
                    mActiveScene = Scenes[0];
                }
                return mActiveScene;
            }
            set
            {
                if (mActiveScene != value)
                {
                    Scene lastActive = mActiveScene;
                    mActiveScene = value;
                    if (mActiveScene != null)
                    {
                        mActiveScene.IsActive = true;
                    }
                    if (lastActive != null)
                    {
                        lastActive.IsActive = false;
                    }
                    NotifyPropertyChanged("ActiveScene");
                }
            }
        }

        /// <summary>
        /// Built on first access with MAX_SCENES items. Each item is subscribed to
        /// Scene_PropertyChanged before it is added, so a scene becoming dirty sets HasDirtyScene.
        /// </summary>
        public List<Scene> Scenes
        {
            get
            {
                if (mSceneItems == null)
                {
                    mSceneItems = new List<Scene>(MAX_SCENES);
                    for (int i = 0; i < MAX_SCENES; i++)
                    {
                        Scene theNewScene = new Scene(this, i);
                        theNewScene.PropertyChanged += Scene_PropertyChanged;
                        mSceneItems.Add(theNewScene);
                    }
                }
                return mSceneItems;
            }
        }

        /// <summary>
        /// Clearing the flag also clears IsDirty on every scene; handlers ignore that transition,
        /// so the aggregate flag stays false.
        /// </summary>
        public bool HasDirtyScene
        {
            get
            {
                return mHasDirtyScene;
            }
            set
            {
                if (value != mHasDirtyScene)
                {
                    mHasDirtyScene = value;
                    NotifyPropertyChanged("HasDirtyScene");
                    if (!mHasDirtyScene)
                    {
                        foreach (Scene item in mSceneItems)
                        {
                            item.IsDirty = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for templates: it falls back to item 0 of the lazily built Templates list
        /// and notifies only when the selection really changes.
        /// </summary>
        public Tpl ActiveTemplate
        {
            get
            {
                if (mActiveTemplate == null)
                {
                    mActiveTemplate = Templates[0];
                }
                return mActiveTemplate;
            }
            set
            {
                if (mActiveTemplate != value)
                {
                    Tpl lastActive = mActiveTemplate;
                    mActiveTemplate = value;
                    if (mActiveTemplate != null)
                    {
                        mActiveTemplate.IsActive = true;
                    }
                    if (lastActive != null)
                    {
                        lastActive.IsActive = false;
                    }
                    NotifyPropertyChanged("ActiveTemplate");
                }
            }
        }

        /// <summary>
        /// Built on first access with MAX_TEMPLATES items, each wired to Tpl_PropertyChanged so
        /// that a template becoming dirty sets HasDirtyTemplate.
        /// </summary>
        public List<Tpl> Templates
        {
            get
            {
                if (mTemplateItems == null)
                {
                    mTemplateItems = new List<Tpl>(MAX_TEMPLATES);
                    for (int i = 0; i < MAX_TEMPLATES; i++)
                    {
                        Tpl theNewTemplate = new Tpl(this, i);
                        theNewTemplate.PropertyChanged += Tpl_PropertyChanged;
                        mTemplateItems.Add(theNewTemplate);
                    }
                }
                return mTemplateItems;
            }
        }

        /// <summary>
        /// Clearing the flag also clears IsDirty on every template. Setting it to true only stores
        /// the flag and notifies.
        /// </summary>
        public bool HasDirtyTemplate
        {
            get
            {
                return mHasDirtyTemplate;
            }
            set
            {
                if (value != mHasDirtyTemplate)
                {
                    mHasDirtyTemplate = value;
                    NotifyPropertyChanged("HasDirtyTemplate");
                    if (!mHasDirtyTemplate)
                    {
                        foreach (Tpl item in mTemplateItems)
                        {
                            item.IsDirty = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True once the running command count reaches MAX_TPL_COMMANDS; a total of exactly 300
        /// already counts as exceeding.
        /// </summary>
        public bool TemplateCountExceeds
        {
            get
            {
                return mTplCmdCount >= MAX_TPL_COMMANDS;
            }
        }

        public int TplCmdCount
        {
            get
            {
                return mTplCmdCount;
            }
        }

        /// <summary>
        /// Adds theCount, which may be negative, to the running total, or replaces the total when
        /// isTotal is set, then clamps at zero. TemplateCountExceeds is notified only when the
        /// total crosses the 300 mark. Example: total 298 plus 5 gives 303 and flips the flag;
        /// adding -10 then gives 293 and flips it back.
        /// </summary>
        public void UpdateTplCmdCount(int theCount, bool isTotal = false)
        {
            // The old threshold state is captured first so that the second notification fires only
            // on a real crossing.
            bool wasExceeding = mTplCmdCount >= MAX_TPL_COMMANDS;

            if (isTotal)
            {
                mTplCmdCount = 0;
            }

            mTplCmdCount += theCount;
            // Clamps at zero, so removing more than the total (for example -5 from 3) yields 0
            // instead of -2.
            if (mTplCmdCount < 0)
            {
                mTplCmdCount = 0;
            }

            NotifyPropertyChanged("TplCmdCount");

            if ((mTplCmdCount >= MAX_TPL_COMMANDS) != wasExceeding)
            {
                NotifyPropertyChanged("TemplateCountExceeds");
            }
        }

        /// <summary>
        /// Stays null until LoadReportData reads the first failure block; later reads refresh the
        /// same Report instance.
        /// </summary>
        public Report Report { get { return mReport; } }

        /// <summary>
        /// Set from the XML attribute, set true by a completed InitWithOldXml or a successful
        /// commissioning, and cleared by Clear. Restore does nothing while it is false.
        /// </summary>
        public bool CanRestore
        {
            get { return mCanRestore; }
            internal set
            {
                if (value != mCanRestore)
                {
                    mCanRestore = value;
                    NotifyPropertyChanged("CanRestore");
                }
            }
        }

        /// <summary>
        /// Notifies only on change. It is set from outside this class through the internal setter
        /// and is not changed by any method shown here.
        /// </summary>
        public bool CanStopExecution
        {
            get { return mCanStopExecution; }
            internal set
            {
                if (value != mCanStopExecution)
                {
                    mCanStopExecution = value;
                    NotifyPropertyChanged("CanStopExecution");
                }
            }
        }

        /// <summary>
        /// Private setter. Device methods set it at the start of their work; several restore the
        /// value they found on entry, others force it to false or leave it at waitOnConfirmation.
        /// </summary>
        public bool IsBusy
        {
            get { return mIsBusy; }
            private set
            {
                if (value != mIsBusy)
                {
                    mIsBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// Delegates to the channel manager; no copy is kept in this class.
        /// </summary>
        public bool HasNoTemplates
        {
            get { return mChannelManager.HasNoTemplates; }
        }

        #endregion

        #region Properties (Private)

        /// <summary>
        /// The Trace object is created on first use, so a device that never logs allocates none.
        /// </summary>
        private Trace Trace
        {
            get
            {
                if (mTrace == null)
                {
                    mTrace = new Trace("DcaApp", "Dalie64Controller", true);
                }
                return mTrace;
            }
        }

        #endregion

        #region Methods (Internal)
        /// <summary>
        /// theIndex is one-based here: index 1 addresses mGroupItems[0], and index 0 would raise
        /// IndexOutOfRangeException.
        /// </summary>
        internal ParameterInstanceRef AddGroupParameter(Int32 theIndex, String theName, ParameterInstanceRef theParameter)
        {
            return mGroupItems[theIndex - 1].AddParameter(theName, theParameter);
        }

        /// <summary>
        /// Also one-based: index 1 addresses mECGItems[0].
        /// </summary>
        internal ParameterInstanceRef AddEcgParameter(Int32 theIndex, String theName, ParameterInstanceRef theParameter)
        {
            return mECGItems[theIndex - 1].AddParameter(theName, theParameter);
        }
        /// <summary>
        /// One-based as well, and it goes through Templates, so the template list is built if it
        /// does not exist yet.
        /// </summary>
        internal void AddTemplateParameter(Int32 theIndex, ParameterInstanceRef theParameter)
        {
            Templates[theIndex - 1].EtsParamMode = theParameter;
        }

        /// <summary>
        /// Returns the model to an empty state. ECGs and groups are re-initialised in place, the
        /// lazy effect, scene and template lists are disposed and dropped, the selections are
        /// reset, and IsInitialized is switched off. Nothing is sent to the device.
        /// </summary>
        internal void Clear()
        {
            InitEcgs();
            foreach (Group theGroup in mGroupItems)
            {
                theGroup.Init();
            }
            // Each block runs only if its list exists, so the Effects and Templates getters used
            // inside do not rebuild a list just to dispose it.
            if (mSceneItems != null)
            {
                foreach (Scene theScene in mSceneItems)
                {
                    theScene.Dispose();
                }
                mSceneItems.Clear();
                mSceneItems = null;
            }
            if (mEffectItems != null)
            {
                foreach (Effect theEffect in Effects)
                {
                    theEffect.Dispose();
                }
                mEffectItems.Clear();
                mEffectItems = null;
            }
            if (mTemplateItems != null)
            {
                foreach (Tpl theTpl in Templates)
                {
                    theTpl.Dispose();
                }
                mTemplateItems.Clear();
                mTemplateItems = null;
            }
            mActiveScene = null;
            mActiveEffect = null;
            mActiveTemplate = null;
            // Bindings are told to reread each collection and selection; the next read builds
            // fresh lists through the lazy getters.
            foreach (string theName in new[] { "Scenes", "Effects", "Templates", "ActiveScene", "ActiveEffect", "ActiveTemplate" })
            {
                NotifyPropertyChanged(theName);
            }
            CanRestore = false;
            // Switching IsInitialized off does not call Initialize, and mBlobLoaded keeps its
            // value.
            IsInitialized = false;
        }

        /// <summary>
        /// Resets device ECGs and each planned ECG's sync state and clears the unassigned list.
        /// Unlike InitEcgs, it leaves FxECGs and the planned ECGs' other data alone.
        /// </summary>
        internal void InitSync()
        {
            UnassignedDeviceECGs.Clear();
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                mDevItems[i].Init();
                mECGItems[i].InitSync();
            }
        }

        /// <summary>
        /// Initialize the backend model.
        /// </summary>
        internal void InitEcgs()
        {
            // Clears both list views and re-initialises every planned and device ECG. Groups,
            // effects, scenes and templates are not touched.
            UnassignedDeviceECGs.Clear();
            FxECGs.Clear();
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                mECGItems[i].Init();
                mDevItems[i].Init();
            }
        }
        /// <summary>
        /// Link an ETS4 ECG and a device ECG
        /// </summary>
        /// <param name="theEtsEcg">The ETS ECG parameter object</param>
        /// <param name="theDevEcg">The device ECG object</param>
        internal void AssignEcg(ECG theEtsEcg, DevECG theDevEcg)
        {
            // Does nothing at all if either argument is null.
            if ((theEtsEcg != null) && (theDevEcg != null))
            {
                // When the planned ECG moves away from a different device ECG, the old one is
                // returned to the unassigned list first, which also sets that device ECG's group
                // to GROUP_UNASSIGNED.
                if ((theEtsEcg.DeviceEcg != theDevEcg) && (theEtsEcg.DeviceEcg != null))
                {
                    ListDeviceEcg(theEtsEcg.DeviceEcg);
                }
                Trace.WriteLine("AssignEcg", "link ecg {0} to devEcg {1}", theEtsEcg.Index, theDevEcg.Index);
                UnassignedDeviceECGs.Remove(theDevEcg);
                // The device ECG takes the planned ECG's group when DevECG.IsValid accepts it,
                // otherwise GROUP_SINGLE. The byte cast wraps the value first, so a group index of
                // 260 is validated as 4.
                theDevEcg.GroupIndex = (DevECG.IsValid((byte)theEtsEcg.GroupIndex)) ? theEtsEcg.GroupIndex : Group.GROUP_SINGLE;
                theEtsEcg.DeviceEcg = theDevEcg;
                // PlanAssign records that the link exists only in the plan until commissioning
                // writes it to the device.
                theEtsEcg.StateFlag = ECG.CommissioningFlag.PlanAssign;
                // The planned ECG's group may have changed, so its membership in FxECGs is
                // re-evaluated.
                UpdateECGListItems(theEtsEcg);
            }
        }

        /// <summary>
        /// Unlink an ETS4 ECG and device ECG
        /// </summary>
        internal void UnassignEcg(ECG theEtsEcg)
        {
            // Acts only on an assigned ECG. The device ECG goes back to the unassigned list, and
            // the planned ECG is marked PlanUnassign so the change stays pending until the next
            // commissioning.
            if ((theEtsEcg != null) && theEtsEcg.IsAssigned)
            {
                Trace.WriteLine("UnassignEcg", "unlink ecg {0} from devEcg {1}", theEtsEcg.Index, theEtsEcg.ShortAddress);
                DevECG theDevEcg = theEtsEcg.DeviceEcg;
                if (theDevEcg != null)
                {
                    theEtsEcg.StateFlag = ECG.CommissioningFlag.PlanUnassign;
                    theEtsEcg.DeviceEcg = null;
                    theDevEcg.IsAssigned = false;
                    ListDeviceEcg(theDevEcg);
                }
                // The FxECGs check runs even when the ECG had no device ECG object, so the list
                // view is refreshed in every case.
                UpdateECGListItems(theEtsEcg);
            }
        }

        /// <summary>
        /// Add a device ECG to the unassigned list view
        /// </summary>
        internal void ListDeviceEcg(DevECG theItem)
        {
            // ListDeviceEcg always sets GROUP_UNASSIGNED, so any group index a caller stored just
            // before is overwritten. SortedInsert keeps the list ordered, and CanDownload is
            // notified so dependent bindings re-evaluate.
            theItem.GroupIndex = Group.GROUP_UNASSIGNED;
            Utils.SortedInsert(UnassignedDeviceECGs, theItem);
            NotifyPropertyChanged("CanDownload");
        }

        /// <summary>
        /// Remove a device ECG from the unassigned list view and set group index to missing
        /// </summary>
        internal void DeleteDeviceECG(DevECG theItem)
        {
            // Besides removing the item from the list, this marks the device ECG as missing and
            // clears its short address.
            theItem.GroupIndex = Group.GROUP_MISSING;
            theItem.ShortAddress = DevECG.UNASSIGNED_ADDR;
            UnassignedDeviceECGs.Remove(theItem);
            NotifyPropertyChanged("CanDownload");
        }
        /// <summary>
        /// Validate the given ECG item FX list view
        /// </summary>
        internal void UpdateECGListItems(ECG theEcg)
        {
            // Removes an ECG below GROUP_SINGLE or of the NotSwitchableEmergency type. Otherwise
            // it is inserted in sorted position unless already present, so repeated calls do not
            // add duplicates.
            if (theEcg.GroupIndex < Group.GROUP_SINGLE || theEcg.Type == (int)DevECG.LampType.NotSwitchableEmergency)
            {
                FxECGs.Remove(theEcg);
            }
            else if (!FxECGs.Contains(theEcg))
            {
                Utils.SortedInsert(FxECGs, theEcg);
            }
            NotifyPropertyChanged("FxECGs");
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Persists data first, while the model is still intact, then disposes and nulls every slot
        /// and finally calls the base Dispose. The flag is set first, so a second call returns at
        /// once.
        /// </summary>
        public override void Dispose()
        {
            if (!mIsDisposed)
            {
                mIsDisposed = true;
                // PersistData writes only while IsInitialized is true. It has to run before the
                // arrays below are nulled.
                PersistData();
                if (UnassignedDeviceECGs != null)
                {
                    UnassignedDeviceECGs.Clear();
                    UnassignedDeviceECGs = null;
                }
                if (mDevItems != null)
                {
                    for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                    {
                        mDevItems[i].Dispose();
                        mDevItems[i] = null;
                    }
                    mDevItems = null;
                }
                if (mECGItems != null)
                {
                    for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                    {
                        mECGItems[i].Dispose();
                        mECGItems[i] = null;
                    }
                    mECGItems = null;
                }
                if (mGroupItems != null)
                {
                    for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
                    {
                        mGroupItems[i].Dispose();
                        mGroupItems[i] = null;
                    }
                    mGroupItems = null;
                }
                base.Dispose();
            }
        }

        #endregion

        #region Methods (Public)

        /// <summary>
        /// Blank start used when no XML has been loaded. It clears ECG state, subscribes every
        /// planned ECG to group and mapping changes, and puts every planned ECG into FxECGs.
        /// </summary>
        public void Initialize()
        {
            if (mIsDisposed)
            {
                throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            }

            InitEcgs();
            // Unlike the XML path, FxECGs receives every ECG here without the GROUP_SINGLE and
            // emergency filter. Later group or mapping changes go through
            // HandleEcg_PropertyChanged, which applies that filter per ECG.
            foreach (ECG theEcg in mECGItems)
            {
                theEcg.OnGroupChanged += HandleEcg_PropertyChanged;
                theEcg.OnMappingChanged += HandleEcg_PropertyChanged;
                FxECGs.Add(theEcg);
            }
        }

        /// <summary>
        /// Rebuilds the model from a 'device' element in a fixed order: CanRestore, groups, device
        /// ECGs, planned ECGs with state checks, FxECGs, effects, scenes, templates. Elements are
        /// placed by their index attribute; a missing, unparsable or out-of-range index is skipped.
        /// An exception outside the per-item blocks for effects, scenes and templates ends the load
        /// and is shown in a message box.
        /// </summary>
        public void Initialize(XmlNode xmlNode, IProgressIndicator theIndicator)
        {
            Int32 theValue;

            if (mIsDisposed)
            {
                throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            }
            // A wrong or null root returns before mBlobLoaded is set, so a later IsInitialized =
            // true still runs the blank Initialize.
            if ((xmlNode == null) || (xmlNode.Name != XML_ROOTNAME))
            {
                return;
            }
            try
            {
                // theIndicator is used without a null check, so callers must pass a progress
                // indicator.
                theIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_INITIALIZE_OBJECTS", "Initialize Objects"));
                // A missing or unparsable attribute leaves CanRestore unchanged.
                XmlAttribute attr = xmlNode.Attributes[XML_ATTR_CANRESTORE];
                if (attr != null && attr.Value != null)
                {
                    bool canRestore;
                    if (Boolean.TryParse(attr.Value, out canRestore))
                    {
                        CanRestore = canRestore;
                    }
                }
                // Both ECG lists and all ECG items are reset before loading. Groups are not reset;
                // only those the XML names are overwritten.
                InitEcgs();

                XmlElement subNode = xmlNode[XML_NODE_GROUPS];
                if (subNode != null)
                {
                    // The foreach casts every child node to XmlElement, so a comment or text node
                    // among the children throws InvalidCastException. This part has no per-item
                    // try, so that ends the whole load.
                    foreach (XmlElement groupNode in subNode.ChildNodes)
                    {
                        attr = groupNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        // Only 0 to Groups.Length - 1 is accepted: an index of "3" loads
                        // Groups[3], while "-1", "" or "x" is ignored.
                        if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                            int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < Groups.Length)
                        {
                            Groups[theValue].InitWithXml(this, groupNode);
                        }
                    }
                }
                theIndicator.ShowProgress(20);

                subNode = xmlNode[XML_NODE_DEVECGS];
                if (subNode != null)
                {
                    foreach (XmlElement devEcgNode in subNode.ChildNodes)
                    {
                        attr = devEcgNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                            int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < DevECG.MAX_ECG_COUNT)
                        {
                            DevECG theItem = mDevItems[theValue];

                            theItem.InitWithXml(this, devEcgNode);
                            // Device ECGs saved as unassigned are listed with Add, in document
                            // order, rather than through SortedInsert.
                            if (theItem.GroupIndex == Group.GROUP_UNASSIGNED)
                            {
                                UnassignedDeviceECGs.Add(theItem);
                            }
                        }
                    }
                }
                theIndicator.ShowProgress(30);

                subNode = xmlNode[XML_NODE_ECGS];
                if (subNode != null)
                {
                    foreach (XmlElement ecgNode in subNode.ChildNodes)
                    {
                        attr = ecgNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                            int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < ECGs.Length)
                        {
                            ECG theEcg = ECGs[theValue];
                            theEcg.InitWithXml(this, ecgNode);
                            /* validate */
                            if (theEcg.StateFlag == ECG.CommissioningFlag.Assigned)
                            {
                                if (!theEcg.IsAssigned ||
                                    theEcg.ShortAddress != theEcg.DeviceEcg.Index ||
                                    theEcg.DeviceEcg.GroupIndex > Group.GROUP_SINGLE)
                                {
                                    theEcg.StateFlag = (theEcg.Type < 0 ||
                                        theEcg.GroupIndex > Group.GROUP_SINGLE) ?
                                        ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                                }
                            }
                            else if (theEcg.StateFlag == ECG.CommissioningFlag.NotPresent)
                            {
                                if (theEcg.Type >= 0)
                                {
                                    theEcg.StateFlag = (theEcg.IsAssigned) ? ECG.CommissioningFlag.PlanAssign : ECG.CommissioningFlag.NotAssigned;
                                }
                            }
                            else if (theEcg.StateFlag != ECG.CommissioningFlag.NotAssigned && theEcg.Type < 0)
                            {
                                theEcg.StateFlag = ECG.CommissioningFlag.NotPresent;
                            }
                            /* assigned and assignment state */
                            if (theEcg.IsAssigned && theEcg.StateFlag == ECG.CommissioningFlag.Assigned)
                            {
                                if (theEcg.GroupIndex != theEcg.DeviceEcg.GroupIndex ||
                                    theEcg.ShortAddress != theEcg.DeviceEcg.Index ||
                                    theEcg.Index != theEcg.DeviceEcg.ShortAddress)
                                {
                                    theEcg.StateFlag = ECG.CommissioningFlag.PlanAssign;
                                }
                            }
                        }
                    }
                }
                // Groups are notified once after all group and ECG data is in place, not once per
                // element.
                NotifyPropertyChanged("Groups");

                theIndicator.ShowProgress(40);

                // The handlers are attached only after all ECGs are loaded, so the InitWithXml
                // calls above cause no list updates through them. FxECGs is filled here with the
                // same filter that UpdateECGListItems applies.
                foreach (ECG theEcg in mECGItems)
                {
                    theEcg.OnGroupChanged += HandleEcg_PropertyChanged;
                    theEcg.OnMappingChanged += HandleEcg_PropertyChanged;

                    if (theEcg.GroupIndex >= Group.GROUP_SINGLE && theEcg.Type != (int)DevECG.LampType.NotSwitchableEmergency)
                    {
                        FxECGs.Add(theEcg);
                    }
                }

                subNode = xmlNode[XML_NODE_EFFECTS];
                if (subNode != null)
                {
                    // Each effect, scene and template entry is loaded inside its own try with an
                    // empty catch, so one malformed entry is skipped without stopping the others.
                    foreach (XmlElement effectNode in subNode.ChildNodes)
                    {
                        try
                        {
                            attr = effectNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                                int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < Effects.Count)
                            {
                                Effects[theValue].InitWithXml(this, effectNode);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                theIndicator.ShowProgress(60);

                subNode = xmlNode[XML_NODE_SCENES];
                if (subNode != null)
                {
                    foreach (XmlElement sceneNode in subNode.ChildNodes)
                    {
                        try
                        {
                            attr = sceneNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                                int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < Scenes.Count)
                            {
                                Scenes[theValue].InitWithXml(this, sceneNode);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The active scene is reset only when a scenes element exists; the template
                    // selection below is reset even without a templates element.
                    if (mSceneItems != null && mSceneItems.Count > 0)
                    {
                        ActiveScene = mSceneItems[0];
                        // This explicit notification covers the case where item 0 was already
                        // active, which the setter ignores.
                        NotifyPropertyChanged("ActiveScene");
                    }
                }

                theIndicator.ShowProgress(70);

                subNode = xmlNode[XML_NODE_TEMPLATES];
                if (subNode != null)
                {
                    foreach (XmlElement tplNode in subNode.ChildNodes)
                    {
                        try
                        {
                            attr = tplNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            // Templates are bounded by MAX_TEMPLATES rather than Templates.Count;
                            // both equal 16 once the list exists.
                            if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                                int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < MAX_TEMPLATES)
                            {
                                Templates[theValue].InitWithXml(this, tplNode);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                // Reading mTemplateItems does not build the list, so this runs only if something
                // above touched Templates.
                if (mTemplateItems != null && mTemplateItems.Count > 0)
                {
                    ActiveTemplate = mTemplateItems[0];
                    NotifyPropertyChanged("ActiveTemplate");
                }
            }
            catch (Exception theException)
            {
                // The error is reported, not rethrown, and the model may be left partly loaded.
                theIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Set even after a failure, so a later IsInitialized = true does not overwrite a
                // partial load with the blank Initialize.
                mBlobLoaded = true;
            }
        }

        private void HandleEcg_PropertyChanged(object sender, EventArgs e)
        {
            // Shared handler for group and mapping changes: it moves the sending ECG into or out
            // of FxECGs.
            UpdateECGListItems(sender as ECG);
        }

        public void InitWithOldXml(XmlNode xmlNode, IProgressIndicator theIndicator)
        {
            // Loads the older 'Dalie64Controller' layout, whose element names differ ('Groups',
            // 'ETSECGs', 'Effects', 'Scenes', 'Templates') and which has no device ECG section.
            // CanRestore is cleared at the start and set to true only if the whole load completes
            // without an exception.
            if (mIsDisposed)
            {
                throw new InvalidOperationException(XmlLangDictionary.Get("ERR_NO_DEVICE", "Device is already disposed."));
            }
            if ((xmlNode == null) || (xmlNode.Name != "Dalie64Controller"))
            {
                return;
            }
            try
            {
                theIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_INITIALIZE_OBJECTS", "Initialize Objects"));

                CanRestore = false;
                InitEcgs();

                Int32 theValue;
                // Groups use the same index rule as the current format: only 0 to Groups.Length -
                // 1 is loaded.
                XmlElement subNode = xmlNode["Groups"];
                if (subNode != null)
                {
                    foreach (XmlElement groupNode in subNode.ChildNodes)
                    {
                        XmlAttribute attr = groupNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                            int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < Groups.Length)
                        {
                            Groups[theValue].InitWithXml(this, groupNode);
                        }
                    }
                }

                theIndicator.ShowProgress(20);

                subNode = xmlNode["ETSECGs"];
                if (subNode != null)
                {
                    foreach (XmlElement ecgNode in subNode.ChildNodes)
                    {
                        XmlAttribute attr = ecgNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                        if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                            int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < ECGs.Length)
                        {
                            ECG theEcg = ECGs[theValue];

                            theEcg.InitWithOldXml(this, ecgNode);
                            // Each loaded link is checked against the device ECG it names. If the
                            // device ECG points back to this ECG's index, a missing device ECG
                            // breaks the link and marks the ECG NotPresent, and a group mismatch
                            // unlinks the ECG from its group. If it points elsewhere, the link is
                            // dropped and the ECG is marked Backup.
                            if (theEcg.IsAssigned)
                            {
                                DevECG theDevEcg = theEcg.DeviceEcg;

                                // Example: ECG 4 linked to a device ECG whose ShortAddress is 4
                                // stays linked, while a ShortAddress of 9 drops the link.
                                if (theDevEcg.ShortAddress == theEcg.Index)
                                {
                                    if (theDevEcg.GroupIndex == Group.GROUP_MISSING)
                                    {
                                        theEcg.DeviceEcg = null;
                                        theEcg.StateFlag = ECG.CommissioningFlag.NotPresent;
                                        theDevEcg.ShortAddress = DevECG.UNASSIGNED_ADDR;
                                    }
                                    else if (theDevEcg.GroupIndex != theEcg.GroupIndex && theEcg.HasGroup)
                                    {
                                        theEcg.UnlinkGroup();
                                    }
                                }
                                else
                                {
                                    theEcg.DeviceEcg = null;
                                    theEcg.StateFlag = ECG.CommissioningFlag.Backup;
                                }
                            }
                        }
                    }
                }
                // The unassigned list is rebuilt only after all ECGs are processed, and only from
                // device ECGs that exist and are marked GROUP_UNASSIGNED.
                foreach (DevECG theDevEcg in mDevItems)
                {
                    if (theDevEcg.Exists && theDevEcg.GroupIndex == Group.GROUP_UNASSIGNED)
                    {
                        UnassignedDeviceECGs.Add(theDevEcg);
                    }
                }
                NotifyPropertyChanged("Groups");

                theIndicator.ShowProgress(40);

                foreach (ECG theEcg in mECGItems)
                {
                    theEcg.OnGroupChanged += HandleEcg_PropertyChanged;
                    theEcg.OnMappingChanged += HandleEcg_PropertyChanged;
                    // Here every ECG goes through UpdateECGListItems, which filters and inserts in
                    // sorted order, instead of the direct Add used in Initialize.
                    UpdateECGListItems(theEcg);
                }

                subNode = xmlNode["Effects"];
                if (subNode != null)
                {
                    foreach (XmlElement effectNode in subNode.ChildNodes)
                    {
                        try
                        {
                            XmlAttribute attr = effectNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                                int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < Effects.Count)
                            {
                                // Effects and scenes use their InitWithOldXml variants, while
                                // templates below use the current InitWithXml.
                                Effects[theValue].InitWithOldXml(this, effectNode);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                theIndicator.ShowProgress(60);

                subNode = xmlNode["Scenes"];
                if (subNode != null)
                {
                    foreach (XmlElement sceneNode in subNode.ChildNodes)
                    {
                        try
                        {
                            XmlAttribute attr = sceneNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                                int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < Scenes.Count)
                            {
                                Scenes[theValue].InitWithOldXml(this, sceneNode);
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (mSceneItems != null && mSceneItems.Count > 0)
                    {
                        ActiveScene = mSceneItems[0];
                        NotifyPropertyChanged("ActiveScene");
                    }
                }
                theIndicator.ShowProgress(70);

                subNode = xmlNode["Templates"];
                if (subNode != null)
                {
                    foreach (XmlElement tplNode in subNode.ChildNodes)
                    {
                        try
                        {
                            XmlAttribute attr = tplNode.Attributes[ControllerItem.XML_ATTR_INDEX];
                            if (attr != null && !String.IsNullOrEmpty(attr.Value) &&
                                int.TryParse(attr.Value, out theValue) && theValue >= 0 && theValue < MAX_TEMPLATES)
                            {
                                Templates[theValue].InitWithXml(this, tplNode);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                if (mTemplateItems != null && mTemplateItems.Count > 0)
                {
                    ActiveTemplate = mTemplateItems[0];
                    NotifyPropertyChanged("ActiveTemplate");
                }

                // Reached only when nothing above threw; the catch returns early and leaves
                // CanRestore false.
                CanRestore = true;
            }
            catch (Exception theException)
            {
                theIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Fatal Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                mBlobLoaded = true;
            }
        }

        public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection = null)
        {
            // With no connection supplied, a temporary one is opened for this device and disposed
            // after the write. A supplied connection stays open for the caller.
            if (theConnection == null)
            {
                bool result = false;

                using (DeviceConnection tempConnection = mChannelManager.GetConnection(ObjIndex, true))
                {
                    result = SendCommand(theCommand, tempConnection, null);
                }
                return result;
            }
            return SendCommand(theCommand, theConnection, null);
        }

        public bool SendCommand(ETSParameters.CommandProp theCommand, DeviceConnection theConnection, Func<DeviceConnection, bool> theAction)
        {
            // The command struct is written as one row of the command property. The result is true
            // only when that write succeeds and theAction, if given, also returns true on the same
            // connection. A None command or a null connection returns false without touching the
            // device.
            if (theCommand.Cmd != ETSParameters.DeviceCommand.None)
            {
                if (theConnection != null)
                {
                    if (theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeCommand, Utils.ToByteArray(theCommand), 1))
                    {
                        return (theAction == null) || theAction(theConnection);
                    }
                }
            }
            return false;
        }

        public bool SendCommand(ETSParameters.CommandExtProp theCommand, DeviceConnection theConnection)
        {
            // Extended-command variant with the same None and null handling, but no follow-up
            // action.
            if (theCommand.CmdFunc != ETSParameters.DeviceExtCommand.None)
            {
                if (theConnection != null)
                {
                    if (theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeExtCommand, Utils.ToByteArray(theCommand), 1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool WaitForResult(DeviceConnection theConnection, Int32 theTimeoutSeconds, IProgressIndicator theProgressIndicator, out byte[] theResult, string theMessage = null)
        {
            // Polls the command property until the device answers with at least three bytes whose
            // first byte is 0 or 0xFF, or until the time limit passes. Only a first byte of 0
            // counts as success, and on timeout theResult is null.
            byte[] result = null;
            DateTime start = DateTime.Now;
            // A timeout of 0 means 120 s with 5 s polls; any other value waits that long and polls
            // every min(value, 5) seconds. Example: 60 gives a 60 s limit and sleepValue min(5000,
            // 60000) = 5000 ms.
            TimeSpan timeout = new TimeSpan(0, 0, (theTimeoutSeconds == 0) ? 120 : theTimeoutSeconds);
            int sleepValue = Math.Min(5000, ((theTimeoutSeconds == 0) ? 5 : theTimeoutSeconds) * 1000);
            // The progress value starts at 60 and rises by 5 on every poll.
            int progress = 60;
            try
            {
                // Busy is raised for the whole wait and cleared in finally, whatever value it had
                // on entry.
                this.IsBusy = true;
                while ((result == null) || (result.Length < 3) || ((result[0] != 0xFF) && (result[0] != 0)))
                {
                    theProgressIndicator.ShowProgress(progress);
                    progress += 5;
                    Thread.Sleep(sleepValue);
                    result = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeCommand, 1);
                    // theMessage is a format string: {0} and {1} receive bytes 1 and 2 of the
                    // answer as decimal text. Example: bytes 00 05 20 show "5" and "32".
                    if (!String.IsNullOrEmpty(theMessage) && (result != null) && (result.Length >= 3))
                    {
                        theProgressIndicator.ShowProgress(progress, String.Format(theMessage, result[1].ToString(), result[2].ToString()));
                    }
                    // Elapsed time is measured from entry and includes the sleeps.
                    if ((DateTime.Now.Subtract(start)) >= timeout)
                    {
                        result = null;
                        break;
                    }
                }
            }
            finally
            {
                this.IsBusy = false;
            }
            theResult = result;
            // A 0xFF answer ends the loop but returns false, and its bytes are still handed back
            // in theResult, which EasyReplace reads.
            return (result != null) && (result[0] == 0);
        }

        public bool WaitForAnswer(DeviceConnection theConnection, Int32 theTimeoutSeconds, IProgressIndicator theProgressIndicator, string theMessage = null)
        {
            byte[] result;
            // Same wait as WaitForResult, with the raw answer thrown away.
            return WaitForResult(theConnection, theTimeoutSeconds, theProgressIndicator, out result, theMessage);
        }

        /*
          * This method may produce a timeout while waiting on an answer
          * from the device. In such case please increase the timeout
          */
        public bool WaitForExtAnswer(DeviceConnection theConnection, Int32 theTimeoutSeconds, IProgressIndicator theProgressIndicator, string theMessage)
        {
            // Like WaitForResult, but it polls the extended-command property every 2 s and uses
            // theTimeoutSeconds as given, so 0 gives up after the first read. On timeout it
            // returns false directly.
            byte[] result = null;
            DateTime start = DateTime.Now;
            TimeSpan timeout = new TimeSpan(0, 0, theTimeoutSeconds);
            int progress = 60;
            try
            {
                this.IsBusy = true;
                while ((result == null) || (result.Length < 3) || (result[0] != 0xFF && result[0] != 0))
                {
                    theProgressIndicator.ShowProgress(progress);
                    progress += 5;
                    Thread.Sleep(2000);
                    result = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeExtCommand, 1);
                    if (!String.IsNullOrEmpty(theMessage) && (result != null) && (result.Length >= 3))
                    {
                        theProgressIndicator.ShowProgress(progress, String.Format(theMessage, result[1].ToString(), result[2].ToString()));
                    }
                    if ((DateTime.Now.Subtract(start)) >= timeout)
                    {
                        return false;
                    }
                }
            }
            finally
            {
                this.IsBusy = false;
            }
            return (result != null && result[0] == 0);
        }

        public void WriteEcgPropTable(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Each device ECG's property bytes are concatenated into one buffer sized for the
            // whole table, and all MAX_ECG_COUNT rows are written in one call.
            theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_WRITE_ECG", "Writing ECG property table..."));
            byte[] theEcgProps = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop)];

            // The MemoryStream wraps the fixed array, so it cannot grow; writing past the buffer's
            // end throws NotSupportedException.
            using (MemoryStream theStream = new MemoryStream(theEcgProps))
            {
                foreach (DevECG theDevEcg in mDevItems)
                {
                    byte[] theBytes = theDevEcg.ToPropertyBytes();
                    theStream.Write(theBytes, 0, theBytes.Length);
                }
            }
            theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, theEcgProps, DevECG.MAX_ECG_COUNT);
        }

        public bool HasKnxSceneMap(DeviceConnection theConnection = null)
        {
            // Asks the channel manager's firmware info whether the device keeps a KNX scene-number
            // map. A null connection is passed on to GetFirmware as it is.
            return mChannelManager.GetFirmware(theConnection).HasSceneKnxMap;
        }

        public bool WriteScenes(DeviceConnection connection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true)
        {
            // Builds three buffers—per-scene fade data, the KNX scene-number map and a packed list
            // of scene item rows—then writes them with pauses in between. Items of ECGs inside a
            // real group are left out after a one-time warning, and a KNX number used twice needs
            // confirmation. On exit IsBusy is left at waitOnConfirmation, so the default call
            // leaves it true.
            if (connection == null)
            {
                return false;
            }
            IsBusy = true;
            try
            {
                Trace.Enter("WriteScenes");
                byte[] sceneFadeTimes = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_DimmTime)];
                byte[] sceneItems = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_ItemValue)];
                byte[] sceneKnxMap = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap)];
                int sceneItemIndex = 0;
                bool ecgGroups = false;
                // Bit n - 1 records that KNX scene number n is already taken; a UInt64 covers
                // numbers 1 to 64.
                UInt64 _lockedCellMask = 0;

                /*
                 * Iterate over the scenes and sort the required scenes into
                 * a series of data blocks of suitable sizes for the values
                 * and the names.
                 */
                bool mapKnx = HasKnxSceneMap(connection);
                // Without firmware support the user may cancel; after OK, every scene gets the
                // default number i + 1 below.
                if (!mapKnx && MessageBoxResult.Cancel == DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                        XmlLangDictionary.Get("MSGBOX_TEXT_SCENEMAP_UNKNOWN", "KNX scene association is not supported by this firmware version.\nIf you continue download the association will be ignored."),
                        XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), 
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning))
                {
                    return false;
                }

                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                using (MemoryStream sceneFadeTimesStream = new MemoryStream(sceneFadeTimes))
                using (MemoryStream sceneStream = new MemoryStream(sceneItems))
                {
                    // Every one of the MAX_SCENES scenes adds its fade bytes, even a scene with no
                    // items, so the fade table is always complete.
                    for (int i = 0; i < MAX_SCENES; i++)
                    {
                        Scene theScene = Scenes[i];
                        byte[] bytes = theScene.ToPropertyBytes();

                        sceneFadeTimesStream.Write(bytes, 0, bytes.Length);

                        /* check and set knx scene number */
                        if (mapKnx && theScene.KnxSceneNumber > 0 && theScene.KnxSceneNumber <= 64) {
                            // Example: KNX number 5 gives the mask 1 << 4 = 0x10; a second scene
                            // with number 5 finds that bit already set and triggers the prompt.
                            UInt64 _cellMask = (((UInt64) 1) << (theScene.KnxSceneNumber-1));
                            if ((_cellMask & _lockedCellMask) != 0) {
                                if (MessageBoxResult.No == DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                                    String.Format(XmlLangDictionary.Get("MSGBOX_FMT_SCENEMAP_INUSE", "The scene '{0}' has a knx association {1} which is already in use.\nContinue download?"), theScene.Name, theScene.KnxSceneNumber),
                                    XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Warning))
                                {
                                    return false;
                                }
                            }
                            _lockedCellMask |= _cellMask;
                            // The map holds one byte per scene slot, indexed by scene position.
                            sceneKnxMap[i] = (byte)theScene.KnxSceneNumber;
                        } else {
                            theScene.KnxSceneNumber = i+1;
                            sceneKnxMap[i] = (byte)theScene.KnxSceneNumber;
                        }

                        if (theScene.Items.Count > 0)
                        {
                            /* affect groups first, then ecgs ordered by index */
                            List<SceneItem> _items = new List<SceneItem>(theScene.Items);
                            _items.Sort(delegate(SceneItem a, SceneItem b) {
                                int sortIndexA = a.Item is Group ? a.ItemIndex : a.ItemIndex + Group.MAX_GROUP_COUNT;
                                int sortIndexB = b.Item is Group ? b.ItemIndex : b.ItemIndex + Group.MAX_GROUP_COUNT; 
                                if (sortIndexA < sortIndexB) return -1;
                                if (sortIndexA > sortIndexB) return 1;
                                return 0;
                            });
                            foreach (SceneItem sceneItem in _items)
                            {
                                ECG item = sceneItem.Item as ECG;

                                // An ECG whose group index is below MAX_GROUP_COUNT belongs to a
                                // real group and is skipped. The warning appears only once across
                                // the whole download, for the first scene that has such an item.
                                if (item != null && item.GroupIndex < Group.MAX_GROUP_COUNT)
                                {
                                    if (!ecgGroups)
                                    {
                                        if (MessageBoxResult.Cancel == progressIndicator.ShowMessageBox(
                                            String.Format(XmlLangDictionary.Get("MSGBOX_SCENE_GROUPECG", "Scene '{0}' contains ecg items which are assigned to a group. These items will be ignored."), theScene.Name),
                                            XmlLangDictionary.Get("DIALOG_CAPTION_WARNING", "Warning"), MessageBoxButton.OKCancel, MessageBoxImage.Warning))
                                        {
                                            return false;
                                        }
                                        ecgGroups = true;
                                    }
                                }
                                else
                                {
                                    bytes = sceneItem.ToPropertyBytes(i);
                                    sceneStream.Write(bytes, 0, bytes.Length);
                                    // Counts the rows actually written; this becomes the row count
                                    // sent to the device.
                                    sceneItemIndex++;
                                }
                            }
                        }
                    }
                }
                // If the packed rows do not fill the buffer, one extra row of 0xFF bytes is added
                // and counted. ReadScenes stops at a row whose first byte is 0xFF. Example: with
                // row size s and 3 rows, bytes 3s to 4s - 1 become 0xFF and 4 rows are written.
                Int32 itemSize = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_ItemValue);
                Int32 sceneItemsEndOffset = sceneItemIndex * itemSize;
                if (sceneItemsEndOffset < sceneItems.Length)
                {
                    sceneItemIndex++;
                    /* Need to send an incomplete row to set the final index */
                    for (int i = 0; i < itemSize && sceneItemsEndOffset < sceneItems.Length; i++)
                    {
                        sceneItems[sceneItemsEndOffset++] = 0xFF;
                    }
                }

                progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITESCENES", "Write Scenes..."));
                // If the device reports a KNX map table of size 0, the table is sized first and
                // then written. The sleeps space out successive property accesses.
                if (mapKnx) {
                    Thread.Sleep(250);

                    /* initialize knx map table */
                    if (connection.ReadPropertyTableSize(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap) == 0) {
                        connection.WritePropertyTableSize(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap, DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap));
                        Thread.Sleep(250);
                    }

                    connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap, sceneKnxMap, MAX_SCENES);
                }
                Thread.Sleep(500);
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_DimmTime, sceneFadeTimes, MAX_SCENES);
                progressIndicator.ShowProgress(50);
                Thread.Sleep(500);
                // Only sceneItemIndex rows are written, not the buffer's full capacity.
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_ItemValue, sceneItems, (ushort)sceneItemIndex);
                progressIndicator.ShowProgress(95);
                return true;
            }
            catch (Exception theException)
            {
                // Errors are shown to the user and the method falls through to return false.
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = waitOnConfirmation;
                Trace.Leave("WriteScenes");
            }
            return false;
        }

        public void ReadScenes(DeviceConnection theConnection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true)
        {
            // Reads the fade table and, if supported, the KNX map in full, clears every scene,
            // then reads item rows one at a time from row 1. The scan stops on a failed or short
            // read, a row starting with 0xFF, or after MAX_SCENES × MAX_ECG_COUNT rows.
            // Collections bound to the UI are changed only through UIAction.DoInvoke.
            if (theConnection == null)
            {
                return;
            }
            // On exit IsBusy becomes the entry value or waitOnConfirmation, whichever is true, so
            // a nested call from Upload does not end Upload's busy period.
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                int maxItems = MAX_SCENES * DevECG.MAX_ECG_COUNT;
                int progress = 10;
                bool mapKnx = HasKnxSceneMap(theConnection);
                Trace.Enter("ReadScenes");
                progressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_READSCENES", "Read scenes..."));
                byte[] times = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_DimmTime, MAX_SCENES);
                byte[] knxMap = mapKnx ? theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap, MAX_SCENES) : null;
                // A missing or wrongly sized fade table, or KNX map when one is expected, returns
                // before any scene is cleared.
                if ((times == null) || 
                    (mapKnx && ((knxMap == null) || DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_KnxMap) != knxMap.Length)) ||
                    (DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_DimmTime) != times.Length))
                {
                    return;
                }
                UIAction.DoInvoke(new System.Action(() => {
                    for (int i = 0; i < MAX_SCENES; i++)
                    {
                        Scene theScene = Scenes[i];
                        // Numbers are first reset to position plus one, so scenes with no rows on
                        // the device keep that default.
                        theScene.KnxSceneNumber = i+1;
                        theScene.Items.Clear();
                    }
                }));
                int lastIndex = -1;
                for (ushort i = 1; i <= (UInt16)maxItems; i++)
                {
                    byte[] bytes = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_ItemValue, i, 1);
                    if ((bytes == null) ||
                        (bytes.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_ItemValue)))
                    {
                        break;
                    }

                    UInt16 idxBytes = bytes[0];
                    if (idxBytes < MAX_SCENES)
                    {
                        Scene scene = Scenes[idxBytes];

                        // Fade time and KNX number are applied on the first row of each run of the
                        // same scene index, which also advances progress by 5.
                        if (lastIndex != idxBytes)
                        {
                            scene.ColorFadeTime = (ColourFadeIn)times[idxBytes];
                            if (mapKnx)
                            {
                                scene.KnxSceneNumber = knxMap[idxBytes];
                            }
                            lastIndex = idxBytes;
                            progress += 5;
                            progressIndicator.ShowProgress(progress);
                        }
                        ColorValueType ctype = ColorValueType.NoColor;
                        ControllerItem item = null;
                        int index = bytes[1] & 0xFF;
                        // Byte 1 picks the target: below MAX_GROUP_COUNT it is a group, below
                        // MAX_GROUP_COUNT + MAX_ECG_COUNT it is ECGs[byte - MAX_GROUP_COUNT], and
                        // anything higher skips the row. Example: MAX_GROUP_COUNT + 4 targets
                        // ECGs[4].
                        if (index < Group.MAX_GROUP_COUNT)
                        {
                            item = Groups[index];
                            if (Groups[index].HasColorECG)
                            {
                                ctype = Groups[index].DefaultColorType;
                            }
                        }
                        else if (index < DevECG.MAX_ECG_COUNT + Group.MAX_GROUP_COUNT)
                        {
                            ECG theEcg = ECGs[index - Group.MAX_GROUP_COUNT];
                            // ECG rows whose ECG now sits in a real group are dropped, matching
                            // what WriteScenes leaves out.
                            if (theEcg.GroupIndex < Group.MAX_GROUP_COUNT)
                            {
                                continue;
                            }
                            item = theEcg;
                            if (theEcg.IsColorLed)
                            {
                                ctype = theEcg.DefaultColorType;
                            }
                        }
                        else
                        {
                            continue;
                        }
                        SceneItem theItem = new SceneItem();
                        SettingFlags itemFlags = SettingFlags.None;

                        // Bit 0 of byte 7 sets KeepColor and bit 1 adds KeepValue. Byte 2 is the
                        // value, and bytes 3 to 6 hold the raw colour, which is decoded only when
                        // the target has a colour type.
                        if ((bytes[7] & 0x01) != 0)
                        {
                            itemFlags = SettingFlags.KeepColor;
                        }
                        if ((bytes[7] & 0x02) != 0)
                        {
                            itemFlags |= SettingFlags.KeepValue;
                        }
                        theItem.Item = item;
                        theItem.SettingFlag = itemFlags;
                        theItem.Value = bytes[2];
                        if (ctype != ColorValueType.NoColor)
                        {
                            theItem.ColorValue.FromRaw(ctype, new byte[] { bytes[3], bytes[4], bytes[5], bytes[6] });
                        }
                        // theItem and scene are locals of this iteration, so each queued UI action
                        // adds its own item to the right scene.
                        UIAction.DoInvoke(new System.Action(() => {
                            scene.Items.Add(theItem);
                        }));
                    }
                    else if ((idxBytes & 0xFF) == 0xFF)
                    {
                        break;
                    }
                }
                progressIndicator.ShowProgress(100);
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy | waitOnConfirmation;
                Trace.Leave("ReadScenes");
            }
        }

        public void ReadSceneNames(DeviceConnection theConnection, IProgressIndicator progressIndicator)
        {
            // Reads all names as one table and cuts one fixed-width field per scene, in list
            // order. A missing or wrongly sized table leaves the names unchanged. Progress rises
            // by 7 per scene.
            if (theConnection == null)
            {
                return;
            }
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Trace.Enter("ReadSceneNames");
                byte[] bytes = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeScene_Name, MAX_SCENES);
                if ((bytes == null) ||
                    (DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_Name) != bytes.Length))
                {
                    return;
                }
                Int32 progress = 0;
                int pos = 0;
                foreach (Scene scene in Scenes)
                {
                    scene.Description = Utils.GetItemName(bytes, pos, DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_Name));
                    progress += 7;
                    progressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_READSCENES", "Read Scenes..."));
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_Name);
                }
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
                Trace.Leave("ReadSceneNames");
            }
        }

        public void WriteSceneNames(DeviceConnection connection, IProgressIndicator progressIndicator)
        {
            // Encodes each Description as UTF-8 into its own fixed-width slot and cuts it at the
            // slot width. A shorter name leaves the rest of its slot zero, since the buffer starts
            // zeroed.
            if (connection == null)
            {
                return;
            }
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Trace.Enter("WriteSceneNames");
                byte[] names = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeScene_Name)];

                for (int i = 0; i < MAX_SCENES; i++)
                {
                    Scene theScene = Scenes[i];
                    byte[] bytes = Encoding.UTF8.GetBytes(theScene.Description);

                    // Example: with slot width w, the name of scene 2 starts at offset 2w.
                    Array.Copy(bytes, 0, names,
                        (i * DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_Name)),
                        Math.Min(bytes.Length, DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeScene_Name)));
                }
                Thread.Sleep(500);
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeScene_Name, names, MAX_SCENES);
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
                Trace.Leave("WriteSceneNames");
            }
        }

        public bool WriteEffects(DeviceConnection connection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true)
        {
            // Packs the effect step rows in effect order, keeping each effect's stored step order,
            // plus one mode byte per effect, then writes the steps first and the modes second.
            // Steps of ECGs inside a real group are skipped after a one-time warning. On exit
            // IsBusy is left at waitOnConfirmation.
            if (connection == null)
            {
                return false;
            }
            IsBusy = true;
            try
            {
                Trace.Enter("WriteEffects");
                byte[] efxSteps = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEFX_Step)];
                byte[] efxModes = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEFX_Mode)];
                int stepIndex = 0;
                bool ecgGroups = false;

                /*
                 * Iterate over the effect and sort the required steps into
                 * a series of data related to the effect mode.
                 */
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                using (MemoryStream stepsStream = new MemoryStream(efxSteps))
                {
                    for (int i = 0; i < MAX_EFFECTS; i++)
                    {
                        Effect theEffect = Effects[i];

                        // The mode byte is recorded for every effect, including effects without
                        // steps.
                        efxModes[i] = theEffect.Mode;
                        foreach (EffectStep efxStep in theEffect.Steps)
                        {
                            ECG item = efxStep.Item as ECG;

                            if (item != null && item.GroupIndex < Group.MAX_GROUP_COUNT)
                            {
                                if (!ecgGroups)
                                {
                                    if (MessageBoxResult.Cancel == progressIndicator.ShowMessageBox(
                                        String.Format(XmlLangDictionary.Get("MSGBOX_EFFECT_GROUPECG", "Effect '{0}' contains ecg items which are assigned to a group. These items will be ignored."), theEffect.Name),
                                        XmlLangDictionary.Get("DIALOG_CAPTION_WARNING", "Warning"), MessageBoxButton.OKCancel, MessageBoxImage.Warning))
                                    {
                                        return false;
                                    }
                                    ecgGroups = true;
                                }
                            }
                            else
                            {
                                byte[] bytes = efxStep.ToPropertyBytes(i);
                                stepsStream.Write(bytes, 0, bytes.Length);
                                stepIndex++;
                            }
                        }
                    }
                }
                // Same terminator rule as in WriteScenes: when there is room, one row of 0xFF is
                // appended and counted, and ReadEffects stops on it.
                Int32 itemSize = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEFX_Step);
                Int32 stepsEndOffset = stepIndex * itemSize;
                if (stepsEndOffset < efxSteps.Length)
                {
                    stepIndex++;
                    /* Need to send an incomplete row to set the final index */
                    for (int i = 0; i < itemSize && stepsEndOffset < efxSteps.Length; i++)
                    {
                        efxSteps[stepsEndOffset++] = 0xFF;
                    }
                }

                progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITEEFFECTS", "Write Effects..."));
                Thread.Sleep(500);
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEFX_Step, efxSteps, (ushort)(stepIndex));
                progressIndicator.ShowProgress(80);
                Thread.Sleep(500);
                connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEFX_Mode, efxModes, MAX_EFFECTS);
                progressIndicator.ShowProgress(95);
                return true;
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = waitOnConfirmation;
                Trace.Leave("WriteEffects");
            }
            return false;
        }

        public void ReadEffects(DeviceConnection theConnection, IProgressIndicator progressIndicator, bool waitOnConfirmation = true)
        {
            // Reads the mode table, clears every effect's steps, then reads step rows from 1 up to
            // MAX_EFFECT_STEPS, using the same stop, target and flag rules as ReadScenes. Bytes 8
            // and 9 add the delay and the fade time.
            if (theConnection == null)
            {
                return;
            }
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Int32 progress = 10;
                Trace.Enter("ReadEffects");
                progressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_READEFFECTS", "Read Effects..."));
                byte[] modes = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEFX_Mode, MAX_EFFECTS);
                if ((modes == null) ||
                    (DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEFX_Mode) != modes.Length))
                {
                    return;
                }
                UIAction.DoInvoke(new System.Action(() => {
                    for (int i = 0; i < MAX_EFFECTS; i++)
                    {
                        Effects[i].Steps.Clear();
                    }
                }));
                int lastIndex = -1;
                for (ushort i = 1; i <= MAX_EFFECT_STEPS; i++)
                {
                    byte[] bytes = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEFX_Step, i, 1);
                    if ((bytes == null) ||
                        (bytes.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEFX_Step)))
                    {
                        break;
                    }

                    UInt16 idxBytes = bytes[0];
                    if (idxBytes < MAX_EFFECTS)
                    {
                        Effect efx = Effects[idxBytes];

                        // The mode is applied on the first row of each run of an effect index, so
                        // an effect without rows on the device keeps its old mode.
                        if (lastIndex != idxBytes)
                        {
                            efx.Mode = modes[idxBytes];
                            lastIndex = idxBytes;
                            progress += 5;
                            progressIndicator.ShowProgress(progress);
                        }
                        ColorValueType ctype = ColorValueType.NoColor;
                        ControllerItem item = null;
                        int index = bytes[1] & 0xFF;
                        if (index < Group.MAX_GROUP_COUNT)
                        {
                            item = Groups[index];
                            if (Groups[index].HasColorECG)
                            {
                                ctype = Groups[index].DefaultColorType;
                            }
                        }
                        else if (index < DevECG.MAX_ECG_COUNT + Group.MAX_GROUP_COUNT)
                        {
                            ECG theEcg = ECGs[index - Group.MAX_GROUP_COUNT];
                            if (theEcg.GroupIndex < Group.MAX_GROUP_COUNT)
                            {
                                continue;
                            }
                            item = theEcg;
                            if (theEcg.IsColorLed)
                            {
                                ctype = theEcg.DefaultColorType;
                            }
                        }
                        else
                        {
                            continue;
                        }
                        EffectStep efxStep = new EffectStep();
                        SettingFlags efxFlags = SettingFlags.None;

                        if ((bytes[7] & 0x01) != 0)
                        {
                            efxFlags = SettingFlags.KeepColor;
                        }
                        if ((bytes[7] & 0x02) != 0)
                        {
                            efxFlags |= SettingFlags.KeepValue;
                        }
                        efxStep.Item = item;
                        efxStep.SettingFlag = efxFlags;
                        efxStep.Value = bytes[2];
                        if (ctype != ColorValueType.NoColor)
                        {
                            efxStep.ColorValue.FromRaw(ctype, new byte[] { bytes[3], bytes[4], bytes[5], bytes[6] });
                        }
                        efxStep.Delay = (TimeSpanEnum)bytes[8];
                        efxStep.ColorFadeTime = (ColourFadeIn)bytes[9];
                        // efx and efxStep are locals of this iteration, so each queued UI action
                        // adds its own step to the right effect.
                        UIAction.DoInvoke(new System.Action(() => {
                            efx.Steps.Add(efxStep);
                        }));
                    }
                    else if ((idxBytes & 0xFF) == 0xFF)
                    {
                        break;
                    }
                }
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Progress is forced to 100 in finally, even after an error or an early return.
                progressIndicator.ShowProgress(100);
                IsBusy = beforeBusy | waitOnConfirmation;
                Trace.Leave("ReadEffects");
            }
        }

        public void ReadTemplates(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Reads the member-assignment table first; if it is missing or wrongly sized, nothing
            // changes. Otherwise every template is emptied and enabled, command rows are read from
            // 1 up to MAX_TPL_COMMANDS, members are rebuilt from the assignment table, and the
            // command total is replaced by the number of rows read.
            if (theConnection == null)
            {
                return;
            }
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Int32 progress = 10;
                Trace.Enter("ReadTemplates");
                theProgressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_READTEMPLATES", "Read Templates..."));
                byte[] bytesColourC_Assign = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, MAX_TEMPLATES);
                if ((bytesColourC_Assign != null) &&
                    (DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeColourC_Assign) == bytesColourC_Assign.Length))
                {
                    UIAction.DoInvoke(new System.Action(() => {
                        foreach (Tpl template in Templates)
                        {
                            template.Commands.Clear();
                            template.Members.Clear();
                            template.Mode = TplMode.Enabled;
                        }
                    }));
                    int lastIndex = -1;
                    ushort pos;
                    for (pos = 1; pos <= MAX_TPL_COMMANDS; pos++)
                    {
                        byte[] bytes = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Event, pos, 1);
                        if ((bytes == null) ||
                            (bytes.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Event)))
                        {
                            break;
                        }

                        Int32 _idx = bytes[0];
                        Byte fncBytes = bytes[1];
                        // A row is invalid when its template index is 16 or more, or its function
                        // byte is 0 or above 9. The first such row ends the scan, and that is how
                        // the 0xFF terminator row written by WriteTemplates is recognised.
                        if (_idx >= MAX_TEMPLATES || fncBytes == 0 || fncBytes > 9)
                        {
                            /* not a valid index */
                            break;
                        }

                        TplCmd _cmd = new TplCmd(_idx, (TplFunc)fncBytes);
                        _cmd.setValue(new byte[] { bytes[2], bytes[3], bytes[4], bytes[5] });
                        _cmd.setFadeTime(bytes[6]);
                        _cmd.setWeekdays(bytes[7]);  /* MO: 0x01 .. SU: 0x40 (7 bits) */
                        _cmd.setDayTime(bytes[8], bytes[9]);
                        
                        // _cmd and _idx are locals of this iteration, so each queued UI action
                        // adds the right command to the right template.
                        UIAction.DoInvoke(new System.Action(() => {
                            mTemplateItems[_idx].Commands.Add(_cmd);
                        }));

                        // A template's mode comes from the top two bits of byte 9 in the first row
                        // of each run of that template index. Example: byte 9 = 0xC5 gives (0xC5
                        // >> 6) & 3 = 3.
                        TplMode mode;
                        if (lastIndex != _idx)
                        {
                            try
                            {
                                /* only 2 bits used */
                                mode = (TplMode)((bytes[9] >> 6) & 0x03);
                            }
                            catch
                            {
                                mode = TplMode.Enabled;
                            }
                            if (mTemplateItems[_idx].Mode != mode)
                            {
                                mTemplateItems[_idx].Mode = mode;
                            }
                            lastIndex = _idx;
                            progress += 5;
                            theProgressIndicator.ShowProgress(progress);
                        }
                    }
                    UIAction.DoInvoke(new System.Action(() => {
                        for (int i = 0; i < MAX_TEMPLATES; i++)
                        {
                            mTemplateItems[i].setMembers(bytesColourC_Assign, i);
                        }
                        // pos - 1 is the number of rows accepted before the loop stopped. Example:
                        // rows 1 to 12 valid and row 13 invalid leave pos at 13, so the total is
                        // 12; with all 300 rows valid, pos ends at 301 and the total is 300.
                        UpdateTplCmdCount(pos - 1, true);
                    }));
                }
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                theProgressIndicator.ShowProgress(100);
                IsBusy = beforeBusy;
                Trace.Leave("ReadTemplates");
            }
        }

        public bool WriteTemplates(DeviceConnection connection, IProgressIndicator progressIndicator)
        {
            // Convenience overload: it passes WithEfxMode false and waitOnConfirmation true, so
            // IsBusy stays true after it returns.
            return WriteTemplates(connection, progressIndicator, false, true);
        }

        public bool WriteTemplates(DeviceConnection connection, IProgressIndicator progressIndicator, bool WithEfxMode = true, bool waitOnConfirmation = true)
        {
            // Once ValidateTplFunc lets it proceed, it gathers the commands of all templates,
            // sorts them by hour, minute and function, trims them to 300, and writes them as one
            // table. It then writes one fixed-size member-assignment slot per template. If
            // validation is declined, nothing is written and false is returned.
            if (connection == null)
            {
                return false;
            }
            bool result = false;
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Trace.Enter("WriteTemplates");
                // 10-50: validate functions
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATETPLFUNC", "Validating template functions..."));
                if (ValidateTplFunc())
                {
                    // 50-90: connect and write
                    List<TplCmd> lstAllCommands = new List<TplCmd>();
                    progressIndicator.ShowProgress(50, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));

                    /*
                     * Iterate over the schedule and sort the commands 
                     * into a series of data blocks of suitable sizes for 
                     * the ColourC Events.
                     */
                    foreach (Tpl tpl in Templates)
                    {
                        if (tpl.Commands.Count > 0)
                        {
                            lstAllCommands.AddRange(tpl.Commands);
                        }
                    }
                    // One row more than the command count is allocated, capped at 301. Example: 12
                    // commands give number 13; 300 or more give 301.
                    Int32 number = Math.Min(lstAllCommands.Count, MAX_TPL_COMMANDS) + 1;
                    byte[] allCmds = new byte[number * DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Event)];
                    // number > 1 means there is at least one command. Each row is encoded with the
                    // mode of its own template.
                    if (number > 1)
                    {
                        // Commands are sorted by Time, Action
                        lstAllCommands.Sort((a, b) => { return ((a.CmdHour > b.CmdHour) ? 1 : ((a.CmdHour < b.CmdHour) ? -1 : ((a.CmdMinute > b.CmdMinute) ? 1 : ((a.CmdMinute < b.CmdMinute) ? -1 : ((a.CmdFunc > b.CmdFunc) ? 1 : ((a.CmdFunc < b.CmdFunc) ? -1 : 0))))));  });
                        using (MemoryStream bytesStream = new MemoryStream(allCmds))
                        {
                            /* reduce to max commands */
                            if (lstAllCommands.Count > MAX_TPL_COMMANDS)
                            {
                                lstAllCommands.RemoveRange(MAX_TPL_COMMANDS, lstAllCommands.Count - MAX_TPL_COMMANDS);
                            }

                            foreach (TplCmd cmd in lstAllCommands)
                            {
                                byte[] bytes = cmd.ToPropertyBytes(Templates[cmd.TplIndex].Mode);

                                bytesStream.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                    // Sets the last 10 bytes of the buffer to 0xFF, so that the spare row at the
                    // end is read back as invalid. This is skipped once number exceeds
                    // MAX_TPL_COMMANDS. With no commands at all, number is 1 and only this row is
                    // sent.
                    if (number <= MAX_TPL_COMMANDS)
                    {
                        int _from = allCmds.Length - 10;
                        while (_from < allCmds.Length)
                        {
                            allCmds[_from++] = 0xFF;
                        }
                    }
                    progressIndicator.ShowProgress(70, XmlLangDictionary.Get("PROGRESS_WRITETEMPLATES", "Write Templates"));
                    connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Event, allCmds, (ushort)number);

                    Thread.Sleep(500);
                    // From here on, number is reused as a byte offset into the assignment buffer.
                    number = 0;

                    /*
                     * Iterate over the templates and sort the member assignments 
                     * into a series of data blocks of suitable sizes for 
                     * the ColourC Group Assignments.
                     */
                    Int32 assignSize = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeColourC_Assign);
                    byte[] allTemplates = new byte[MAX_TEMPLATES * assignSize];
                    foreach (Tpl tpl in Templates)
                    {
                        // Exactly assignSize bytes are copied from each template's member bytes
                        // into its slot. Example: template 3's slot starts at 3 × assignSize.
                        Array.Copy(tpl.getMemberBytes(), 0, allTemplates, number, assignSize);
                        number += assignSize;
                    }
                    progressIndicator.ShowProgress(90, XmlLangDictionary.Get("PROGRESS_WRITETPLMEMBERS", "Write Template Members"));
                    connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, allTemplates, MAX_TEMPLATES);
                    result = true;
                }
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                        XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // On exit IsBusy is true if it was busy on entry or waitOnConfirmation is set.
                IsBusy = waitOnConfirmation | beforeBusy;
                Trace.Leave("WriteTemplates");
            }
            return result;
        }

        public void WriteTemplateTestCommand(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, ETSParameters.CommandExtProp theCommand)
        {
            // Serialises the command struct and passes on its Index and Target.
            WriteTemplateTestCommand(theConnection, theProgressIndicator, Utils.ToByteArray(theCommand), theCommand.Index, theCommand.Target);
        }

        public void WriteTemplateTestCommand(DeviceConnection theConnection, IProgressIndicator theProgressIndicator, byte[] theCommandBytes, Byte theIndex, Byte theTarget)
        {
            // When the target is a template, that template's member slot is written first, at
            // one-based row theIndex + 1, and the test command follows it.
            if (theConnection == null)
            {
                return;
            }
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                Trace.Enter("WriteTemplateTestCommand");
                if (theTarget == ETSParameters.TargetMode.Template)
                {
                    theProgressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_WRITETPLMEMBERS", "Write Template Members..."));
                    // theIndex indexes mTemplateItems directly, so it must lie in 0 to 15 and the
                    // template list must already exist.
                    Tpl theTemplate = mTemplateItems[theIndex];

                    theProgressIndicator.ShowProgress(50);
                    theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, theTemplate.getMemberBytes(), (ushort)(theIndex+1), 1);
                }
                theProgressIndicator.ShowProgress(80, XmlLangDictionary.Get("PROGRESS_WRITEEXTCMD", "Write test command..."));
                theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeExtCommand, theCommandBytes, 1);
                theProgressIndicator.ShowProgress(100);
                // The pause runs before IsBusy is restored in finally.
                Thread.Sleep(500);
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
                Trace.Leave("WriteTemplateTestCommand");
            }
        }

        public void WriteEcgNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Packs every planned ECG's Description as UTF-8 into fixed-width slots, cut at the
            // slot size, and writes them all in one call. There is no null check on the
            // connection; a null one throws inside the try and is reported as an error.
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Int32 progress = 36;
                Trace.Enter("WriteEcgNames");
                theProgressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_WRECGNAMES", "Writing ECG names..."));
                byte[] names = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Name)];
                int namesIndex = 0;
                foreach (ECG theEcg in mECGItems)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(theEcg.Description);
                    int count = Math.Min(bytes.Length, DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Name));
                    Array.Copy(bytes, 0, names, namesIndex, count);
                    namesIndex += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Name);
                    // Progress rises by one per ECG, starting from 36.
                    theProgressIndicator.ShowProgress(++progress, XmlLangDictionary.Get("PROGRESS_WRECGNAMES", "Writing ECG names..."));
                }
                Thread.Sleep(500);
                theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Name, names, DevECG.MAX_ECG_COUNT);
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
            }
            Trace.Leave("WriteEcgNames");
        }

        public void WriteGroupNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Same scheme as WriteEcgNames, applied to group descriptions, with progress counted
            // from 0.
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Int32 progress = 0;
                Trace.Enter("WriteGroupNames");
                theProgressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_WRGROUPNAMES", "Writing Group names..."));
                byte[] names = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Name)];
                int namesIndex = 0;
                foreach (Group theGroup in mGroupItems)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(theGroup.Description);
                    int count = Math.Min(bytes.Length, DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Name));
                    Array.Copy(bytes, 0, names, namesIndex, count);
                    namesIndex += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Name);
                    theProgressIndicator.ShowProgress(++progress, XmlLangDictionary.Get("PROGRESS_WRGROUPNAMES", "Writing Group names..."));
                }
                Thread.Sleep(500);
                theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Name, names, Group.MAX_GROUP_COUNT);
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
            }
            Trace.Leave("WriteGroupNames");
        }

        public bool ValidateTplFunc4Group(TplCmd theCmd, Group theGroup = null)
        {
            // Checks one colour command against member colour types. Without a group, the default
            // colour types of the template's non-empty member groups are OR-ed together; with a
            // group, only that group's type counts. If the command's colour bits share nothing
            // with the result, the user's Yes or No is returned. Non-colour commands always pass.
            String message = String.Empty;
            bool proceed = true;
            ColorValueType found = ColorValueType.NoColor;
            // Maps the command function to the colour type it drives; NoColor and None mean no
            // colour check applies.
            ColorValueType throttle = Utils.ToColorValueType(theCmd.CmdFunc);
            switch (throttle) {
                case ColorValueType.NoColor:
                case ColorValueType.None:
                    break;
                default:
                    /*
                    * Throttle color functions must be compatible with all
                    * member groups colour settings if no group is given.
                    */
                    if (theGroup == null) {
                        foreach (ControllerItem item in mTemplateItems[theCmd.TplIndex].Members) {
                            Group group = item as Group;
                            if (group != null && group.MembersCount > 0 && group.DefaultColorType != ColorValueType.None) {
                                found |= group.DefaultColorType;
                            }
                        }
                    } else {
                        found |= theGroup.DefaultColorType;
                    }
                    // The types are compared bitwise, so a mixed set of member types accepts any
                    // command that matches one of them.
                    if ((throttle & found) == 0) {
                        message += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_FUNCTYPE", "Command function {0} in template {1} is not compatible with selected member settings\n"), 
                            Utils.GetEnumDescription(theCmd.CmdFunc), (theCmd.TplIndex+1));
                        proceed = DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                            String.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), 
                            Utils.TruncateLines(message, 5)), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                    }
                    break;
            }
            return proceed;
        }

        public bool ValidateTplFunc()
        {
            // Runs the same compatibility check over every template and gathers all mismatches
            // into one message. That message is shown at most once, cut to five lines, and the
            // answer decides whether WriteTemplates writes.
            String message = String.Empty;
            bool proceed = true;
            foreach (Tpl template in Templates)
            {
                ColorValueType based = ColorValueType.NoColor;
                ColorValueType foundBased = ColorValueType.NoColor;
                foreach (ControllerItem item in template.Members)
                {
                    Group group = item as Group;
                    if (group != null && group.MembersCount > 0 && group.DefaultColorType != ColorValueType.None)
                    {
                        based |= group.DefaultColorType;
                    }
                }
                foreach (TplCmd cmd in template.Commands)
                {
                    ColorValueType throttle = Utils.ToColorValueType(cmd.CmdFunc);
                    switch (throttle)
                    {
                        case ColorValueType.NoColor:
                        case ColorValueType.None:
                            break;
                        default:
                            /*
                             * Throttle color functions must be compatible with one
                             * of the members groups colour settings. Note that if
                             * different color settings are found all throtle color
                             * functions get accepted. Validation for proper Tcp type
                             * will raise on download of group settings.
                             */
                            if ((throttle & foundBased) == 0 && (throttle & based) == 0)
                            {
                                message += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_FUNCTYPE", "Command function {0} in template {1} is not compatible with selected member settings\n"),
                                    Utils.GetEnumDescription(cmd.CmdFunc), (template.Index + 1));
                                foundBased |= throttle;
                            }
                            break;
                    }
                }
            }
            if (message.Length > 0)
            {
                proceed = DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                    String.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"),
                    Utils.TruncateLines(message, 5)), XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }
            return proceed;
        }

        public bool ValidateEcgType(ECG theEcg)
        {
            // Only assigned ECGs that belong to a group are checked: the linked device ECG must
            // support the group's default colour type, otherwise the user decides whether to
            // continue.
            String message = String.Empty;
            bool proceed = true;
            if (theEcg.IsAssigned && theEcg.HasGroup &&
                !theEcg.DeviceEcg.SupportsColorType(theEcg.Group.DefaultColorType))
            {
                message += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), theEcg.Number, Utils.GetEnumDescription(theEcg.Group.DefaultColorType));
                proceed = DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                    String.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG DT-8 subtype(s):\n{0}\nContinue download?"), message),
                    XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }
            return proceed;
        }

        public bool ValidateGroupEcgTypes()
        {
            // Collects two kinds of mismatch: device ECGs in non-empty colour groups that cannot
            // take the group's colour type, and assigned ECGs whose own colour type or basic type
            // does not fit their device ECG. One combined prompt, cut to five lines, decides
            // whether Commissioning goes on.
            String message = String.Empty;
            bool proceed = true;
            foreach (Group theGroup in mGroupItems)
            {
                ColorValueType throttle = theGroup.DefaultColorType;
                if (theGroup.MembersCount > 0 && Utils.IsColorType(throttle))
                {
                    foreach (ECG theEcg in theGroup.ECGList)
                    {
                        if (theEcg.IsAssigned && !theEcg.DeviceEcg.SupportsColorType(throttle))
                        {
                            message += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), theEcg.Number,
                                Utils.GetEnumDescription(throttle));
                        }
                    }
                }
            }
            foreach (ECG theEcg in mECGItems)
            {
                if (theEcg.IsAssigned)
                {
                    ColorValueType throttle = theEcg.DefaultColorType;

                    // The basic type match is checked only when the colour check passes, so each
                    // ECG adds at most one line in this loop.
                    if (Utils.IsColorType(throttle) && !theEcg.DeviceEcg.SupportsColorType(throttle))
                    {
                        message += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTSUPPORTED_CTYPE", "ECG {0} colour type is not compatible with group colour settings {1}\n"), theEcg.Number,
                            Utils.GetEnumDescription(throttle));
                    }
                    else if (!theEcg.MatchType(theEcg.DeviceEcg))
                    {
                        message += String.Format(XmlLangDictionary.Get("MSGBOX_FMT_NOTCOMPATIBLE_TYPE", "ECG {0} type is not compatible with assigned device ECG {1}\n"), theEcg.Number, theEcg.DeviceEcg.Number);
                    }
                }
            }
            if (message.Length > 0)
            {
                proceed = DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                    String.Format(XmlLangDictionary.Get("MSGBOX_FMT_CTYPEVALIDATION", "Found incompatible ECG type(s) and/or DT-8 subtype(s):\n{0}\nContinue download?"), Utils.TruncateLines(message, 5)),
                    XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            }
            return proceed;
        }
        public void Commissioning(DeviceConnection connection, IProgressIndicator progressIndicator)
        {
            // Validates types, writes one sync row per device ECG, corrects planned links that
            // disagree with the arrays, then sends PluginSync and waits up to 180 s. Verify runs
            // and CanRestore is set only after a successful answer; a timeout shows a message.
            // IsBusy is cleared in finally whatever its value on entry.
            if (connection == null)
            {
                return;
            }
            IsBusy = true;

            try
            {
                Trace.Enter("Commissioning");
                progressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_VALIDATEDT8", "Validating ECG types..."));
                if (ValidateGroupEcgTypes())
                {
                    progressIndicator.ShowProgress(20, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                    progressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE", "Writing to device..."));
                    // The sync table is built from DevECGs in index order into a buffer sized for
                    // the whole table.
                    byte[] sync = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeComissionSync)];
                    using (MemoryStream theStream = new MemoryStream(sync))
                    {
                        for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                        {
                            byte[] theBytes = Utils.ToByteArray(DevECGs[i].ToSyncProperty());
                            theStream.Write(theBytes, 0, theBytes.Length);
                        }
                    }
                    if (connection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeComissionSync, sync, DevECG.MAX_ECG_COUNT))
                    {
                        foreach (ECG theEcg in mECGItems)
                        {
                            if (theEcg.IsAssigned)
                            {
                                // A planned ECG whose short address differs from its device ECG's
                                // index is repaired. If the short address is a valid slot, the ECG
                                // is relinked to mDevItems[shortAddress] when that slot's Index
                                // equals it, otherwise its short address is rewritten to the
                                // device ECG's index. An invalid short address drops the link and
                                // marks the ECG NotPresent.
                                if (theEcg.ShortAddress != theEcg.DeviceEcg.Index)
                                {
                                    Trace.WriteLine(String.Format(XmlLangDictionary.Get("ERR_WRONG_REF", "Commissioning Error: Wrong ECG mapping, expected {0} found {1}"), theEcg.ShortAddress, theEcg.DeviceEcg.Index));
                                    // The byte cast wraps the value before DevECG.IsValid sees it;
                                    // for example 260 is checked as 4.
                                    if (DevECG.IsValid((byte)theEcg.ShortAddress))
                                    {
                                        if (theEcg.ShortAddress == mDevItems[theEcg.ShortAddress].Index)
                                        {
                                            theEcg.DeviceEcg = mDevItems[theEcg.ShortAddress];
                                        }
                                        else
                                        {
                                            theEcg.ShortAddress = theEcg.DeviceEcg.Index;
                                        }
                                    }
                                    else
                                    {
                                        theEcg.DeviceEcg = null;
                                        theEcg.StateFlag = ECG.CommissioningFlag.NotPresent;
                                        continue;
                                    }
                                }
                                // After any repair, the short address names the device ECG slot to
                                // compare against. A device ECG that does not point back is only
                                // logged, unless it has no address and the ECG is pending
                                // unassignment, in which case the link is dropped.
                                DevECG theDevEcg = mDevItems[theEcg.ShortAddress];
                                if (theDevEcg.ShortAddress != theEcg.Index)
                                {
                                    Trace.WriteLine(String.Format(XmlLangDictionary.Get("ERR_WRONG_ADR", "Commissioning Error: Wrong ECG short address, expected {0} found {1}"), theDevEcg.ShortAddress, theEcg.ShortAddress));
                                    if (theDevEcg.ShortAddress == DevECG.UNASSIGNED_ADDR
                                        && theEcg.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                                    {
                                        theEcg.DeviceEcg = null;
                                        continue;
                                    }
                                }
                                // A group mismatch is only logged; nothing is changed.
                                if (theDevEcg.GroupIndex != theEcg.GroupIndex && Group.IsAssigned(theEcg.GroupIndex))
                                {
                                    Trace.WriteLine(String.Format(XmlLangDictionary.Get("ERR_WRONG_GROUP", "Commissioning Error: Wrong group index, expected {0} found {1}"), theDevEcg.GroupIndex, theEcg.GroupIndex));
                                }
                            }
                            else
                            {
                                theEcg.StateFlag = ECG.CommissioningFlag.NotPresent;
                            }
                        }
                        progressIndicator.ShowProgress(40);
                        Thread.Sleep(500);
                        // The sync table is already written when the command is sent, and the
                        // command follows a 500 ms pause.
                        if (SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.PluginSync, Param1 = 0, Param2 = 0 }, connection))
                        {
                            // The progress message receives byte 1 of each poll in {0}.
                            if (WaitForAnswer(connection, 180, progressIndicator, XmlLangDictionary.Get("PROGRESS_COMMISSIONECG", "Commissioned ECGs...{0}")))
                            {
                                Verify(connection, progressIndicator);
                                CanRestore = true;
                            }
                            else
                            {
                                progressIndicator.ShowMessageBox(
                                        XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."),
                                        XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        progressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_WRITEDEVICE_FIN", "Commission data to device finished."));
                    }
                }
            }
            catch (Exception theException)
            {
                progressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                Trace.Leave("Commissioning");
            }
        }

        public void LoadReportData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Reads the general failure block into a new or refreshed Report, then walks the
            // per-device test results. An entry is added only for device ECGs with a valid short
            // address and an emergency lamp type whose planned ECG at that address links back to
            // them. A size mismatch in either read returns early without a message.
            Trace.Enter("LoadReportData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_RDREPORTDATA", "Read device test results..."));
            byte[] bytesGeneralFailure = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGeneralFailure, 1);
            if (bytesGeneralFailure.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGeneralFailure))
            {
                return;
            }
            UIAction.DoInvoke(new System.Action(() => {
                // The Report is created on the first call and notified once; later calls refresh
                // the same object.
                if (mReport == null)
                {
                    mReport = new Report(bytesGeneralFailure);
                    NotifyPropertyChanged("Report");
                }
                else
                {
                    mReport.Refresh(bytesGeneralFailure);
                }
            }));

            byte[] results = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeTestResult, DevECG.MAX_ECG_COUNT);
            if (results.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeTestResult))
            {
                return;
            }
            Int32 itemSize = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeTestResult);
            int pos = 0;
            // pos advances by one row on every path, so each result slot stays aligned with the
            // device ECG of the same index.
            byte[] itemBytes = new byte[itemSize];
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                DevECG theDevEcg = DevECGs[i];
                if (!DevECG.IsValid((byte)theDevEcg.ShortAddress))
                {
                    pos += itemSize;
                    continue;
                }
                if (theDevEcg.Type != (int)DevECG.LampType.Emergency && theDevEcg.Type != (int)DevECG.LampType.NotSwitchableEmergency)
                {
                    pos += itemSize;
                    continue;
                }
                // ShortAddress has passed the IsValid check, so it serves as the ECG index here.
                ECG theEcg = ECGs[theDevEcg.ShortAddress];
                if (!theEcg.IsAssigned || theEcg.DeviceEcg != theDevEcg)
                {
                    pos += itemSize;
                    continue;
                }
                Array.Copy(results, pos, itemBytes, 0, itemSize);
                UIAction.DoInvoke(new System.Action(() => {
                    Report.addReportItem(i, theEcg.Index, theEcg.DisplayName, ref itemBytes);
                }));

                pos += itemSize;
            }
            itemBytes = null;
            theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_RDREPORTDATA", "Read device test results..."));
            Trace.Leave("LoadReportData");
        }

        public void UpdateStatusData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Reads four tables in turn—device ECG state and level, group state and level,
            // operating time and cycles, and group failure counts—and returns at the first table
            // whose size is wrong. Levels are scaled from 0–255 to 0–100.
            Trace.Enter("UpdateStatusData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_RDDEVSTATUSDATA", "Read device status data..."));
            byte[] ecgStatus = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
            if (ecgStatus.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Status))
            {
                return;
            }
            int index = 0;
            for (int i = 0; (i < ecgStatus.Length) && i < DevECG.MAX_ECG_COUNT; i++)
            {
                DevECG theDevEcg = mDevItems[i];
                DevECG.DeviceStates state;
                // The state byte is parsed from its decimal string, so any number Enum.TryParse
                // accepts is stored, including values with no named member.
                if (DevECG.DeviceStates.TryParse(ecgStatus[index + 1].ToString(), out state))
                {
                    theDevEcg.State = state;
                }
                // Example: raw 128 gives round(100 × 128 / 255) = round(50.2) = 50, and 255 gives
                // 100.
                theDevEcg.Value = (byte)Math.Round((100f * ecgStatus[index + 3]) / 0xFF);
                index += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Status);
            }
            byte[] groupStatus = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Status, Group.MAX_GROUP_COUNT);
            if (groupStatus.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Status))
            {
                return;
            }
            index = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
            {
                Group theGroup = mGroupItems[i];
                // Bit 7 of the first byte flags an exceeded lifetime.
                theGroup.LifeTimeExceeded = ((groupStatus[index + 0] & 0x80) == 0x80);
                theGroup.Value = (byte)Math.Round((100f * groupStatus[index + 3]) / 0xFF);
                index += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Status);
            }
            // One table holds the group rows first and then the device ECG rows, so index keeps
            // running across both loops below.
            byte[] groupDynData = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn, (ushort)(Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT));
            if (groupDynData.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn))
            {
                return;
            }
            index = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
            {
                Group theGroup = mGroupItems[i];
                // Time is a 32-bit little-endian value in bytes 0 to 3, and cycles a 16-bit
                // little-endian value in bytes 4 and 5. Example: bytes 10 27 00 00 give time
                // 0x2710 = 10000.
                UInt32 time = (UInt32)(groupDynData[index + 3] << 24 | groupDynData[index + 2] << 16 | groupDynData[index + 1] << 8 | groupDynData[index + 0]);
                UInt16 cycles = Convert.ToUInt16(groupDynData[index + 5] << 8 | groupDynData[index + 4]);
                theGroup.SetOperationTime(time, cycles);
                index += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn);
            }
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                DevECG theDevEcg = mDevItems[i];
                UInt32 time = (UInt32)(groupDynData[index + 3] << 24 | groupDynData[index + 2] << 16 | groupDynData[index + 1] << 8 | groupDynData[index + 0]);
                UInt16 cycles = Convert.ToUInt16(groupDynData[index + 5] << 8 | groupDynData[index + 4]);
                theDevEcg.SetOperationTime(time, cycles);
                index += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Dyn);
            }
            byte[] groupFailure = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Failure, Group.MAX_GROUP_COUNT);
            if (groupFailure.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Failure))
            {
                return;
            }
            index = 0;
            for (int i = 0; i < Group.MAX_GROUP_COUNT; i++)
            {
                Group theGroup = mGroupItems[i];
                theGroup.EcgCount = groupFailure[index + 0];
                theGroup.ConverterCount = groupFailure[index + 1];
                theGroup.LampFailCount = groupFailure[index + 2];
                theGroup.EcgFailCount = groupFailure[index + 3];
                theGroup.ConverterFailCount = groupFailure[index + 4];
                // FailRate uses the same 0–255 to 0–100 scaling as the levels.
                theGroup.FailRate = (byte)Math.Round((100f * groupFailure[index + 5]) / 0xFF);
                index += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Failure);
            }
            theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_RDDEVSTATUSDATA", "Read device status data..."));
            Trace.Leave("UpdateStatusData");
        }

        private void Verify(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Reads the device's ECG property table and compares each device ECG with what the
            // device reports. For assigned ones, group, short address, type and subtype are
            // checked in that order and only the first mismatch is reported. Answering Yes to any
            // prompt stops further prompts, but checking and state updates go on.
            bool abort = false;
            Trace.Enter("Verify");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_VERIFYDATA", "Verify data"));
            byte[] eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
            if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop))
            {
                return;
            }
            for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
            {
                int pos = DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Prop) * i;
                DevECG theDevEcg = mDevItems[i];
                byte type = eps[pos + 0];
                byte subType = eps[pos + 1];
                // Group.ToIndex converts the raw group byte to the model's index scale before any
                // comparison.
                byte groupIndex = (byte)Group.ToIndex(eps[pos + 2]);
                byte shortAddress = eps[pos + 3];
                if (theDevEcg.IsAssigned)
                {
                    ECG theEcg = mECGItems[theDevEcg.ShortAddress];
                    // A group mismatch is a change between unassigned and assigned, or two
                    // different assigned groups; two different unassigned indexes are not a
                    // mismatch.
                    if ((Group.IsUnassigned(theDevEcg.GroupIndex) && Group.IsAssigned(groupIndex))
                        || (Group.IsAssigned(theDevEcg.GroupIndex) && Group.IsUnassigned(groupIndex))
                        || (Group.IsAssigned(theDevEcg.GroupIndex) && theDevEcg.GroupIndex != groupIndex))
                    {
                        theEcg.StateFlag = (groupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        if (!abort)
                        {
                            if (theProgressIndicator.ShowMessageBox(
                                String.Format(XmlLangDictionary.Get("MSG_VERIFY_GROUP", "Device ECG ({0}): Verification error on group index. Expected {1}, received {2}. Abort?"),
                                    theDevEcg.Index, theDevEcg.GroupIndex, groupIndex), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                abort = true;
                            }
                        }
                    }
                    else if (theDevEcg.IsAssigned && theDevEcg.ShortAddress != shortAddress)
                    {
                        theEcg.StateFlag = ECG.CommissioningFlag.NotAssigned;
                        if (!abort)
                        {
                            if (theProgressIndicator.ShowMessageBox(
                                String.Format(XmlLangDictionary.Get("MSG_VERIFY_ADR", "Device ECG ({0}): Verfification error on short address. Expected {1}, received {2}. Abort?"),
                                    theDevEcg.Index, theDevEcg.ShortAddress, shortAddress),
                                    XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                abort = true;
                            }
                        }
                    }
                    else if (theDevEcg.Type != type)
                    {
                        if (!abort)
                        {
                            if (theProgressIndicator.ShowMessageBox(
                                String.Format(XmlLangDictionary.Get("MSG_VERIFY_TYPE", "Device ECG ({0}): Verification error on type. Expected {1}, received {2}. Abort?"),
                                    theDevEcg.Index, theDevEcg.Type, type),
                                    XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                abort = true;
                            }
                        }
                    }
                    else if (theDevEcg.SubType != subType)
                    {
                        if (!abort)
                        {
                            if (theProgressIndicator.ShowMessageBox(
                                String.Format(XmlLangDictionary.Get("MSG_VERIFY_SDT", "Device ECG ({0}): Verification error on subtype. Expected {1}, received {2}. Abort?"),
                                    theDevEcg.Index, theDevEcg.SubType, subType),
                                    XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"),
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                abort = true;
                            }
                        }
                    }
                    else
                    {
                        // A full match sets Assigned when the reported group is an assigned group
                        // or GROUP_SINGLE, otherwise NotAssigned.
                        theEcg.StateFlag = (Group.IsAssigned(groupIndex) || groupIndex == Group.GROUP_SINGLE) ?
                            ECG.CommissioningFlag.Assigned : ECG.CommissioningFlag.NotAssigned;
                    }
                }
                else if (DevECG.IsValid(shortAddress) && theDevEcg.GroupIndex != groupIndex)
                {
                    mECGItems[shortAddress].StateFlag = (groupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                    if (!abort)
                    {
                        if (theProgressIndicator.ShowMessageBox(
                            String.Format(XmlLangDictionary.Get("MSG_VERIFY_GROUP", "Device ECG ({0}): Verification error on group index. Expected {1}, received {2}. Abort?"),
                                theDevEcg.Index, theDevEcg.GroupIndex, groupIndex), XmlLangDictionary.Get("DIALOG_CAPTION_VERIFY", "Verify"),
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            abort = true;
                        }
                    }
                }
            }
            Trace.Leave("Verify");
        }

        public void ReadEcgNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Reads the name table and cuts one fixed-width name per planned ECG, in array order.
            // A wrongly sized table returns with the names unchanged.
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Int32 progress = 36;
                Trace.Enter("ReadEcgNames");
                theProgressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_RDECGNAMES", "Reading ECG names..."));
                byte[] names = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Name, DevECG.MAX_ECG_COUNT);
                if (names.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Name))
                {
                    return;
                }
                int pos = 0;
                foreach (ECG theEcg in mECGItems)
                {
                    theEcg.Description = Utils.GetItemName(names, pos, DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Name));
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Name);
                    theProgressIndicator.ShowProgress(++progress, XmlLangDictionary.Get("PROGRESS_RDECGNAMES", "Reading ECG names..."));
                }
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
            }
            Trace.Leave("ReadEcgNames");
        }

        public void ReadGroupNames(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Same scheme as ReadEcgNames, applied to group descriptions.
            bool beforeBusy = IsBusy;
            IsBusy = true;
            try
            {
                Int32 progress = 0;
                Trace.Enter("ReadGroupNames");
                theProgressIndicator.ShowProgress(progress, XmlLangDictionary.Get("PROGRESS_RDGROUPNAMES", "Reading Group names..."));
                byte[] names = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeGroup_Name, Group.MAX_GROUP_COUNT);
                if (names.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeGroup_Name))
                {
                    return;
                }
                int pos = 0;
                foreach (Group theGroup in mGroupItems)
                {
                    theGroup.Description = Utils.GetItemName(names, pos, DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Name));
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeGroup_Name);
                    theProgressIndicator.ShowProgress(++progress, XmlLangDictionary.Get("PROGRESS_RDGROUPNAMES", "Reading Group names..."));
                }
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = beforeBusy;
            }
            Trace.Leave("ReadGroupNames");
        }

        public void Synchronize(IProgressIndicator theProgressIndicator)
        {
            // Opens a connection for this device, synchronises through it, and disposes it
            // afterwards.
            using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, true))
            {
                Synchronize(theConnection, theProgressIndicator);
            }
        }

        public void Synchronize(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Reconciles the model with the device's ECG property table without dropping the plan.
            // Each device ECG is sorted by reported group into missing, unassigned or grouped. A
            // grouped one keeps its planned link only while that link still matches; otherwise it
            // goes to the unassigned list. A cleanup pass then clears stale links, and status and
            // static data are read.
            if (theConnection == null)
            {
                return;
            }
            IsBusy = true;
            try
            {
                Trace.Enter("Synchronize");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_READDEVICE", "Reading from device..."));
                byte[] eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
                if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop))
                {
                    return;
                }
                // The unassigned list and the static UNASSIGNED and SINGLES group lists are
                // cleared before being rebuilt.
                UnassignedDeviceECGs.Clear();
                Group.UNASSIGNED.ECGList.Clear();
                Group.SINGLES.ECGList.Clear();
                int pos = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG theDevEcg = mDevItems[i];
                    int type = eps[pos];
                    byte subType = eps[pos + 1];
                    int groupIndex = Group.ToIndex(eps[pos + 2]);
                    int shortAddress = eps[pos + 3];
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Prop);
                    // An invalid group byte means the slot holds no device: it is reset, keeps its
                    // type and subtype, and is marked missing with no short address.
                    if (!Group.IsValid(groupIndex))
                    {
                        theDevEcg.Init();
                        theDevEcg.Type = type;
                        theDevEcg.SubType = subType;
                        theDevEcg.ShortAddress = DevECG.UNASSIGNED_ADDR;
                        theDevEcg.GroupIndex = Group.GROUP_MISSING;
                        continue;
                    }
                    else if (groupIndex == Group.GROUP_UNASSIGNED)
                    {
                        theDevEcg.Type = type;
                        theDevEcg.SubType = subType;
                        theDevEcg.ShortAddress = shortAddress;
                        theDevEcg.GroupIndex = groupIndex;
                        ListDeviceEcg(theDevEcg);
                        continue;
                    }
                    else
                    {
                        ECG theEcg = null;
                        // The lookup uses the device ECG's short address as stored before this
                        // read, not the one just reported.
                        if (theDevEcg.ShortAddress < DevECG.MAX_ECG_COUNT)
                        {
                            theEcg = mECGItems[theDevEcg.ShortAddress];
                            if (theEcg.DeviceEcg == theDevEcg)
                            {
                                if (theEcg.StateFlag == ECG.CommissioningFlag.Assigned || theEcg.StateFlag == ECG.CommissioningFlag.PlanAssign)
                                {
                                    // For an Assigned link whose stored values differ from the
                                    // device's, the user chooses. Cancel marks it PlanAssign and
                                    // ends the scan, Yes adopts the device values and relinks
                                    // through AssignEcg, and No keeps the model values. A matching
                                    // Assigned link and any PlanAssign link are kept as they are.
                                    if (theEcg.StateFlag == ECG.CommissioningFlag.Assigned &&
                                        (theDevEcg.GroupIndex != groupIndex || theDevEcg.ShortAddress != shortAddress || theDevEcg.Type != type || theDevEcg.SubType != subType))
                                    {
                                        string errMessage = String.Format(
                                            XmlLangDictionary.Get("MSGBOX_VALIDATION_ERR", "Validation error on ECG {0}.\nDo you want to overwrite ECG data?"), theEcg.Number);
                                        theProgressIndicator.LogMessage(errMessage);
                                        MessageBoxResult result = theProgressIndicator.ShowMessageBox(
                                                errMessage,
                                                XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                                        if (result == MessageBoxResult.Cancel)
                                        {
                                            theEcg.StateFlag = ECG.CommissioningFlag.PlanAssign;
                                            // break leaves the for loop, so later device ECG rows
                                            // are not processed; the cleanup pass and the status
                                            // reads still run.
                                            break;
                                        }
                                        else if (result == MessageBoxResult.Yes)
                                        {
                                            theDevEcg.Type = type;
                                            theDevEcg.SubType = subType;
                                            theDevEcg.ShortAddress = shortAddress;
                                            theDevEcg.GroupIndex = groupIndex;
                                            AssignEcg(theEcg, theDevEcg);
                                            continue;
                                        }
                                    }
                                    continue;
                                }
                            }
                            else if (!theEcg.IsAssigned && theEcg.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                            {
                                theDevEcg.Type = type;
                                theDevEcg.SubType = subType;
                                theDevEcg.ShortAddress = shortAddress;
                                theDevEcg.GroupIndex = Group.GROUP_UNASSIGNED;
                                ListDeviceEcg(theDevEcg);
                                continue;
                            }
                        }

                        // Fallback for any grouped device ECG not matched above: it is reset and
                        // listed as unassigned with the reported short address.
                        theDevEcg.Init();
                        theDevEcg.Type = type;
                        theDevEcg.SubType = subType;
                        theDevEcg.ShortAddress = shortAddress;
                        theDevEcg.GroupIndex = Group.GROUP_UNASSIGNED;
                        ListDeviceEcg(theDevEcg);
                    }
                }
                // Cleanup pass. An Assigned ECG that lost its device ECG or is no longer pointed
                // back to, a PlanAssign ECG without a link, and a PlanUnassign ECG still linked
                // all become NotPresent (negative type or missing group) or NotAssigned.
                foreach (ECG theEcg in mECGItems)
                {
                    if (theEcg.StateFlag == ECG.CommissioningFlag.Assigned)
                    {
                        if (!theEcg.IsAssigned || theEcg.Index != theEcg.DeviceEcg.ShortAddress)
                        {
                            theEcg.DeviceEcg = null;
                            theEcg.StateFlag = (theEcg.Type < 0 || theEcg.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        }
                    }
                    else if (theEcg.StateFlag == ECG.CommissioningFlag.PlanAssign)
                    {
                        if (!theEcg.IsAssigned)
                        {
                            theEcg.StateFlag = (theEcg.Type < 0 || theEcg.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        }
                    }
                    else if (theEcg.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                    {
                        if (theEcg.IsAssigned)
                        {
                            theEcg.DeviceEcg = null;
                            theEcg.StateFlag = (theEcg.Type < 0 || theEcg.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        }
                    }
                    // Final check on each linked ECG: a device ECG that points elsewhere or has a
                    // group above GROUP_UNASSIGNED breaks the link.
                    if (theEcg.IsAssigned)
                    {
                        if (theEcg.Index != theEcg.DeviceEcg.ShortAddress || theEcg.DeviceEcg.GroupIndex > Group.GROUP_UNASSIGNED)
                        {
                            theEcg.DeviceEcg = null;
                            theEcg.StateFlag = (theEcg.Type < 0 || theEcg.GroupIndex == Group.GROUP_MISSING) ? ECG.CommissioningFlag.NotPresent : ECG.CommissioningFlag.NotAssigned;
                        }
                    }
                }
                eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
                if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Status))
                {
                    return;
                }
                pos = 0;
                for (int i = 0; (i < eps.Length) && i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG theDevEcg = mDevItems[i];
                    DevECG.DeviceStates state;
                    // Same state and level decoding as UpdateStatusData.
                    if (DevECG.DeviceStates.TryParse(eps[pos + 1].ToString(), out state))
                    {
                        theDevEcg.State = state;
                    }
                    theDevEcg.Value = (byte)Math.Round((100f * eps[pos + 3]) / 0xFF);
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Status);
                }
                eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static))
                {
                    return;
                }
                pos = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG theDevEcg = mDevItems[i];
                    // The long address is 24-bit big-endian in bytes 0 to 2, while the colour
                    // temperatures are 16-bit little-endian. Example: bytes 12 34 56 give
                    // 0x123456, and bytes 4 and 5 of B8 0B give MinColorTemp 0x0BB8 = 3000.
                    theDevEcg.LongAddress = eps[pos + 0] << 16 | eps[pos + 1] << 8 | eps[pos + 2];
                    theDevEcg.MinValue = eps[pos + 3];
                    theDevEcg.MinColorTemp = (UInt16)(eps[pos + 5] << 8 | eps[pos + 4]);
                    theDevEcg.MaxColorTemp = (UInt16)(eps[pos + 7] << 8 | eps[pos + 6]);
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Static);
                }
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
            Trace.Leave("Synchronize");
        }

        public void Upload(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Rebuilds the plan from the device instead of reconciling with it. ECG state is
            // cleared, and each device ECG with a valid group is linked to the planned ECG at its
            // short address and marked Assigned. Planned ECGs left without a link are reset, and
            // then status, static data, scenes, effects and templates are read.
            if (theConnection == null)
            {
                return;
            }
            IsBusy = true;
            try
            {
                Trace.Enter("Upload");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                InitEcgs();
                theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_READDEVICE", "Reading from device..."));
                byte[] eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Prop, DevECG.MAX_ECG_COUNT);
                if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Prop)) {
                    return;
                }
                UnassignedDeviceECGs.Clear();
                Group.UNASSIGNED.ECGList.Clear();
                Group.SINGLES.ECGList.Clear();
                int pos = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG theDevEcg = mDevItems[i];
                    int type = eps[pos];
                    byte subType = eps[pos + 1];
                    int groupIndex = Group.ToIndex(eps[pos + 2]);
                    int shortAddress = eps[pos + 3];
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Prop);
                    if (!Group.IsValid(groupIndex))
                    {
                        theDevEcg.Init();
                        theDevEcg.Type = type;
                        theDevEcg.SubType = subType;
                        theDevEcg.ShortAddress = DevECG.UNASSIGNED_ADDR;
                        theDevEcg.GroupIndex = Group.GROUP_MISSING;
                        continue;
                    }
                    else if (Group.IsUnassigned(groupIndex))
                    {
                        theDevEcg.Type = type;
                        theDevEcg.SubType = subType;
                        theDevEcg.ShortAddress = shortAddress;
                        theDevEcg.GroupIndex = groupIndex;
                        if (groupIndex == Group.GROUP_SINGLE && theDevEcg.ShortAddress < DevECG.MAX_ECG_COUNT)
                        {
                            ECG theEcg = mECGItems[theDevEcg.ShortAddress];
                            theEcg.UnlinkGroup();
                            theEcg.DeviceEcg = theDevEcg;
                            theEcg.StateFlag = ECG.CommissioningFlag.Assigned;
                        }
                        else
                        {
                            ListDeviceEcg(theDevEcg);
                        }
                        continue;
                    }
                    else
                    {
                        theDevEcg.Type = type;
                        theDevEcg.SubType = subType;
                        theDevEcg.ShortAddress = shortAddress;
                        theDevEcg.GroupIndex = groupIndex;
                        // A usable short address links the ECG and adds it to the device's
                        // reported group; otherwise the slot is reset and listed as unassigned.
                        if (theDevEcg.ShortAddress < DevECG.MAX_ECG_COUNT)
                        {
                            ECG theEcg = mECGItems[theDevEcg.ShortAddress];
                            // theDevEcg.GroupIndex is used directly as an array index, so this
                            // branch relies on the IsValid and IsUnassigned checks above leaving
                            // only real group indexes.
                            Group theGroup = mGroupItems[theDevEcg.GroupIndex];
                            theEcg.DeviceEcg = theDevEcg;
                            theGroup.AddECG(theEcg);
                            theEcg.StateFlag = ECG.CommissioningFlag.Assigned;
                        }
                        else
                        {
                            theDevEcg.Init();
                            theDevEcg.Type = type;
                            theDevEcg.SubType = subType;
                            theDevEcg.ShortAddress = DevECG.UNASSIGNED_ADDR;
                            theDevEcg.GroupIndex = Group.GROUP_UNASSIGNED;
                            ListDeviceEcg(theDevEcg);
                        }
                    }
                }
                // Planned ECGs without a device ECG are fully reset.
                foreach (ECG theEcg in mECGItems)
                {
                    if (theEcg.DeviceEcg == null)
                    {
                        theEcg.Init();
                    }
                }
                eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Status, DevECG.MAX_ECG_COUNT);
                if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Status))
                {
                    return;
                }
                pos = 0;
                for (int i = 0; (i < eps.Length) && i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG theDevEcg = mDevItems[i];
                    DevECG.DeviceStates state;
                    if (DevECG.DeviceStates.TryParse(eps[pos + 1].ToString(), out state))
                    {
                        theDevEcg.State = state;
                    }
                    theDevEcg.Value = (byte)Math.Round((100f * eps[pos + 3]) / 0xFF);
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Status);
                }
                eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static))
                {
                    return;
                }
                pos = 0;
                for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                {
                    DevECG theDevEcg = mDevItems[i];
                    theDevEcg.LongAddress = eps[pos + 0] << 16 | eps[pos + 1] << 8 | eps[pos + 2];
                    theDevEcg.MinValue = eps[pos + 3];
                    theDevEcg.MinColorTemp = (UInt16)(eps[pos + 5] << 8 | eps[pos + 4]);
                    theDevEcg.MaxColorTemp = (UInt16)(eps[pos + 7] << 8 | eps[pos + 6]);
                    pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Static);
                }
                // The nested reads restore IsBusy to its entry value of true, and the finally
                // below clears it.
                ReadScenes(theConnection, theProgressIndicator);
                ReadEffects(theConnection, theProgressIndicator);
                ReadTemplates(theConnection, theProgressIndicator);
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
            Trace.Leave("Upload");
        }

        public void EasyReplace(IProgressIndicator theProgressIndicator)
        {
            // Sends the EasyReplacement command on a new connection and waits up to 60 s. On
            // success it synchronises. A three-byte failure answer with an error code in the
            // EasyReplaceResponse range shows that code's description; any other code leads to
            // reading the static table. A null result is reported as a timeout.
            IsBusy = true;
            try
            {
                Trace.Enter("EasyReplace");
                theProgressIndicator.ShowProgress(10, XmlLangDictionary.Get("PROGRESS_CONNECTDEVICE", "Connecting to device..."));
                using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, true))
                {
                    theProgressIndicator.LogMessage(XmlLangDictionary.Get("LOG_EXEC_EASYREPLACE", "Executing easy replacement action"));
                    if (SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.EasyReplacement, Param1 = 0, Param2 = 0 }, theConnection))
                    {
                        byte[] result;
                        if (WaitForResult(theConnection, 60, theProgressIndicator, out result))
                        {
                            Synchronize(theConnection, theProgressIndicator);
                        }
                        else
                        {
                            // A non-null result here can only be a 0xFF answer, since a timeout
                            // returns null.
                            if ((result != null) && (result.Length == 3))
                            {
                                byte error = result[1];
                                if (error >= (byte)ETSParameters.EasyReplaceResponse.NoEcgFailure &&
                                    error <= (byte)ETSParameters.EasyReplaceResponse.MultipleNewEcgs)
                                {
                                    // The enum description serves both as the lookup key and as
                                    // the fallback text.
                                    String strResult = Utils.GetEnumDescription((ETSParameters.EasyReplaceResponse)result[1]);

                                    theProgressIndicator.ShowMessageBox(
                                        XmlLangDictionary.Get(strResult, strResult),
                                        XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"),
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                else
                                {
                                    /*
                                     * Synchronize doesn't access the device on the bus. It
                                     * automatically happens on successful easy replacement.
                                     * ReadProperty messages to the device will only see the
                                     * local state.
                                     * If synchronize fails it specifically means that the
                                     * CommissionProperty PropertyEVG_prop cannot be read. On
                                     * successful easy replacement the device has provided
                                     * this property and actual addresses and state is known,
                                     * so we could read the device at least for static datas.
                                     * Then we don't have the group references, but that's
                                     * fair for a successful easy replacement.
                                     */
                                    byte[] eps = theConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, DevECG.MAX_ECG_COUNT);
                                    if (eps.Length != DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static))
                                    {
                                        return;
                                    }
                                    int pos = 0;
                                    for (int i = 0; i < DevECG.MAX_ECG_COUNT; i++)
                                    {
                                        DevECG theDevEcg = mDevItems[i];
                                        theDevEcg.LongAddress = eps[pos + 0] << 16 | eps[pos + 1] << 8 | eps[pos + 2];
                                        theDevEcg.MinValue = eps[pos + 3];
                                        theDevEcg.MinColorTemp = (UInt16)(eps[pos + 5] << 8 | eps[pos + 4]);
                                        theDevEcg.MaxColorTemp = (UInt16)(eps[pos + 7] << 8 | eps[pos + 6]);
                                        pos += DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeEVG_Static);
                                    }
                                }
                            }
                            else
                            {
                                theProgressIndicator.ShowMessageBox(
                                        XmlLangDictionary.Get("PROCESS_TIMEOUT", "The action timed out without response from device. Please check device status."),
                                        XmlLangDictionary.Get("DIALOG_TIMEOUT_TITLE", "Timeout"),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }
            catch (Exception theException)
            {
                theProgressIndicator.ShowMessageBox(theException.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void WriteEcgStaticData(DeviceConnection theConnection, IProgressIndicator theProgressIndicator)
        {
            // Packs each device ECG's static property struct in index order and writes the full
            // table in one call. Exceptions are not caught here and go to the caller.
            Trace.Enter("WriteEcgStaticData");
            theProgressIndicator.ShowProgress(30, XmlLangDictionary.Get("PROGRESS_WRSTATICDATA", "Write ECG static data"));
            byte[] eps = new byte[DeviceConnection.ByteCountTotal(DeviceConnection.PropertyType.PropertyTypeEVG_Static)];
            using (MemoryStream theStream = new MemoryStream(eps))
            {
                foreach (DevECG theEcg in DevECGs)
                {
                    byte[] theBytes = Utils.ToByteArray(theEcg.ToStaticProperty());
                    theStream.Write(theBytes, 0, theBytes.Length);
                }
            }
            theConnection.WriteProperty(DeviceConnection.PropertyType.PropertyTypeEVG_Static, eps, DevECG.MAX_ECG_COUNT);
            Trace.Leave("WriteEcgStaticData");
        }

        public XmlDocument Serialize()
        {
            // Builds the 'device' root with CanRestore, the individual address, project name, a
            // type tag and the assembly version, then adds groups, device ECGs, ECGs, scenes,
            // effects and templates in that order. Reading Scenes, Effects and Templates builds
            // those lists if needed.
            Trace.Enter("Serialize");
            XmlDocument theDocument = new XmlDocument();
            XmlElement theRoot = theDocument.CreateElement(XML_ROOTNAME);
            // bool.ToString writes "True" or "False", which Boolean.TryParse in Initialize reads
            // back.
            theRoot.SetAttribute(XML_ATTR_CANRESTORE, CanRestore.ToString());
            theRoot.SetAttribute("IndividualAddress", mChannelManager.BaseDevice.IndividualAddressString);
            theRoot.SetAttribute("Project", DcaAppMain.Instance.ActiveProject.Name);
            theRoot.SetAttribute("type", "e64");
            theRoot.SetAttribute("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            theDocument.AppendChild(theRoot);
            XmlElement childNode = theDocument.CreateElement(XML_NODE_GROUPS);
            theRoot.AppendChild(childNode);
            foreach (Group theGroup in Groups)
            {
                childNode.AppendChild(theGroup.ToXml(this, theDocument));
            }
            childNode = theDocument.CreateElement(XML_NODE_DEVECGS);
            theRoot.AppendChild(childNode);
            foreach (DevECG theDevEcg in mDevItems)
            {
                childNode.AppendChild(theDevEcg.ToXml(this, theDocument));
            }
            childNode = theDocument.CreateElement(XML_NODE_ECGS);
            theRoot.AppendChild(childNode);
            foreach (ECG theEcg in ECGs)
            {
                childNode.AppendChild(theEcg.ToXml(this, theDocument));
            }
            childNode = theDocument.CreateElement(XML_NODE_SCENES);
            theRoot.AppendChild(childNode);
            foreach (Scene theScene in Scenes)
            {
                childNode.AppendChild(theScene.ToXml(this, theDocument));
            }
            childNode = theDocument.CreateElement(XML_NODE_EFFECTS);
            theRoot.AppendChild(childNode);
            foreach (Effect theEffect in Effects)
            {
                childNode.AppendChild(theEffect.ToXml(this, theDocument));
            }
            if (this.Templates != null && this.Templates.Count > 0)
            {
                childNode = theDocument.CreateElement(XML_NODE_TEMPLATES);
                theRoot.AppendChild(childNode);
                foreach (Tpl theTpl in this.Templates)
                {
                    childNode.AppendChild(theTpl.ToXml(this, theDocument));
                }
            }
            Trace.Leave("Serialize");
            return theDocument;
        }

        public void PersistData()
        {
            // Delegates to the channel manager only while initialised, so a cleared or
            // uninitialised device writes nothing.
            if (IsInitialized)
            {
                mChannelManager.PersistData(ObjIndex, false);
            }
        }

        public void Restore(IProgressIndicator theProgressIndicator)
        {
            // Runs only while CanRestore is set, and refuses if a linked ECG still has a pending
            // PlanAssign or PlanUnassign. It writes static data and the property table,
            // commissions, writes scenes, effects and templates, then sends ResetDevice. Each
            // stage gets its own connection with pauses between them, and the later stages catch
            // and report their own errors, so the sequence continues past them.
            if (CanRestore)
            {
                IsBusy = true;
                try
                {
                    foreach (ECG theEcg in mECGItems)
                    {
                        if (theEcg.IsAssigned)
                        {
                            if (theEcg.StateFlag == ECG.CommissioningFlag.PlanAssign || theEcg.StateFlag == ECG.CommissioningFlag.PlanUnassign)
                            {
                                theProgressIndicator.ShowMessageBox(
                                    XmlLangDictionary.Get("MSGBOX_RESTORE_ABORT", "The configuration contains assignments that have not yet been programmed. Aborting restore..."),
                                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }
                    }
                    using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        WriteEcgStaticData(theConnection, theProgressIndicator);
                        WriteEcgPropTable(theConnection, theProgressIndicator);
                    }
                    Thread.Sleep(1000);
                    using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        Commissioning(theConnection, theProgressIndicator);
                    }
                    Thread.Sleep(1000);
                    using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        WriteScenes(theConnection, theProgressIndicator, false);
                        // Dirty flags are cleared whatever the write returned.
                        HasDirtyScene = false;
                    }
                    Thread.Sleep(1000);
                    using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        WriteEffects(theConnection, theProgressIndicator, false);
                        HasDirtyEffect = false;
                    }
                    Thread.Sleep(1000);
                    using (DeviceConnection theConnection = mChannelManager.GetConnection(ObjIndex, false))
                    {
                        // Passing waitOnConfirmation false makes each write leave IsBusy false on
                        // exit; the finally below clears it again at the end.
                        WriteTemplates(theConnection, theProgressIndicator, false, false);
                        HasDirtyTemplate = false;
                    }
                    Thread.Sleep(2000);
                    theProgressIndicator.ShowProgress(100, XmlLangDictionary.Get("PROGRESS_DEVRESET", "Reset device..."));
                    // A null connection makes SendCommand open and dispose its own.
                    SendCommand(new ETSParameters.CommandProp() { Cmd = ETSParameters.DeviceCommand.ResetDevice, Param1 = 0, Param2 = 0 }, null);
                    Thread.Sleep(3000);
                }
                catch (Exception theException)
                {
                    theProgressIndicator.ShowMessageBox(theException.Message,
                        XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsBusy = false;
                    Trace.Leave("Commissioning");
                }
            }
        }

        private void Scene_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only an item becoming dirty sets the aggregate flag. An item turning clean never
            // clears it; only HasDirtyScene = false does that.
            if (sender is Scene && e.PropertyName == "IsDirty" && (sender as Scene).IsDirty == true)
            {
                if (!mHasDirtyScene)
                {
                    HasDirtyScene = true;
                }
            }
        }
        private void Effect_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Same rule for effects: only a transition to dirty sets HasDirtyEffect.
            if (sender is Effect && e.PropertyName == "IsDirty" && (sender as Effect).IsDirty == true)
            {
                if (!mHasDirtyEffect)
                {
                    HasDirtyEffect = true;
                }
            }
        }
        private void Tpl_PropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Same rule for templates: only a transition to dirty sets HasDirtyTemplate.
            if (sender is Tpl && e.PropertyName == "IsDirty" && (sender as Tpl).IsDirty == true)
            {
                if (!mHasDirtyTemplate)
                {
                    HasDirtyTemplate = true;
                }
            }
        }

        #endregion
    }
}
