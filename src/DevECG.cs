/*
 * Models one lighting control gear unit on a DALI line: its addresses, group, lamp type and colour
 * sub-type, error state and operating time, with WPF-facing text, image and visibility properties.
 * Setters raise change notifications for their own name and for any derived display properties
 * that depend on them. Init puts every field back to a "not yet known" state, and both XML readers
 * call it before reading, so attributes that are absent keep those defaults. The To*Property
 * methods copy the current values into ETS parameter structures, and ToXml and InitWithXml write
 * and read the same attribute names.
 */
using Dalie64.Localization;
using Knx.Ets.Sdk.Project;
using System;
using System.Globalization;
using System.Xml;

namespace Dalie64.DcaApp
{
    public class DevECG : ControllerItem
    {
        /// <summary>
        /// A bit set of error and status bits; the error bits sit in the low nibble and 0x80 is
        /// kept apart from them, which is why State masks with 0x7F.
        /// </summary>
        [Flags]
        public enum DeviceStates : byte
        {
            OK                  = 0,          // Statusbit is HIGH

            ErrorLamp           = 0x01,       // Statusbit is LOW
            ErrorECG            = 0x02,
            ErrorConverter      = 0x04,
            Lifetime            = 0x08,

            /// <summary>
            /// Not an error on its own: State strips this bit, so a device with only this bit set
            /// reports OK there while HasError is true.
            /// </summary>
            ConverterOff        = 0x80,       // LED-Converter power off
        }

        /// <summary>
        /// The low nibble is the device type number that TypeText, ImagePath and the XML readers
        /// work with (they mask with 0x0F); the 0x80 bit is only used by NotSwitchableEmergency.
        /// </summary>
        public enum LampType : byte
        {
            Fluorescent         = 0x00,
            Emergency           = 0x01,
            Discharge           = 0x02,
            LowVoltage          = 0x03,
            Bulb                = 0x04,
            Converter           = 0x05,
            LED                 = 0x06,
            RelaisModule        = 0x07,
            Coloured            = 0x08,

            /// <summary>
            /// Value 0x81: IsEmergencyLight and the image paths mask it to 1 and treat it as
            /// Emergency, but SubTypeText compares exact values and gives it its own branch.
            /// </summary>
            NotSwitchableEmergency = 0x80 | 0x01    // NSW emergency lights
        }

        /// <summary>
        /// The low four bits are colour capabilities used when Type is Coloured; 0x80 marks an
        /// emergency light as non-switchable.
        /// </summary>
        [Flags]
        public enum SubTypeFlags : byte
        {
            NoColor             = 0x00,

            XY                  = 0x01,
            TC                  = 0x02,
            PC                  = 0x04,
            RGBW                = 0x08,

            NonSwitchable       = 0x80
        }

        /// <summary>
        /// Upper bound for short addresses (valid range 0..63). ConnectionDevice multiplies it by
        /// per-entry sizes to get the length of per-device tables.
        /// </summary>
        public static readonly UInt16 MAX_ECG_COUNT = 64;
        /// <summary>
        /// Stored in mShortAddress when no valid short address is set; IsAssigned treats it as
        /// unassigned because it is not below MAX_ECG_COUNT.
        /// </summary>
        public static readonly Int32  UNASSIGNED_ADDR = 255;

        private Int32   mLongAddress;
        private Int32   mShortAddress;
        private Int32   mGroupIndex;

        /// <summary>
        /// -1 means the lamp type is unknown; TypeText and the image paths check for a negative
        /// value.
        /// </summary>
        private Int32   mType;
        private SubTypeFlags mSDT;

        private DeviceStates mDeviceState;

        private UInt32  mRunHours;
        /// <summary>
        /// Only used to decide whether the stored run time is valid: 3600 or more makes RunHours
        /// and OperationHours report "not available".
        /// </summary>
        private UInt16  mRunSeconds;
        private Boolean mLifeTimeExceeded;
        private Byte    mValue;

        /// <summary>
        /// Init runs in the constructor so that a new instance starts with the same sentinel values
        /// a reload uses.
        /// </summary>
        public DevECG(Int32 index) : base(index)
        {
            Init();
        }

        #region Properties

        public override String DisplayName
        {
            get { return base.Name; }
        }

        internal Boolean Exists
        {
            // The read goes through the GroupIndex getter, so a missing index is resolved first
            // whenever a long address other than 0xFFFFFF is known.
            get { return GroupIndex != Group.GROUP_MISSING; }
        }

        public virtual Int32 GroupIndex
        {
            get {
                // 0x00FFFFFF is the long address Init sets. Until it changes, the index stays
                // missing. After that, the first read picks single or unassigned from IsAssigned
                // and stores it without raising a change notification.
                if (mGroupIndex == Group.GROUP_MISSING && LongAddress != 0x00FFFFFF) // Barcode not scanned
                {
                    mGroupIndex = IsAssigned ? Group.GROUP_SINGLE : Group.GROUP_UNASSIGNED;
                }
                return mGroupIndex;
            }
            set
            {
                // Values that are neither valid groups nor GROUP_MISSING are dropped silently, and
                // the old index is kept.
                if (Group.IsValid(value) || value == Group.GROUP_MISSING)
                {
                    if (mGroupIndex != value)
                    {
                        mGroupIndex = value;
                        NotifyPropertyChanged("GroupIndex");
                    }
                }
            }
        }
        public Boolean IsAssigned
        {
            // Both conditions must hold. A short address of 255 (UNASSIGNED_ADDR) or any value of
            // 64 or more counts as unassigned, whatever the group.
            get { return (mGroupIndex <= Group.GROUP_SINGLE) && (mShortAddress >= 0 && mShortAddress < MAX_ECG_COUNT); }
            set
            {
                // A missing device is left alone. Setting false always moves the device to
                // unassigned. Setting true only promotes an unassigned device to single, so a
                // device already in a real group stays there.
                if (mGroupIndex != Group.GROUP_MISSING)
                {
                    if (!value)
                    {
                        GroupIndex = Group.GROUP_UNASSIGNED;
                    }
                    else if (mGroupIndex == Group.GROUP_UNASSIGNED)
                    {
                        GroupIndex = Group.GROUP_SINGLE;
                    }
                }
            }
        }
        public Boolean IsColorLed
        {
            get { return Type == (Int32)LampType.Coloured; }
        }
        internal Boolean IsEmergencyLight
        {
            // Compares only the low nibble, so both Emergency (0x01) and NotSwitchableEmergency
            // (0x81) count.
            get { return (Type & 0x0F) == (Int32)LampType.Emergency; }
        }
        public String ImagePath
        {
            get
            {
                if (Type < 0)
                {
                    return IMAGE_RESOURCE_PATH + "/evg.png";
                }
                else
                {
                    // Picks the image number from the type's low nibble. Overrides need an exact
                    // sub-type match, not a set bit. For example, Type 6 gives ltyp-6.png, Type 8
                    // with SubType 2 gives ltyp-28.png, but Type 8 with SubType 3 (XY|TC) stays
                    // ltyp-8.png.
                    Int32 tImgNum = Type & 0x0F;
                    if (IsEmergencyLight)
                    {
                        // An emergency light with SubType exactly 0x80 uses image 81; any other
                        // sub-type keeps the type's own number.
                        if (SubType == (Byte)SubTypeFlags.NonSwitchable)
                        {
                            tImgNum = 81;
                        }
                    }
                    else if(IsColorLed && SubType == (Byte)SubTypeFlags.TC)
                    {
                        tImgNum = 28;
                    }

                    return String.Format(IMAGE_RESOURCE_PATH + "/png/ltyp-{0}.png", tImgNum);
                }
            }
        }
        public String BigImagePath
        {
            get
            {
                if (Type < 0)
                {
                    return IMAGE_RESOURCE_PATH + "/big/evg.png";
                }
                else
                {
                    // Same choice of image number as ImagePath, resolved under the big image
                    // folder.
                    Int32 tImgNum = Type & 0x0F;
                    if (IsEmergencyLight)
                    {
                        if (SubType == (Byte)SubTypeFlags.NonSwitchable)
                        {
                            tImgNum = 81;
                        }
                    }
                    else if (IsColorLed && SubType == (Byte)SubTypeFlags.TC)
                    {
                        tImgNum = 28;
                    }

                    return String.Format(IMAGE_RESOURCE_PATH + "/big/ltyp-{0}.png", tImgNum);
                }
            }
        }
        public Boolean HasError
        {
            // Checks the raw byte, so ConverterOff alone counts as an error here even though State
            // reports OK for it.
            get { return mDeviceState != DeviceStates.OK; }
        }

        public DeviceStates State
        {
            get
            {
                // Reduces the bit set to one value, by priority: converter error, then ECG error,
                // then lamp error, then whatever is left after 0x80 is masked off. For example,
                // 0x05 (lamp and converter) gives ErrorConverter, and 0x88 gives Lifetime.
                return (mDeviceState != DeviceStates.OK)
                        ? (mDeviceState & DeviceStates.ErrorConverter) == DeviceStates.ErrorConverter
                            ? DeviceStates.ErrorConverter
                            : (mDeviceState & DeviceStates.ErrorECG) == DeviceStates.ErrorECG
                                ? DeviceStates.ErrorECG
                                : (mDeviceState & DeviceStates.ErrorLamp) == DeviceStates.ErrorLamp
                                    ? DeviceStates.ErrorLamp
                                    : mDeviceState & (DeviceStates)0x7F
                        : DeviceStates.OK;
            }
            set
            {
                if (value != mDeviceState)
                {
                    mDeviceState = value;
                    // ErrorMarkVisibility, ColorPropVisibility and HasError are computed from
                    // state, so bound views are told to re-read them too.
                    NotifyPropertyChanged("State");
                    NotifyPropertyChanged("ErrorMarkVisibility");
                    NotifyPropertyChanged("ColorPropVisibility");
                    NotifyPropertyChanged("HasError");
                }
            }
        }
        public Int32 LongAddress
        {
            get { return mLongAddress; }
            set
            {
                // Only 24 bits are kept, so 0x12345678 is stored as 0x345678. The comparison uses
                // the masked value, which means writes that differ only in the top byte raise no
                // notification.
                value &= 0x00FFFFFF;
                if (value != mLongAddress)
                {
                    mLongAddress = value;
                    NotifyPropertyChanged("LongAddress");
                    NotifyPropertyChanged("LongAddrText");
                }
            }
        }

        /// <summary>
        /// Six uppercase hex digits with leading zeros, for example 0x00ABCD becomes "00ABCD".
        /// </summary>
        public String LongAddrText { get { return String.Format("{0:X6}", LongAddress); } }

        public Int32 ShortAddress
        {
            get { return mShortAddress; }
            set {
                if(value != mShortAddress)
                {
                    // Out-of-range values, negative ones included, are stored as UNASSIGNED_ADDR,
                    // not rejected. For example, 70 becomes 255.
                    if(value >= 0 && value < MAX_ECG_COUNT)
                    {
                        mShortAddress = value;
                    }
                    else
                    {
                        mShortAddress = UNASSIGNED_ADDR;
                    }
                    NotifyPropertyChanged("ShortAddress");
                }
            }
        }
        /// <summary>
        /// Auto-properties raise no change notifications; Init raises them for all three when it
        /// resets them.
        /// </summary>
        public Byte     MinValue { get; set; }

        public UInt16   MinColorTemp { get; set; }
        public UInt16   MaxColorTemp { get; set; }

        public UInt32 RunHours
        {
            // 4294967295 (UInt32.MaxValue) marks an invalid reading: 1,200,000 hours or more, or
            // 3600 seconds or more. For example, 1,200,000 h and 0 s returns MaxValue.
            get { return ((mRunHours < 1200000) && (mRunSeconds < 3600)) ? mRunHours : UInt32.MaxValue; }
            private set
            {
                if (value != mRunHours)
                {
                    mRunHours = value;
                    NotifyPropertyChanged("RunHours");
                }
            }
        }

        public virtual Int32 Type
        {
            get { return mType; }
            set
            {
                if (mType != value)
                {
                    mType = value;
                    NotifyPropertyChanged("Type");
                    NotifyPropertyChanged("ImagePath");
                    NotifyPropertyChanged("TypeText");
                }
            }
        }
        public virtual Byte SubType
        {
            get { return (Byte)mSDT; }
            set
            {
                // A byte's decimal text always parses as this enum, including values with no named
                // flag, so in practice any differing byte is stored. The comparison comes first,
                // so mSDT is only rewritten when the value really differs.
                if((Byte)mSDT != value && Enum.TryParse<SubTypeFlags>(value.ToString(), out mSDT))
                {
                    NotifyPropertyChanged("SubType");
                    NotifyPropertyChanged("SubTypeText");
                }
            }
        }

        public String TypeText
        {
            get
            {
                Int32 tType = Type;
                // Shows the type number from the low nibble, so 0x81 is shown as "DT-1"; any
                // negative type is shown as "N/A".
                return (tType >= 0) ? String.Format("DT-{0:d}", tType & 0x0F) : "N/A";
            }
        }

        public String SubTypeText
        {
            get
            {
                String tText = "";
                Byte tSDT = SubType;
                // Coloured devices list their capability flags. Each flag is prefixed with a
                // comma, and Substring(1) drops the first comma: SubType 0x03 builds ",XY,TC" and
                // returns "XY,TC".
                if (Type == (Int32)LampType.Coloured)
                {
                    if (tSDT != (Int32)SubTypeFlags.NoColor)
                    {
                        if((tSDT & (Int32)SubTypeFlags.XY) != 0)
                        {
                            tText += ",XY";
                        }
                        if ((tSDT & (Int32)SubTypeFlags.TC) != 0)
                        {
                            tText += ",TC";
                        }
                        if ((tSDT & (Int32)SubTypeFlags.PC) != 0)
                        {
                            tText += ",PC";
                        }
                        if ((tSDT & (Int32)SubTypeFlags.RGBW) != 0)
                        {
                            tText += ",RGBW";
                        }
                        tText = tText.Substring(1);
                    }
                }
                else if(Type == (Int32)LampType.Emergency)
                {
                    if((tSDT & (Int32)SubTypeFlags.NonSwitchable) != 0)
                    {
                        tText = XmlLangDictionary.Get("SDT_NOSWITCHABLE", "NSW");
                    }
                    else
                    {
                        tText = XmlLangDictionary.Get("SDT_SWITCHABLE", "SW");
                    }
                }
                else if (Type == (Int32)LampType.NotSwitchableEmergency)
                {
                    tText = XmlLangDictionary.Get("SDT_NOSWITCHABLE", "NSW");
                }
                return tText;
            }
        }

        public System.Windows.Visibility ErrorMarkVisibility
        {
            // Uses the reduced State, so a device with only ConverterOff set shows no error mark.
            get { return State != DeviceStates.OK ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }
        public System.Windows.Visibility ColorPropVisibility
        {
            // Unlike the image paths, this tests the TC bit, so SubType 3 (XY|TC) still shows the
            // colour-temperature fields.
            get { return (IsColorLed && (mSDT & SubTypeFlags.TC) != 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;  }
        }
        public System.Windows.Visibility IdentSearchVisibility
        {
            // Requires Type exactly 1 with the 0x80 sub-type bit; Type 0x81 fails the first
            // comparison.
            get { return (Type == (Int32)LampType.Emergency && (SubType & (Byte)SubTypeFlags.NonSwitchable) > 0)
                            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public Byte Value
        {
            get { return mValue; }
            set
            {
                if(value != mValue)
                {
                    mValue = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }
        public Boolean LifeTimeExceeded
        {
            get { return mLifeTimeExceeded; }
            set
            {
                if(value != mLifeTimeExceeded)
                {
                    mLifeTimeExceeded = value;
                    NotifyPropertyChanged("LifeTimeExceeded");
                }
            }
        }

        public String OperationHours {
            // Uses the same validity limits as RunHours but returns a localized "N/A" text in
            // place of the sentinel number.
            get { return (mRunHours < 1200000 && mRunSeconds < 3600) ? String.Format("{0:d}", mRunHours) : Localization.XmlLangDictionary.Get("TEXT_NA", "N/A"); }
        }
        /// <summary>
        /// RunHours notifies only when the hours change, and the seconds are stored without
        /// notifying. OperationHours is re-announced whenever either part differs, because its
        /// validity depends on both.
        /// </summary>
        public void SetOperationTime(UInt32 theHours, UInt16 theSeconds)
        {
            if(theHours != mRunHours || theSeconds != mRunSeconds)
            {
                RunHours = theHours;
                mRunSeconds = theSeconds;
                NotifyPropertyChanged("OperationHours");
            }
        }

        public Boolean SupportsColorType(ColorPicker.Base.ColorValueType theType)
        {
            // Devices that are not coloured report support for every colour type, and unmatched
            // colour types stay true. For a coloured device each type needs its capability bit,
            // and all RGB and HSV variants depend on the RGBW bit alone.
            Boolean tSupport = true;
            if (IsColorLed)
            {
                switch (theType)
                {
                    case ColorPicker.Base.ColorValueType.ColorTemperature:
                        tSupport = (SubType & (Int32)SubTypeFlags.TC) != 0;
                        break;
                    case ColorPicker.Base.ColorValueType.ColorXY:
                        tSupport = (SubType & (Int32)SubTypeFlags.XY) != 0;
                        break;
                    case ColorPicker.Base.ColorValueType.ColorRGB:
                    case ColorPicker.Base.ColorValueType.ColorRGBW:
                    case ColorPicker.Base.ColorValueType.ColorHSV:
                    case ColorPicker.Base.ColorValueType.ColorHSVW:
                        tSupport = (SubType & (Int32)SubTypeFlags.RGBW) != 0;
                        break;
                    default:
                        break;
                }
            }
            return tSupport;
        }

        #endregion Properties

        #region methods
        
        public virtual ETSParameters.EcgProp ToProperty()
        {
            // The byte casts keep the low 8 bits, so an unknown type of -1 goes out as 0xFF and
            // UNASSIGNED_ADDR goes out as 255. Reading GroupIndex here may resolve a missing index
            // first.
            return new ETSParameters.EcgProp()
            {
                EcgType         = (Byte)Type,
                SubType         = SubType,
                GroupIndex      = (Byte)(GroupIndex),
                EtsEcgIndex     = (Byte)(ShortAddress)
            };
        }

        public virtual ETSParameters.EcgStaticProp ToStaticProperty()
        {
            return new ETSParameters.EcgStaticProp()
            {
                LongAdr         = LongAddress,
                MinValue        = MinValue,
                MinColorTemp    = MinColorTemp,
                MaxColorTemp    = MaxColorTemp
            };
        }

        public virtual ETSParameters.EcgStatusProp ToStatusProperty()
        {
            // Returns fixed default values. Nothing from the device's current state or value is
            // copied into it.
            return new ETSParameters.EcgStatusProp()
            {
                Mode            = ETSParameters.EcgModeFlags.None,
                Alarm           = ETSParameters.EcgAlarmFlags.NoAlarm,
                DaliVal         = 0,
                KnxVal          = 0,
                DimmCurve       = ETSParameters.DimmType.Normal,
            };
        }

        public ETSParameters.CommissionSync ToSyncProperty()
        {
            return new ETSParameters.CommissionSync()
            {
                ShortAdr        = (Byte)ShortAddress,
                GroupIdx        = (Byte)GroupIndex,
            };
        }

        public virtual Byte[] ToPropertyBytes()
        {
            // The byte layout is whatever Utils.ToByteArray produces for the EcgProp structure.
            return Utils.ToByteArray(ToProperty());
        }

        public DevECG Init()
        {
            // Fields are set directly, not through the setters, so the masking, range and validity
            // checks are bypassed on purpose and one block of notifications follows. Returning
            // this lets callers chain the reset.
            mType               = -1;
            mLongAddress        = 0x00FFFFFF;
            mShortAddress       = UNASSIGNED_ADDR;
            // Together with the 0x00FFFFFF long address, this makes the GroupIndex getter report
            // missing until a long address is known.
            mGroupIndex         = Group.GROUP_MISSING;
            mDeviceState        = DeviceStates.OK;
            mSDT                = SubTypeFlags.NoColor;
            mRunHours           = 0;
            mRunSeconds         = 0;
            mLifeTimeExceeded   = false;
            MinValue            = 0;
            MinColorTemp        = 0;
            MaxColorTemp        = 0;

            NotifyPropertyChanged("LongAddress");
            NotifyPropertyChanged("LongAddrText");
            NotifyPropertyChanged("ShortAddress");
            NotifyPropertyChanged("GroupIndex");

            NotifyPropertyChanged("Type");
            NotifyPropertyChanged("SubType");
            NotifyPropertyChanged("TypeText");
            NotifyPropertyChanged("SubTypeText");
            NotifyPropertyChanged("State");
            NotifyPropertyChanged("MinValue");
            NotifyPropertyChanged("ColorPropVisibility");
            NotifyPropertyChanged("ErrorMarkVisibility");
            NotifyPropertyChanged("HasError");

            NotifyPropertyChanged("MinColorTemp");
            NotifyPropertyChanged("MaxColorTemp");
            return this;
        }

        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The base element carries the common attributes, and this type adds its own. Each
            // attribute name here matches one that InitWithXml reads back.
            XmlElement tElement         = base.ToXml(theDevice, doc);

            XmlAttribute tTmpAttribute  = doc.CreateAttribute("type");
            tTmpAttribute.Value         = Type.ToString();
            tElement.Attributes.Append(tTmpAttribute);

            tTmpAttribute               = doc.CreateAttribute("subtype");
            tTmpAttribute.Value         = SubType.ToString();
            tElement.Attributes.Append(tTmpAttribute);

            tTmpAttribute               = doc.CreateAttribute("groupindex");
            tTmpAttribute.Value         = GroupIndex.ToString();
            tElement.Attributes.Append(tTmpAttribute);

            tTmpAttribute               = doc.CreateAttribute("short-address");
            tTmpAttribute.Value         = ShortAddress.ToString();
            tElement.Attributes.Append(tTmpAttribute);

            tTmpAttribute               = doc.CreateAttribute("long-address");
            // Written as six hex digits, which InitWithXml parses with NumberStyles.HexNumber.
            tTmpAttribute.Value         = LongAddress.ToString("X6");
            tElement.Attributes.Append(tTmpAttribute);

            tTmpAttribute               = doc.CreateAttribute("min-value");
            tTmpAttribute.Value         = MinValue.ToString();
            tElement.Attributes.Append(tTmpAttribute);

            // Colour-temperature limits are only written for coloured devices with the TC bit, and
            // InitWithXml only reads them under the same condition.
            if (IsColorLed && (SubType & (Byte)SubTypeFlags.TC) != 0)
            {
                tTmpAttribute = doc.CreateAttribute("min-ctemp");
                tTmpAttribute.Value = MinColorTemp.ToString();
                tElement.Attributes.Append(tTmpAttribute);

                tTmpAttribute = doc.CreateAttribute("max-ctemp");
                tTmpAttribute.Value = MaxColorTemp.ToString();
                tElement.Attributes.Append(tTmpAttribute);
            }

            return tElement;
        }

        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // Resetting first means that any attribute missing from the element leaves the Init
            // default in place, not a value from a previous load.
            Init();
            base.InitWithXml(theDevice, element);

            XmlAttribute tAttr = element.Attributes["type"];
            Int32 tVal;
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value))
            {
                // If the parse fails, tVal is 0. Values above 0x10 or below 0 become -1 (unknown);
                // 0x10 itself is masked to 0. For example, "6" gives 6, "16" gives 0 and "17"
                // gives -1.
                Int32.TryParse(tAttr.Value, out tVal);
                Type = tVal < 0 || tVal > 0x10 ? -1 : tVal & 0x0F;
            }

            Byte tByteVal;
            tAttr = element.Attributes["subtype"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value))
            {
                if(Byte.TryParse(tAttr.Value, out tByteVal))
                {
                    SubType = tByteVal;
                }
            }

            tAttr = element.Attributes["groupindex"];
            // The group is pre-checked on the value cast to a byte, and the GroupIndex setter
            // checks the full integer again before storing it.
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Int32.TryParse(tAttr.Value, out tVal) && Group.IsValid((Byte)tVal))
            {
                GroupIndex = tVal;
            }

            tAttr = element.Attributes["long-address"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value))
            {
                // Parses straight into the backing field, so the 24-bit mask and notifications are
                // skipped. A failed parse leaves 0 there.
                Int32.TryParse(tAttr.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mLongAddress);
            }

            tAttr = element.Attributes["short-address"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value))
            {
                // Also written directly, with no range clamp or notification. A failed parse
                // leaves 0.
                Int32.TryParse(tAttr.Value, out mShortAddress);
            }

            tAttr = element.Attributes["min-value"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Byte.TryParse(tAttr.Value, out tByteVal))
            {
                MinValue = tByteVal;
            }

            // This relies on type and subtype having been read above; if the order is changed, the
            // limits would be skipped.
            if (IsColorLed && (SubType & (Byte)SubTypeFlags.TC) != 0)
            {
                tAttr = element.Attributes["min-ctemp"];
                UInt16 tMinColorTemp;
                if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && UInt16.TryParse(tAttr.Value, out tMinColorTemp))
                {
                    MinColorTemp = tMinColorTemp;
                }

                tAttr = element.Attributes["max-ctemp"];
                UInt16 tMaxColorTemp;
                if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && UInt16.TryParse(tAttr.Value, out tMaxColorTemp))
                {
                    MaxColorTemp = tMaxColorTemp;
                }
            }
        }

        public void InitWithOldXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            // Reads a legacy element layout with different attribute names. After Init, the base
            // attributes are read through ReadXmlAttributes, not base.InitWithXml.
            Init();

            ReadXmlAttributes(theDevice, theElement);

            Int32 tIntValue;
            Byte tByteValue;

            XmlAttribute tAttr = theElement.Attributes["index"];
            // The legacy "index" holds the short address, and it is only taken when it lies in
            // 0..63.
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Int32.TryParse(tAttr.Value, out tIntValue) && DevECG.IsValid(tIntValue))
            {
                ShortAddress = tIntValue;
            }

            tAttr = theElement.Attributes["type"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Int32.TryParse(tAttr.Value, out tIntValue))
            {
                Type = tIntValue < 0 || tIntValue > 0x10 ? -1 : tIntValue & 0x0F;
            }

            if (Type == (Int32)LampType.Emergency)
            {
                // A legacy converter type of 1 marks an emergency light as non-switchable. This is
                // only checked when the type read above was Emergency.
                tAttr = theElement.Attributes["convertertype"];
                if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Byte.TryParse(tAttr.Value, out tByteValue))
                {
                    if(tByteValue == 1)
                    {
                        SubType = (Byte)SubTypeFlags.NonSwitchable;
                    }
                }
            }

            tAttr = theElement.Attributes["exttype"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Byte.TryParse(tAttr.Value, out tByteValue))
            {
                // The legacy extended type packs the lamp type in the low nibble and the colour
                // flags in the high nibble. For example, 0x38 gives Type 8 and SubType 3 (XY|TC).
                // It overrides the type read from "type", so it must come after that read.
                if((tByteValue & 0x0F) == (Int32)LampType.Coloured)
                {
                    Type = (Int32)LampType.Coloured;
                    SubType = (Byte)(tByteValue >> 4);
                }
            }

            tAttr = theElement.Attributes["groupindex"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Byte.TryParse(tAttr.Value, out tByteValue) && Group.IsValid(tByteValue))
            {
                GroupIndex = tByteValue;
            }

            tAttr = theElement.Attributes["address"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Int32.TryParse(tAttr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out tIntValue))
            {
                // The legacy long address is decimal, not hex, and goes through the setter, so it
                // is masked to 24 bits and announced.
                LongAddress = tIntValue;
            }

            tAttr = theElement.Attributes["minValue"];
            if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && Byte.TryParse(tAttr.Value, out tByteValue))
            {
                MinValue = tByteValue;
            }

            // Uses the type and sub-type decided above, including any override from exttype.
            if (IsColorLed && (SubType & (Byte)SubTypeFlags.TC) != 0)
            {
                tAttr = theElement.Attributes["minColorTemp"];
                UInt16 tMinColorTemp;
                if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && UInt16.TryParse(tAttr.Value, out tMinColorTemp))
                {
                    MinColorTemp = tMinColorTemp;
                }
                tAttr = theElement.Attributes["maxColorTemp"];
                UInt16 tMaxColorTemp;
                if (tAttr != null && !String.IsNullOrEmpty(tAttr.Value) && UInt16.TryParse(tAttr.Value, out tMaxColorTemp))
                {
                    MaxColorTemp = tMaxColorTemp;
                }
            }
        }


        public override String ToString()
        {
            // Reading GroupIndex here may resolve and store a missing group index, as the getter
            // does elsewhere.
            return GetType().ToString() + " [" + Index + " / " + ShortAddress + " / " + GroupIndex + "]";
        }

        #endregion methods

        #region static methods
        public static Boolean IsValid(byte theAddress)
        {
            // A byte cannot be negative, so only the upper bound is checked.
            return theAddress < MAX_ECG_COUNT;
        }

        public static Boolean IsValid(Int32 theAddress)
        {
            return theAddress >= 0 && theAddress < MAX_ECG_COUNT;
        }

        #endregion static methods
    }
}
