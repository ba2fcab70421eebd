/*
 * Models a group of ECG members with a sorted member list, status counters, operating time and
 * stored parameters, and raises property-changed events for bound views. Indices 0 to 15 are real
 * groups, 16 marks singles and 32 marks unassigned members; ToIndex returns 255 for any other
 * byte. Members move between groups through AddECG and RemoveECG, which also set the member's
 * Group back-reference. The group's colour type and starting colour are read on demand from its
 * parameters, so AddParameter must have stored those parameters first.
 */
namespace Dalie64.DcaApp
{
    using System;
    using System.Collections.ObjectModel;
    using Dalie64.Localization;

    using Knx.Ets.Sdk.Project;

    using ColorPicker.Base;

    public class Group : ControllerItem, IColorItem
    {
        /// <summary>
        /// Real groups take indices 0 to MAX_GROUP_COUNT - 1. GROUP_SINGLE and GROUP_UNASSIGNED lie
        /// outside that range, so they never clash with a real group. GROUP_MISSING is what ToIndex
        /// returns for an index that fails IsValid.
        /// </summary>
        public static readonly ushort MAX_GROUP_COUNT = 16;
        public static readonly int GROUP_MISSING = 255;
        public static readonly int GROUP_UNASSIGNED = 32;
        public static readonly int GROUP_SINGLE = 16;

        /// <summary>
        /// Shared instances for the two pseudo-groups. The unassigned one takes its name from the
        /// language dictionary, with an English fallback.
        /// </summary>
        public static readonly Group UNASSIGNED = new Group(GROUP_UNASSIGNED, XmlLangDictionary.Get("TREEVIEW_NOTASSIGNED", "Not assigned ECGs"));
        public static readonly Group SINGLES = new Group(GROUP_SINGLE);

        private bool mLifeTimeExceeded;
        private byte mValue;
        /// <summary>
        /// Kept sorted by Utils.SortedInsert in AddECG. ECGList exposes it live and ECGs exposes it
        /// as a copy.
        /// </summary>
        private ObservableCollection<ECG> mEcgList = new AsyncObservableCollection<ECG>();

        private byte mLampCount;
        private byte mEcgCount;
        private byte mConverterCount;
        private byte mLampFailCount;
        private byte mEcgFailCount;
        private byte mConverterFailCount;

        private byte mFailRate;

        private uint mRunHours;
        private ushort mRunSeconds;

        /// <summary>
        /// Skips the index check and leaves every counter at its field default of zero.
        /// </summary>
        private Group()
            : base(GROUP_SINGLE)
        {
        }

        public Group(int index)
            : base(index)
        {
            // Checks the index through IsValid(byte) and throws before any field is set when the
            // check fails.
            if (!IsValid((byte)index)) { throw new Exception("Illegal group index."); }
            this.mLifeTimeExceeded = false;
            this.mValue = 0;
            this.mLampCount = 0;
            this.mEcgCount = 0;
            this.mConverterCount = 0;
            this.mLampFailCount = 0;
            this.mEcgFailCount = 0;
            this.mConverterFailCount = 0;
            this.mFailRate = 0;
            this.mRunHours = 0;
            this.mRunSeconds = 0;
        }

        public Group(int theIndex, string theName)
            : this(theIndex)
        {
            Name = theName;
        }

        public ECG[] ECGs
        {
            get
            {
                // Returns a snapshot array, so callers can iterate it while members are added or
                // removed; changing the array does not affect the group.
                ECG[] theEcgs = new ECG[mEcgList.Count];
                for (int i = 0; i < mEcgList.Count; i++)
                {
                    theEcgs[i] = mEcgList[i];
                }
                return theEcgs;
            }
        }

        public ObservableCollection<ECG> ECGList
        {
            // Returns the live collection that AddECG and RemoveECG change, so a binding sees
            // insertions in sorted order.
            get { return mEcgList; }
        }

        public bool HasMembers
        {
            get { return this.mEcgList.Count > 0;  }
        }

        public string ImagePath
        {
            get
            {
                // Colour-temperature groups get one icon, and every other colour type except None
                // and NoColor gets another; the rest use the plain group icon. Example: an RGB
                // group resolves to ../Images/png/ltyp-8.png.
                string image = "group";
                if (DefaultColorType == ColorValueType.ColorTemperature)
                {
                    image = "ltyp-28";
                }
                else if ((DefaultColorType != ColorValueType.None) &&
                         (DefaultColorType != ColorValueType.NoColor))
                {
                    image = "ltyp-8";
                }
                return String.Format("../Images/png/{0}.png", image);
            }
        }

        public int MembersCount
        {
            get { return mEcgList.Count; }
        }

        public bool HasColorECG
        {
            get
            {
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                // The value is unboxed as uint, so the parameter must hold a uint. An active
                // parameter whose value is 0 counts as no colour.
                return (param != null) && param.IsActive && ((uint)param.Value != 0);
            }
        }

        public ColorValueType DefaultColorType
        {
            get
            {
                ColorValueType type = ColorValueType.None;
                ParameterInstanceRef param = ETSParameter[ETSParameters.NORM_PARAM_CCT];
                // A missing or inactive CCT parameter gives None, while an active one with an
                // unlisted value gives NoColor. Callers can therefore tell an unset group from one
                // that is set to no colour.
                if ((param == null) || !param.IsActive)
                    return type;
                switch (Convert.ToUInt32(param.Value))
                {
                    case (uint) ColorPickers.CCT.TW5CCT:
                        type = ColorValueType.ColorTemperature;
                        break;
                    case (uint) ColorPickers.CCT.RGB8CCT:
                        // For the RGB and RGBW choices a second parameter selects the input form.
                        // A value of 2 picks the HSV variant; any other value, or a missing
                        // parameter, picks the plain variant.
                        param = ETSParameter[ETSParameters.NORM_PARAM_RGBINTYP];
                        if ((param != null) &&
                            (Convert.ToUInt32(param.Value) == 2))
                        {
                            type = ColorValueType.ColorHSV;
                        }
                        else
                        {
                            type = ColorValueType.ColorRGB;
                        }
                        break;
                    case (uint) ColorPickers.CCT.RGBW8CCT:
                        param = ETSParameter[ETSParameters.NORM_PARAM_RGBWINTYP];
                        if ((param != null) &&
                            (Convert.ToUInt32(param.Value) == 2))
                        {
                            type = ColorValueType.ColorHSVW;
                        }
                        else
                        {
                            type = ColorValueType.ColorRGBW;
                        }
                        break;
                    case (uint) ColorPickers.CCT.RGB16CCT:
                        type = ColorValueType.ColorXY;
                        break;
                    default:
                        type = ColorValueType.NoColor;
                        break;
                }
                return type;
            }
        }

        public ColorValue InitColor
        {
            get
            {
                System.Drawing.Color rgb;
                // Starts from a colour value of the group's default type. For None and NoColor no
                // case matches, so the value is returned without colour data.
                ColorValue colorValue = new ColorValue(DefaultColorType, DefaultColorType);

                switch (colorValue.CurrentType)
                {
                    case ColorValueType.ColorXY:
                        float x = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORX].Value);
                        float y = Convert.ToSingle(ETSParameter[ETSParameters.NORM_PARAM_COLORY].Value);
                        // Y1 is fixed at 1.0, while X and Y2 come from the stored colour
                        // parameters.
                        colorValue.XY = new ColorPicker.Base.ColorSpaces.YXY()
                        {
                            X = x,
                            Y2 = y,
                            Y1 = 1.0f
                        };
                        break;
                    case ColorValueType.ColorTemperature:
                        colorValue.Temperature = Convert.ToUInt16(ETSParameter[ETSParameters.NORM_PARAM_COLORT].Value);
                        break;
                    case ColorValueType.ColorRGB:
                        // The RGB parameter must hold a System.Drawing.Color, because the cast
                        // throws on any other type.
                        colorValue.Color = (System.Drawing.Color)ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value;
                        break;
                    case ColorValueType.ColorRGBW:
                        rgb = (System.Drawing.Color)ETSParameter[ETSParameters.NORM_PARAM_COLORRGB].Value;
                        colorValue.RGBW = new ColorPicker.Base.ColorSpaces.RGBW()
                        {
                            R = rgb.R,
                            G = rgb.G,
                            B = rgb.B,
                            W = Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value),
                        };
                        break;
                    case ColorValueType.ColorHSV:
                        // HSV groups keep their hue as a colour in the hue parameter and convert
                        // it to HSB. The HSVW case also passes the white byte into the conversion.
                        rgb = (System.Drawing.Color)ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value;
                        colorValue.HSV = ColorPicker.Base.ColorSpaces.ColorToHSB(rgb);
                        break;
                    case ColorValueType.ColorHSVW:
                        rgb = (System.Drawing.Color)ETSParameter[ETSParameters.NORM_PARAM_COLORHUE].Value;
                        byte white = Convert.ToByte(ETSParameter[ETSParameters.NORM_PARAM_COLORWHITE].Value);
                        colorValue.HSV = ColorPicker.Base.ColorSpaces.ColorToHSB(rgb, white);
                        break;
                }
                return colorValue;
            }
        }

        public bool LifeTimeExceeded
        {
            get { return mLifeTimeExceeded; }
            // Like the other setters here, this one raises PropertyChanged only when the value
            // really changes, so writing the same value again causes no refresh.
            set
            {
                if (value != mLifeTimeExceeded)
                {
                    mLifeTimeExceeded = value;
                    NotifyPropertyChanged(nameof(LifeTimeExceeded));
                }
            }
        }

        public byte Value
        {
            get { return mValue; }
            set
            {
                if (value != mValue)
                {
                    mValue = value;
                    NotifyPropertyChanged(nameof(Value));
                }
            }
        }

        public byte EcgCount
        {
            get { return mEcgCount; }
            // The count setters also notify the matching Info string, because EcgInfo,
            // ConverterInfo and LampInfo are computed from two fields and have no setter of their
            // own.
            set
            {
                if (value != mEcgCount)
                {
                    mEcgCount = value;
                    NotifyPropertyChanged(nameof(EcgCount));
                    NotifyPropertyChanged(nameof(EcgInfo));
                }
            }
        }

        public byte ConverterCount
        {
            get { return mConverterCount; }
            set
            {
                if (value != mConverterCount)
                {
                    mConverterCount = value;
                    NotifyPropertyChanged(nameof(ConverterCount));
                    NotifyPropertyChanged(nameof(ConverterInfo));
                }
            }
        }

        public byte LampFailCount
        {
            get { return mLampFailCount; }
            set
            {
                if (value != mLampFailCount)
                {
                    mLampFailCount = value;
                    NotifyPropertyChanged(nameof(LampFailCount));
                    NotifyPropertyChanged(nameof(LampInfo));
                }
            }
        }

        public byte EcgFailCount
        {
            get { return mEcgFailCount; }
            set
            {
                if (value != mEcgFailCount)
                {
                    mEcgFailCount = value;
                    NotifyPropertyChanged(nameof(EcgFailCount));
                    NotifyPropertyChanged(nameof(EcgInfo));
                }
            }
        }

        public byte ConverterFailCount
        {
            get { return mConverterFailCount; }
            set
            {
                if (value != mConverterFailCount)
                {
                    mConverterFailCount = value;
                    NotifyPropertyChanged(nameof(ConverterFailCount));
                    NotifyPropertyChanged(nameof(ConverterInfo));
                }
            }
        }

        public byte FailRate
        {
            get { return mFailRate; }
            set
            {
                if (value != mFailRate)
                {
                    mFailRate = value;
                    NotifyPropertyChanged(nameof(FailRate));
                }
            }
        }

        public string OperationHours
        {
            get
            {
                // Shows the hour count only while hours are below 1200000 and seconds are below
                // 3600; outside that range it shows the localised N/A text. Example: 5000 hours
                // and 120 seconds shows 5000.
                if ((mRunHours < 1200000) && (mRunSeconds < 3600))
                {
                    return String.Format("{0:d}", mRunHours);
                }
                else
                {
                    return XmlLangDictionary.Get("TEXT_NA", "N/A");
                }
            }
        }

        public string LampInfo
        {
            // Formats the total followed by the failures in brackets; for example, 12 lamps with 2
            // failed gives 12 (2).
            get { return String.Format("{0:d} ({1:d})", mLampCount, mLampFailCount); }
        }

        public string EcgInfo
        {
            get { return String.Format("{0:d} ({1:d})", mEcgCount, mEcgFailCount); }
        }

        public string ConverterInfo
        {
            get { return String.Format("{0:d} ({1:d})", mConverterCount, mConverterFailCount); }
        }

        public void AddECG(ECG ecg)
        {
            // Does nothing for null or for an ECG already in this group, so a repeated add adds no
            // duplicate and raises no event.
            if ((ecg == null) || (ecg.Group == this)) { return; }
            if (ecg.Group != null)
            {
                // Detaches the ECG from its previous group before it joins this one.
                ecg.UnlinkGroup();
            }
            Utils.SortedInsert(mEcgList, ecg);
            // The back-reference is set after insertion, and RemoveECG clears it again.
            ecg.Group = this;
            // HasMembers only changes on the step from zero to one member, so it is raised just
            // then; ECGList is raised on every add.
            if (mEcgList.Count == 1)
                NotifyPropertyChanged(nameof(HasMembers));
            NotifyPropertyChanged(nameof(ECGList));
        }

        public ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter)
        {
            // Stores the parameter under theName and returns what ETSParameter.Add returns. A null
            // theParameter stores nothing and returns null.
            ParameterInstanceRef newRef = null;

            if (theParameter != null)
            {
                newRef = ETSParameter.Add(theName, theParameter);
                if (theParameter.IsActive && !String.IsNullOrEmpty(theName))
                {
                    // Description is copied only when Add returned null or the same parameter; any
                    // other returned reference leaves Description unchanged. A non-string value
                    // sets Description to null.
                    if ((newRef == null) || (newRef == theParameter))
                    {
#pragma warning disable S3237 // "value" keyword should be used
                        if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                        {
                            if (theParameter.Value != null)
                                Description = theParameter.Value as string;
                        }
#pragma warning restore S3237 // "value" keyword should be used
                    }
                }
            }
            return newRef;
        }

        public void RemoveECG(ECG ecg)
        {
            // Ignores null and any ECG not in this list, so Group is never cleared on an ECG that
            // belongs to another group.
            if ((ecg == null) || !mEcgList.Contains(ecg)) { return; }
            mEcgList.Remove(ecg);
            ecg.Group = null;
            if (mEcgList.Count == 0)
                NotifyPropertyChanged(nameof(HasMembers));
            NotifyPropertyChanged(nameof(ECGList));
        }

        public void SetOperationTime(uint theHours, ushort theSeconds)
        {
            // Both parts are compared, so a change in seconds alone also refreshes OperationHours,
            // whose range check depends on the seconds.
            if ((theHours != mRunHours) ||
                (theSeconds != this.mRunSeconds))
            {
                mRunHours = theHours;
                mRunSeconds = theSeconds;
                NotifyPropertyChanged(nameof(this.OperationHours));
            }
        }

        /// <summary>
        /// The byte overload cannot see negative values, so it accepts 0 to 15, 16 and 32. Example:
        /// 20 is rejected.
        /// </summary>
        public static bool IsValid(byte theIndex)
        {
            return (theIndex < MAX_GROUP_COUNT) || (theIndex == GROUP_SINGLE) || (theIndex == GROUP_UNASSIGNED);
        }

        /// <summary>
        /// Applies the same rule to int and also rejects negatives. Example: -1 and 17 fail, while
        /// 16 passes.
        /// </summary>
        public static bool IsValid(int theIndex)
        {
            if ((theIndex < 0) || (theIndex >= MAX_GROUP_COUNT) )
            {
                if ((theIndex != GROUP_SINGLE) && (theIndex != GROUP_UNASSIGNED))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the real groups 0 to 15 count as assigned; 16 and 32 count as unassigned, and other
        /// values are neither.
        /// </summary>
        public static bool IsAssigned(int theIndex)
        {
            return ((theIndex >= 0) && (theIndex < MAX_GROUP_COUNT));
        }

        public static bool IsUnassigned(int theIndex)
        {
            return ((theIndex == GROUP_UNASSIGNED) || (theIndex == GROUP_SINGLE));
        }

        /// <summary>
        /// Maps an invalid index to GROUP_MISSING; for example, 20 becomes 255, while 7 and 32 are
        /// returned unchanged.
        /// </summary>
        public static int ToIndex(byte theIndex)
        {
            if (IsValid(theIndex)) { return theIndex; }
            return GROUP_MISSING;
        }

        internal void Init()
        {
            // Resets membership and counters. The counters are written to their fields directly,
            // which skips the setters, so their notifications are raised explicitly below.
            mEcgList.Clear();
            mConverterCount = 0;
            mConverterFailCount = 0;
            mEcgCount = 0;
            mEcgFailCount = 0;
            Value = 0;
            NotifyPropertyChanged(nameof(ConverterCount));
            NotifyPropertyChanged(nameof(ConverterFailCount));
            NotifyPropertyChanged(nameof(EcgCount));
            NotifyPropertyChanged(nameof(EcgFailCount));
            NotifyPropertyChanged(nameof(Value));
            NotifyPropertyChanged(nameof(FailRate));
        }
    }
}
