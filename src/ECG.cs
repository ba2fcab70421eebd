using ColorPicker.Base;
using static ColorPicker.Base.ColorSpaces;
using Dalie64.Diagnostics;
using Dalie64.Localization;
using Knx.Ets.Sdk.Project;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Markup;
using System.Xml;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Represents a DALI ECG (Electronic Control Gear) or lighting fixture.
    /// </summary>
    public class ECG : ControllerItem, IColorItem
    {
        /// <summary>
        /// Event handler for property changes.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event arguments.</param>
        public delegate void PropertyChangedEventHandler(Object sender, EventArgs e);
        
        /// <summary>
        /// Validation result flags for checking ECG consistency.
        /// </summary>
        [Flags]
        public enum ValidationResult
        {
            /// <summary>
            /// No validation errors.
            /// </summary>
            NoError = 0,
            /// <summary>
            /// Group assignment has changed.
            /// </summary>
            GroupChanged = 1, 
            /// <summary>
            /// Device reference has changed.
            /// </summary>
            RefChanged = 2, 
            /// <summary>
            /// Device type has changed.
            /// </summary>
            TypeChanged = 4, 
            /// <summary>
            /// Sub device type (SDT) has changed.
            /// </summary>
            SDTChanged = 8
        }

        /// <summary>
        /// Specifies the commissioning state of the ECG.
        /// </summary>
        public enum CommissioningFlag
        {
            /// <summary>
            /// ECG is not present or not detected.
            /// </summary>
            [Description("-")]
            NotPresent = 0,
            
            /// <summary>
            /// ECG is not assigned to a device.
            /// </summary>
            [Description("-")]
            NotAssigned,
            
            /// <summary>
            /// ECG is planned for unassignment.
            /// </summary>
            [Description("Plan(E)")]
            PlanUnassign,
            
            /// <summary>
            /// ECG is planned for assignment.
            /// </summary>
            [Description("Plan")]
            PlanAssign,
            
            /// <summary>
            /// ECG is correctly assigned and operational.
            /// </summary>
            [Description("OK")]
            Assigned,
            
            /// <summary>
            /// ECG is from a backup configuration.
            /// </summary>
            [Description("Backup")]
            Backup
        }

        /// <summary>
        /// Occurs when the group assignment changes.
        /// </summary>
        public event PropertyChangedEventHandler OnGroupChanged;
        
        /// <summary>
        /// Occurs when the mapping to a physical device changes.
        /// </summary>
        public event PropertyChangedEventHandler OnMappingChanged;

        private DevECG          mDeviceEcg     = null; // Link to an established ECG-Device
        private Group           mGroup         = null; // Link to an assigned group
        private int             mGroupIndex    = 0;    // Default Group
        private int             mShortAddress  = DevECG.UNASSIGNED_ADDR;// DALI Short address
        private CommissioningFlag mFlags       = CommissioningFlag.NotPresent; // Commissioning state
        private Trace           mTrace         = null;

        /// <summary>
        /// Gets the device response ID for commissioning.
        /// </summary>
        /// <value>The device ECG index, or empty string if not assigned.</value>
        public virtual string Commissioning 
        { 
            // Shows the linked device's index; empty while unlinked.
            get => DeviceEcg == null ? String.Empty : DeviceEcg.Index.ToString(); 
        }

        /// <summary>
        /// Gets the default color type based on ETS parameter settings.
        /// </summary>
        public ColorValueType DefaultColorType 
        { 
            get
            {
                // None means the fixture is not coloured or has no colour-type parameter. NoColor
                // means it is coloured but the parameter value is unrecognised.
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_CCT];
               
                if (param != null && Type == (int)DevECG.LampType.Coloured) {
                    switch (Convert.ToUInt32(param.Value)) {
                        case (uint)ColorPickers.CCT.TW5CCT: return ColorValueType.ColorTemperature;
                        case (uint)ColorPickers.CCT.RGB16CCT: return ColorValueType.ColorXY;
                        case (uint)ColorPickers.CCT.RGBW8CCT: return ColorValueType.ColorRGBW;
                        case (uint)ColorPickers.CCT.RGB8CCT: return ColorValueType.ColorRGB;
                        case 8: return ColorValueType.ColorHSV;
                        case 9: return ColorValueType.ColorHSVW;
                        default: return ColorValueType.NoColor;
                    }
                }
                return ColorValueType.None;
            }
            
        }
        
        
        public ColorValue InitColor 
        {
            get { 
                // Both the default and current type come from the ETS colour-type setting.
                ColorValue colorValue = new ColorValue(DefaultColorType, DefaultColorType);

                // A missing parameter or failed conversion is swallowed, leaving the value with
                // defaults or partly filled.
                try {
                    switch (colorValue.CurrentType) {
                        case ColorValueType.ColorXY: {
                            float X = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORX].Value);
                            float Y = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORY].Value);
                            // Y1 is fixed at 1.0; only X and Y2 come from parameters.
                            colorValue.XY = new YXY { X = X, Y2 = Y, Y1 = 1.0f };
                            break;
                        }
                        case ColorValueType.ColorTemperature: 
                            colorValue.Temperature = Convert.ToUInt16(ETSParameter[ETSParameters.NORM_PARAM_COLORT].Value);
                            break;
                        case ColorValueType.ColorRGB:
                            colorValue.Color = (Color)ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value;
                            break;
                        case ColorValueType.ColorRGBW: {
                            Color RGB = (Color)ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value;
                            colorValue.RGBW = new RGBW { R = RGB.R, G = RGB.G, B = RGB.B, W = Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value) };
                            break;
                        }
                        case ColorValueType.ColorHSV: {
                            Color RGB = (Color)ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value;
                            // The hue parameter holds an RGB colour, which is converted to HSB
                            // here.
                            colorValue.HSV = ColorSpaces.ColorToHSB(RGB);
                            break;
                        }
                        case ColorValueType.ColorHSVW: {
                            Color RGB = (Color)ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value;
                            colorValue.HSV = ColorSpaces.ColorToHSB(RGB, Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value));
                            break;
                        }
                    }
                }
                catch { }

                return colorValue;
            }
        }


        /// <summary>
        /// Gets or sets the device ECG to which this lighting fixture is paired.
        /// </summary>
        public DevECG DeviceEcg
        {
            get { return mDeviceEcg; }
            set
            {
                // Changes are ignored while disposing or when the same device is set again, so
                // IsAssigned is only cleared on a real replacement.
                if (!Disposing && (value != mDeviceEcg))
                {
                    if (mDeviceEcg != null)
                    {
                        mDeviceEcg.IsAssigned = false;
                    }

                    mDeviceEcg = value;
                    
                    // With no group, the stored index follows the device link: GROUP_SINGLE when
                    // linked, GROUP_UNASSIGNED when not. It is mirrored into the ETS group
                    // parameter.
                    if (Group == null) {
                        mGroupIndex = (DeviceEcg == null) ? Group.GROUP_UNASSIGNED : Group.GROUP_SINGLE;
                    
                        ParameterInstanceRef param = (ETSParameter[ETSParameters.NORM_PARAM_GROUPASSIGN]);
                        
                        if (param != null)
                        {
                            param.Value = mGroupIndex;
                        }
                        NotifyPropertyChanged("GroupNumberText");
                    }

                    // Dropping the device also drops the short address and leaves the SINGLES
                    // group, because single membership depends on a linked device.
                    if (mDeviceEcg == null)
                    {
                        ShortAddress = DevECG.UNASSIGNED_ADDR;

                        if (Group == Group.SINGLES)
                        {
                            UnlinkGroup();
                        }
                    }
                    else
                    {
                        // establish mapping: fixture -> controller
                        ShortAddress = mDeviceEcg.Index;

                        // establish mapping: device -> fixture
                        mDeviceEcg.ShortAddress = Index;
                        // The device records the fixture's group, or GROUP_SINGLE when there is
                        // none, which keeps both sides of the mapping consistent.
                        mDeviceEcg.GroupIndex = Group != null ? Group.Index : Group.GROUP_SINGLE;
                    }
                    NotifyPropertyChanged("DeviceEcg");
                    NotifyPropertyChanged("Commissioning");
                    NotifyPropertyChanged("ImagePath");
                    NotifyPropertyChanged("OperationHours");
                    NotifyPropertyChanged("LifeTimeExceeded");

                    // Raised only after all property notifications, so handlers see the finished
                    // mapping.
                    OnMappingChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Gets or sets the group to which this lighting fixture is assigned.
        /// </summary>
        public Group Group
        {
            get { return mGroup; }
            set
            {
                if (!Disposing && (mGroup != value))
                {
                    ParameterInstanceRef param = (ETSParameter[ETSParameters.NORM_PARAM_GROUPASSIGN]);
                    mGroup = value;

                    if (DeviceEcg != null)
                    {
                        // The device side always gets a group index; a null group maps to
                        // GROUP_SINGLE.
                        DeviceEcg.GroupIndex = (mGroup == null) ? Group.GROUP_SINGLE : mGroup.Index;
                    }

                    if (mGroup == null)
                    {
                        if (param != null)
                        {
                            param.Value = (DeviceEcg == null) ? Group.GROUP_UNASSIGNED : Group.GROUP_SINGLE;
                        }
                        
                        // Clearing the group gives NotPresent only without a device, so the
                        // StateFlag setter never clears the device from here.
                        StateFlag = (DeviceEcg == null) ? CommissioningFlag.NotPresent : CommissioningFlag.PlanUnassign;
                    }
                    else
                    {
                        if (param != null)
                        {
                            param.Value = mGroup.Index;
                        }
                        StateFlag = CommissioningFlag.PlanAssign;
                    }
                    NotifyPropertyChanged("Group");
                    NotifyPropertyChanged("GroupIndex");
                    NotifyPropertyChanged("GroupNumberText");
                    NotifyPropertyChanged("GroupDescription");
                    NotifyPropertyChanged("HasGroup");

                    OnGroupChanged?.Invoke(this, new EventArgs());
                }
            }
        }
        
        /// <summary>
        /// Gets the group number as a display string.
        /// </summary>
        public string GroupNumberText
        {
            get {
                
                if (mGroup == null)
                {
                    // Without a group, "S" marks a fixture linked as a single device.
                    return mDeviceEcg == null ? String.Empty : "S";
                }
                else
                {
                    // GROUP_SINGLE shows "S", lower indices show the group number, and indices
                    // above GROUP_SINGLE show nothing.
                    return (mGroup.Index <= Group.GROUP_SINGLE) ? ((mGroup.Index == Group.GROUP_SINGLE) ? "S" : mGroup.Number.ToString()) : string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the group index for this fixture.
        /// </summary>
        public virtual int GroupIndex
        {
            // Priority order: assigned group, then the linked device's group index, then the
            // stored index.
            get { return (Group != null) ? Group.Index : (mDeviceEcg != null) ? mDeviceEcg.GroupIndex : mGroupIndex;  }
        }

        /// <summary>
        /// Gets the group description for this fixture.
        /// </summary>
        public virtual string GroupDescription
        {
            get { return HasGroup ?  Group.Description : String.Empty; }
        }

        /// <summary>
        /// Checks if this fixture is configured to use a central battery (ETS parameter definition).
        /// </summary>
        public bool HasCentralBattery
        {
            get {
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_EMCBAT];
                // The parameter must be both active and non-zero.
                return param == null ? false : param.IsActive && (Convert.ToByte(param.Value) != 0);
            }
        }
        
        /// <summary>
        /// Checks if this fixture is assigned to a valid group.
        /// </summary>
        public bool HasGroup
        {
            // Groups with an index at or above MAX_GROUP_COUNT do not count as a valid group.
            get { return mGroup != null && mGroup.Index < Group.MAX_GROUP_COUNT; }
        }
        
        /// <summary>
        /// Checks if this is an emergency lighting fixture.
        /// </summary>
        public bool IsEmergencyLamp
        {
          // Only the low four bits decide the emergency class, so types differing above bit 3
          // still count as emergency.
          get { return ((Type & 0xF) == (int)DevECG.LampType.Emergency); }
        }

        /// <summary>
        /// Checks if this fixture is assigned to a physical DALI device.
        /// </summary>
        public bool IsAssigned
        {
            get { return DeviceEcg != null; }
        }
        
        /// <summary>
        /// Checks if this is a color-capable LED fixture (based on ETS parameter definition).
        /// </summary>
        public bool IsColorLed
        {
            // Unlike IsEmergencyLamp, the full Type value is compared here, not the low four bits.
            get { return Type == (int)DevECG.LampType.Coloured; }
        }
        
        /// <summary>
        /// Gets the path to the fixture type icon image.
        /// </summary>
        public string ImagePath
        {
            get {
                   
                 Int32 imageNumber = Type;

                 // A negative Type (unknown) uses the generic icon. Otherwise the low four bits
                 // pick the icon, e.g. Type 0x12 gives "ltyp-2.png".
                 if (imageNumber >= 0) 
                 {
                    imageNumber &= 0xF;
                    if (IsEmergencyLamp)
                    {
                        // Non-switchable emergency fixtures and tunable-white colour fixtures
                        // replace the masked number with a fixed icon number.
                        if (Type == (int)DevECG.LampType.NotSwitchableEmergency)
                        {
                            imageNumber = 81;
                        }
                    }
                    else if (IsColorLed)
                    {
                        switch (DefaultColorType)
                        {
                            case ColorValueType.ColorTemperature:
                                imageNumber = 28;
                                break;
                        }
                
                    }
                     return String.Format(IMAGE_RESOURCE_PATH + "/png/ltyp-{0}.png", imageNumber);
                 }
                 else 
                 {
                
                    return (IMAGE_RESOURCE_PATH + "/evg.png");
                 }
            }
        }

        /// <summary>
        /// Checks if the fixture's lamp lifetime has been exceeded.
        /// </summary>
        public bool LifeTimeExceeded
        {
            // Taken from the linked device first, then from the group, else false.
            get { return IsAssigned ? mDeviceEcg.LifeTimeExceeded : mGroup == null ? false : mGroup.LifeTimeExceeded; }
        }
        
        /// <summary>
        /// Gets the formatted operation hours string.
        /// </summary>
        public string OperationHours
        {
            get {
                // RunHours equal to UInt32.MaxValue counts as unknown and falls back to the
                // group's hours, then to the localized "N/A".
                return (IsAssigned && mDeviceEcg.RunHours != UInt32.MaxValue) ?
                        string.Format("{0:d}", mDeviceEcg.RunHours) :
                        (mGroup != null ) ? mGroup.OperationHours : XmlLangDictionary.Get( "TEXT_NA", "N/A");  }
        }
        
        /// <summary>
        /// Gets or sets the current commissioning state of this ECG.
        /// </summary>
        public CommissioningFlag StateFlag
        {
            get => mFlags;
            set {
                
                if (mFlags != value)
                {
                    mFlags = value;

                    // Marking the fixture NotPresent while a device is linked unlinks it through
                    // the DeviceEcg setter. That setter also resets the address and may leave
                    // SINGLES.
                    if ((mFlags == CommissioningFlag.NotPresent) && (DeviceEcg != null))
                    {
                        DeviceEcg = null;
                        NotifyPropertyChanged("DeviceEcg");
                    }
                    NotifyPropertyChanged("StateFlag");
                }
            }
        }

        /// <summary>
        /// Gets or sets the DALI short address of this ECG.
        /// </summary>
        public int ShortAddress
        {
            get { return mShortAddress; }
            set
            {
                if (value != mShortAddress)
                {
                    // Out-of-range values are not rejected; they become UNASSIGNED_ADDR. The
                    // accepted range is 0 to MAX_ECG_COUNT - 1.
                    if (value >= 0 && value < DevECG.MAX_ECG_COUNT)
                    {
                        mShortAddress = value;
                    }
                    else mShortAddress = DevECG.UNASSIGNED_ADDR;
                
                    NotifyPropertyChanged("ShortAddress");
                    NotifyPropertyChanged("Commissioning");
                }
            }
        }

        /// <summary>
        /// Parameter: Gets or sets the device type (e.g., standard lamp, emergency, color LED).
        /// </summary>
        public int Type
        {
            get
            {
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_ECGTYPE];
                // Priority order: the ETS parameter, then the linked device's type, then -1 when
                // neither exists. Several members treat -1 as "type unknown".
                return param != null ? Convert.ToInt32(param.Value) : DeviceEcg == null ? -1 : DeviceEcg.Type;
            }
            set
            {
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_ECGTYPE];
                // Without the ETS type parameter the assignment is silently ignored.
                if (param != null && Convert.ToInt32(param.Value) != value)
                {
                    param.Value = value;
                    NotifyPropertyChanged("Type");
                    NotifyPropertyChanged("ImagePath");
                }
            }
        }

        /// <summary>
        /// Gets the trace/debug logger for this ECG.
        /// </summary>
        public Trace Trace
        {
            // Created lazily on first access and reused afterwards.
            get { return (mTrace == null) ? mTrace = new Trace("DALI", GetType().Name, true) : mTrace; }
        }

        /// <summary>
        /// Initializes a new ECG with the specified index.
        /// </summary>
        /// <param name="index">Zero-based index of the ECG.</param>
        public ECG(Int32 index) : base(index)
        {
            Init();
        }

        /// <summary>
        /// Initializes this ECG to its default state, unlinking from group and device.
        /// </summary>
        /// <returns>This ECG instance for method chaining.</returns>
        public ECG Init()
        {
            // Fields are cleared directly, bypassing the setters, so a previously linked device
            // keeps its IsAssigned state and OnMappingChanged does not fire.
            mDeviceEcg = null;
            mShortAddress = DevECG.UNASSIGNED_ADDR;
            mFlags = CommissioningFlag.NotPresent;

            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("ImagePath");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("OperationHours");
            // UnlinkGroup runs after mDeviceEcg is cleared, so the group index ends as
            // GROUP_MISSING, not GROUP_SINGLE.
            UnlinkGroup();
            return this;
        }

        /// <summary>
        /// Resets the device link and address in preparation for synchronization.
        /// </summary>
        /// <returns>This ECG instance for method chaining.</returns>
        public ECG InitSync()
        {
            mShortAddress = DevECG.UNASSIGNED_ADDR;
            // The flag is derived from the device link before that link is cleared on the next
            // line; swapping the two lines would always give NotPresent.
            mFlags = mDeviceEcg == null ? CommissioningFlag.NotPresent : CommissioningFlag.NotAssigned;
            mDeviceEcg = null;
            NotifyPropertyChanged("DeviceEcg");
            NotifyPropertyChanged("Commissioning");
            NotifyPropertyChanged("StateFlag");
            NotifyPropertyChanged("Value");
            NotifyPropertyChanged("OperationHours");
            return this;
        }

        /// <summary>
        /// Adds an ETS parameter to this ECG.
        /// </summary>
        /// <param name="theName">Parameter name.</param>
        /// <param name="theParameter">Parameter instance reference.</param>
        /// <returns>Always returns null.</returns>
        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter)
        {
            if (theParameter != null)
            {
                ETSParameter.Add(theName, theParameter);

                if (theParameter.IsActive)
                {
                    // Only an active, non-null description parameter updates Description.
                    if (!String.IsNullOrEmpty(theName) && theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION) && (theParameter.Value != null))
                    {
                        Description = theParameter.Value as String;
                    }
                }
            }
            // Always null, whatever the input.
            return null;
        }

        /// <summary>
        /// Checks if this ECG's type matches the specified device's type.
        /// </summary>
        /// <param name="theDeviceEcg">Device ECG to compare against.</param>
        /// <returns>True if types match; false otherwise.</returns>
        public bool MatchType(DevECG theDeviceEcg)
        {
            // An unknown type (-1) matches any device. Otherwise both must be emergency or both
            // non-emergency. The device side compares its full Type and the fixture side its low
            // four bits.
            return (Type != -1) ? 
                    (theDeviceEcg.Type == (int)DevECG.LampType.Emergency && IsEmergencyLamp) || (theDeviceEcg.Type != (int)DevECG.LampType.Emergency && !IsEmergencyLamp) : true;
        }

        /// <summary>
        /// Removes this ECG from its assigned group.
        /// </summary>
        public void UnlinkGroup()
        {
            if (mGroup != null)
            {
                // Leaving a real group sets GROUP_MISSING. A linked device then overrides that
                // with GROUP_SINGLE on both sides.
                mGroup.RemoveECG(this);
                mGroupIndex = Group.GROUP_MISSING;
                mGroup = null;
                NotifyPropertyChanged("Group");
                NotifyPropertyChanged("GroupIndex");
                NotifyPropertyChanged("HasGroup");
                OnGroupChanged?.Invoke(this, new EventArgs());
            }
            else if (mGroupIndex != Group.GROUP_MISSING)
            {
                mGroupIndex = Group.GROUP_MISSING;
                NotifyPropertyChanged("GroupIndex");
            }
            if (mDeviceEcg != null)
            {
                mDeviceEcg.GroupIndex = Group.GROUP_SINGLE;
                mGroupIndex = Group.GROUP_SINGLE;
            }
            NotifyPropertyChanged("GroupNumberText");
        }

        /// <summary>
        /// Converts this ECG configuration to ETS synchronization properties.
        /// </summary>
        /// <returns>CommissionSync object containing DALI addressing information.</returns>
        public ETSParameters.CommissionSync ToSyncProperty()
        {
            // Both values are cast to byte, so only their low eight bits are sent. A missing group
            // index becomes GROUP_SINGLE when a device is linked.
            return new ETSParameters.CommissionSync
            {
                ShortAdr = (Byte)ShortAddress,
                GroupIdx = (Byte)((GroupIndex == Group.GROUP_MISSING) ? 
                            IsAssigned ? Group.GROUP_SINGLE : Group.GROUP_MISSING :
                            GroupIndex)
            };
        }
        
        /// <summary>
        /// Serializes this ECG configuration to XML.
        /// </summary>
        /// <param name="theDevice">Device context.</param>
        /// <param name="doc">XML document to create the element in.</param>
        /// <returns>XML element representing this ECG.</returns>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement element = base.ToXml(theDevice, doc);

            XmlAttribute attr = doc.CreateAttribute("groupindex");
            // Uses the GroupIndex getter, so a linked group or device overrides the stored index.
            attr.Value = GroupIndex.ToString();
            element.Attributes.Append(attr);

            attr = doc.CreateAttribute("short-address");
            attr.Value = ShortAddress.ToString();
            element.Attributes.Append(attr);

            attr = doc.CreateAttribute("flags");
            attr.Value = ((int)StateFlag).ToString();
            element.Attributes.Append(attr);

            attr = doc.CreateAttribute("type");
            attr.Value = Type.ToString();
            element.Attributes.Append(attr);

            attr = doc.CreateAttribute("description");
            attr.Value = Description;
            element.Attributes.Append(attr);

            return element;
        }

        /// <summary>
        /// Initializes this ECG from XML element.
        /// </summary>
        /// <param name="theDevice">Device context.</param>
        /// <param name="element">XML element containing ECG data.</param>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Init runs first so no group, device or flag from a previous load survives.
            Init();

            base.InitWithXml(theDevice, element);

            XmlAttribute attr = element.Attributes["groupindex"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
            {
                // TryParse writes the field directly. Real groups and the singles group take the
                // fixture in, and any other index only unlinks a current group.
                if (Int32.TryParse(attr.Value, out mGroupIndex))
                {
                    if (Group.IsAssigned(mGroupIndex))
                    {
                        theDevice.Groups[mGroupIndex].AddECG(this);
                    }
                    else if (mGroupIndex == Group.GROUP_SINGLE)
                    {
                        Group.SINGLES.AddECG(this);
                    }
                    else
                    {
                        if (Group != null)
                        {
                            UnlinkGroup();
                        }
                    }
                }
                else mGroupIndex = Group.GROUP_UNASSIGNED;
            }

            attr = element.Attributes["short-address"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
            {
                // The field is written without the setter's range check; DevECG.IsValid below
                // guards the array access.
                Int32.TryParse(attr.Value, out mShortAddress);

                if (DevECG.IsValid(mShortAddress))
                {
                    DevECG devECG = theDevice.DevECGs[mShortAddress];

                    // Assert that the mapping "lamp-to-address" is still symmetric
                    if (devECG.ShortAddress == Index)
                    {
                        // The DeviceEcg setter below overwrites devECG.GroupIndex with this
                        // fixture's group, so the device's stored group must be captured first or
                        // the comparison below always matches.
                        int devGroupIndex = devECG.GroupIndex; // the setter below overwrites it
                        DeviceEcg = devECG;

                        // After linking, the fixture's group (from "groupindex") and the device's
                        // saved group can disagree. GROUP_MISSING drops the link on both sides,
                        // GROUP_UNASSIGNED drops only this fixture's address, and two different
                        // real groups drop the fixture's group.
                        if (GroupIndex != devGroupIndex)
                        {
                            if (devGroupIndex == Group.GROUP_MISSING)
                            {
                                ShortAddress = DevECG.UNASSIGNED_ADDR;
                                devECG.ShortAddress = DevECG.UNASSIGNED_ADDR; // is a symmetric mapping
                            }
                            else if (devGroupIndex == Group.GROUP_UNASSIGNED)
                            {
                                ShortAddress = DevECG.UNASSIGNED_ADDR;
                            }
                            else if (Group.IsAssigned(GroupIndex) && Group.IsAssigned(devGroupIndex))
                            {
                                // unlink conflicting group-mapping
                                UnlinkGroup();
                            }
                        }
                    }
                    else
                    {
                        // break the links to the unknown DevECG instance
                        ShortAddress = DevECG.UNASSIGNED_ADDR;
                    }
                }
            }

            attr = element.Attributes["flags"];
            // Enum.TryParse accepts the numeric form written by ToXml. Writing the field directly
            // skips the setter, so a stored NotPresent does not unlink the device restored above.
            if (attr != null && !String.IsNullOrEmpty(attr.Value) && Enum.TryParse(attr.Value, out mFlags))
            {
                NotifyPropertyChanged("StateFlag");
            }
            attr = element.Attributes["type"];
            // Type is read as a byte, so a saved -1 fails to parse and leaves Type unchanged.
            if (attr != null && !String.IsNullOrEmpty(attr.Value) && Byte.TryParse(attr.Value, out byte value))
            {
                Type = value;
            }
        }
        
        /// <summary>
        /// Initializes this ECG from legacy XML format (for backwards compatibility).
        /// </summary>
        /// <param name="theDevice">Device context.</param>
        /// <param name="theElement">XML element containing ECG data in old format.</param>
        public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            Init();

            ReadXmlAttributes(theDevice, theElement);

            // assert group index is set correctly
            XmlAttribute attr = theElement.Attributes["groupindex"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
            {
                if (Int32.TryParse(attr.Value, out mGroupIndex))
                {
                    if (Group.IsAssigned(mGroupIndex))
                    {
                        theDevice.Groups[mGroupIndex].AddECG(this);
                    }
                    else if (mGroupIndex == Group.GROUP_SINGLE)
                    {
                        Group.SINGLES.AddECG(this);
                    }
                    else
                    {
                        if (Group != null)
                        {
                            UnlinkGroup();
                        }
                    }
                }
                else mGroupIndex = Group.GROUP_UNASSIGNED;
            }

            attr = theElement.Attributes["deviceecgindex"];

            // If a device has been assigned to this group, restore it
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
            {
                if (int.TryParse(attr.Value, out Int32 devEcgIndex) && DevECG.IsValid(devEcgIndex))
                {
                    DevECG devECG = theDevice.DevECGs[devEcgIndex];
                    // The device restores its own state from the same legacy element before it is
                    // checked.
                    devECG.InitWithOldXml(theDevice, theElement);

                    // Only a device whose LongAddress differs from 0xFFFFFF is linked. Otherwise
                    // the fixture stays unlinked although the device was reinitialised.
                    if (devECG.LongAddress != 0xFFFFFF) 
                    {
                        ShortAddress = devEcgIndex;
                        DeviceEcg = devECG;
                        StateFlag = CommissioningFlag.Assigned;
                    }
                }
                else
                {
                    // An unparsable or invalid device index leaves the fixture unlinked and marked
                    // NotAssigned.
                    ShortAddress = DevECG.UNASSIGNED_ADDR;
                    DeviceEcg = null;
                    StateFlag = CommissioningFlag.NotAssigned;
                }
            }
            else if (mDeviceEcg != null)
            {
                DeviceEcg = null;
            }

            if (mDeviceEcg != null) {
                // The device's type only persists if the ETS type parameter exists, because the
                // Type setter ignores it otherwise.
                Type = mDeviceEcg.Type;
            }

            attr = theElement.Attributes["description"];
            if (attr != null && !String.IsNullOrEmpty(attr.Value))
            {
                Description = attr.Value;
            }
            else
            {
                // A missing description clears any value set by ReadXmlAttributes.
                Description = String.Empty;
            }
        }
        
        /// <summary>
        /// Disposes this ECG and releases references.
        /// </summary>
        public override void Dispose()
        {
            // Disposing is set first so the DeviceEcg and Group setters become no-ops. The fields
            // are then cleared without notifying the group or device.
            Disposing = true;
            mGroup = null;
            mDeviceEcg = null;
            base.Dispose();
        }

        /// <summary>
        /// Returns a string representation of this ECG.
        /// </summary>
        /// <returns>String containing the ECG type, index, and assigned group.</returns>
        public override string ToString()
        {
            // For example, "Dalie64.DcaApp.ECG [3 / 5]" for index 3 in group index 5.
            return GetType().ToString() + " [" + Index + " / " + GroupIndex + "]";
        }
    }
}
