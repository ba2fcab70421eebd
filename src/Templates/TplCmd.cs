/*
 * Holds one command of a template: a function, a colour or scale value, a fade time on one of two
 * scales, a time of day and a weekday mask. The function decides the rest: codes 4 and above are
 * colour functions using ColourFadeIn and a typed colour value, and lower codes use ValueFadeIn
 * and a 0..100 scale value. The CmdFunc setter converts the fade time when the function crosses
 * between the two groups. Bound properties notify through an override that also marks the matching
 * active template dirty, while the chainable set methods mostly write fields without notifying.
 */
using ColorPicker.Base;
using Dalie64.DcaApp.Templates;
using Dalie64.Localization;
using static Dalie64.DcaApp.ETSParameters;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml;

namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// 
    /// </summary>
    public class TplCmd : ViewModelBase
    {
        /// <summary>
        /// Index of the parent template; fixed at construction and used to find that template when
        /// notifying.
        /// </summary>
        private int     mIndex;
        private TplFunc mFunc;

        /// <summary>
        /// Created once and updated in place; its CurrentType follows mFunc.
        /// </summary>
        private ColorValue     mValue;
        /// <summary>
        /// Carries both a VFadeTime and a CFadeTime; only the one matching the function's group is
        /// used.
        /// </summary>
        private TplFadeIn      mFadeIn;
        /// <summary>
        /// Weekday bits; most setters keep only the low seven.
        /// </summary>
        private Weekdays       mDaysOfWeek;
        private byte           mHour;
        private byte           mMinute;

        /// <summary>
        /// Constructor of TplCmd
        /// </summary>
        public TplCmd(int TheIndex, TplFunc TheFunc)
        {
            // mValue must exist before CmdFunc is assigned, because the setter writes its
            // CurrentType.
            mValue = new ColorValue();
            mIndex = TheIndex;
            // mFunc starts at None so the CmdFunc assignment counts as a change and runs the
            // setter's type and fade setup; a None argument leaves the command at None.
            mFunc = TplFunc.None;

            // This assignment raises notifications, which through the override can mark the active
            // template with the same index dirty.
            CmdFunc = TheFunc;
            // Set after CmdFunc, so a new command always starts with VFadeIn0, whatever the
            // setter's conversion produced.
            mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
            mHour = 0;
            mMinute = 0;
            mDaysOfWeek = Weekdays.Never;
        }

        /// <summary>
        /// Returns the $_IxIndex of the parent template
        /// </summary>
        public int TplIndex
        { 
            get
            {
                return mIndex;
            }
        }

        /// <summary>
        /// Returns the 'Packed_Bit_Function'
        /// </summary>
        public TplFunc CmdFunc
        {
            get
            {
                return mFunc;
            }
            set
            {
                if (mFunc != value)
                {
                    // None is never accepted, so a function cannot be cleared once it is set.
                    if (value != TplFunc.None)
                    {
                        // Captured before mFunc changes, so the conversion below knows which scale
                        // the current fade time is on.
                        bool wasColorFunc = (byte)mFunc >= 4;
                        
                        mFunc = value;

                        // Each function fixes the value type, and the fade time is converted only
                        // when switching between the groups; e.g. a colour function with CFadeIn10
                        // switched to SetValue gives index 2 and so (ValueFadeIn)2, while SetValue
                        // with VFadeTime 8 switched to ColourRGB gives Index2CEnum(8), clamped to
                        // CFadeIn90.
                        switch (value)
                        {
                            case TplFunc.SetValue:
                            case TplFunc.SetMinValue:
                            case TplFunc.SetMaxValue:
                                {
                                    mValue.CurrentType = ColorValueType.NoColor;
                                    if ( wasColorFunc )
                                    {
                                        mFadeIn.VFadeTime = TplUtils.Index2VEnum(TplUtils.CEnum2Index(mFadeIn.CFadeTime));
                                    }
                                }
                                break;
                            case TplFunc.ColourTemp:
                                {
                                    mValue.CurrentType = ColorValueType.ColorTemperature;
                                    if (!wasColorFunc)
                                    {
                                        mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                                    }
                                }
                                break;

                            case TplFunc.ColourXY:
                                {
                                    mValue.CurrentType = ColorValueType.ColorXY;
                                    if (!wasColorFunc)
                                    {
                                        mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                                    }
                                }
                                break;

                            case TplFunc.ColourRGBW:
                                {
                                    mValue.CurrentType = ColorValueType.ColorRGBW;
                                    if (!wasColorFunc)
                                    {
                                        mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                                    }
                                }
                                break;

                            case TplFunc.ColourRGB:
                                {
                                    mValue.CurrentType = ColorValueType.ColorRGB;
                                    if (!wasColorFunc)
                                    {
                                        mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                                    }
                                }
                                break;

                            case TplFunc.ColourHSV:
                                {
                                    mValue.CurrentType = ColorValueType.ColorHSV;
                                    if (!wasColorFunc)
                                    {
                                        mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                                    }
                                }
                                break;

                            case TplFunc.ColourHSVW:
                                {
                                    mValue.CurrentType = ColorValueType.ColorHSVW;
                                    if (!wasColorFunc)
                                    {
                                        mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(mFadeIn.VFadeTime));
                                    }
                                }
                                break;

                            // Any other function gives the value type None and leaves the fade
                            // time untouched.
                            default:
                                {
                                    mValue.CurrentType = ColorValueType.None;
                                }
                                break;
                        }

                        // IsColorFunc, ValueString and FadeValue are derived from the function, so
                        // they are notified as well.
                        NotifyPropertyChanged("CmdFunc");
                        NotifyPropertyChanged("CmdValue");
                        NotifyPropertyChanged("IsColorFunc");
                        NotifyPropertyChanged("ValueString");
                        NotifyPropertyChanged("FadeValue");
                    }
                }
            }
        }

        /// <summary>
        /// Returns True if Command is a Colour command
        /// </summary>
        public bool    IsColorFunc
        {
            get
            {
                // Same threshold as TplUtils.IsColourFunc: codes 4 and above are colour functions.
                return (byte)CmdFunc >= 4;
            }
        }

        /// <summary>
        /// Returns the 'Packed_Bit_ColorValue'
        /// </summary>
        public ColorValue CmdValue
        {
            get
            {
                return mValue;
            }
            set
            {
                // Only a value of the current type is accepted, and its contents are copied into
                // the existing mValue so the reference never changes; null or a type mismatch is
                // ignored silently.
                if ((value != null) && (mValue.CurrentType == value.CurrentType))
                {
                    value.CopyTo(mValue);
                    NotifyPropertyChanged("CmdValue");
                    NotifyPropertyChanged("ValueString");
                }
            }
        }

        /// <summary>
        /// Returns CurrentValue as a String
        /// </summary>
        public string ValueString
        {
            get
            {
                return mValue.ToString();
            } 
        }

        /// <summary>
        /// Returns ...or sets the ScaleValue
        /// </summary>
        public byte MappedScaleValue
        {
            get
            {
                return mValue.ScaleVal;
            }
            set
            {
                // The change test runs before clamping, so e.g. with 100 stored, setting 150
                // clamps to 100 and still raises a notification.
                if (value != mValue.ScaleVal)
                {
                    if (value > 100)
                    {
                        value = 100;
                    }
                    mValue.ScaleVal = value;
                    NotifyPropertyChanged("MappedScaleValue");
                }
            }
        }

        /// <summary>
        /// Returns ...or sets the
        /// 'Packed_Bit_FadeIn'
        /// </summary>
        public TplFadeIn CmdFadeTime
        {
            get
            {
                // Read-only; fade times change through the setFadeTime overloads, CmdFunc and the
                // Init methods.
                return mFadeIn;
            }
        }

        /// <summary>
        /// Returns ...or sets the 
        /// 'Packed_Bit_Weekday'
        /// </summary>
        public Weekdays    CmdWeekdays
        {
            get
            {
                return mDaysOfWeek;
            }
            set
            {
                if (value != mDaysOfWeek)
                {
                    mDaysOfWeek = value;
                    NotifyPropertyChanged("CmdWeekdays");
                }
            }
        }

        /// <summary>
        /// Returns ...or sets the Hour value
        /// </summary>
        public byte CmdHour
        {
            get
            {
                return mHour;
            }
            set
            {
                if (value != mHour)
                {
                    // Hours above 23 are clamped to 23, with the change test before the clamp as
                    // in MappedScaleValue.
                    if (value > 23)
                    {
                        value = 23;
                    }
                    mHour = value;
                    NotifyPropertyChanged("CmdHour");
                }
            }
        }
        /// <summary>
        /// Returns ...or sets the Minute value
        /// </summary>
        public byte CmdMinute
        {
            get
            {
                return mMinute;
            }
            set
            {
                if (value != mMinute)
                {
                    // Minutes above 59 are clamped the same way.
                    if (value > 59)
                    {
                        value = 59;
                    }
                    mMinute = value;
                    NotifyPropertyChanged("CmdMinute");
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string FadeValue
        { 
            get
            {
                // Returns the description of whichever fade enum matches the function's group.
                if ((byte)mFunc < 4)
                {
                    return mFadeIn.VFadeTime.GetEnumDescription();
                }
                else
                {
                    return mFadeIn.CFadeTime.GetEnumDescription();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public byte[] getValueBytes()
        {
            return mValue.ColorToBytes();
        }

        /// <summary>
        /// 
        /// </summary>
        public string getWeekdaysString()
        {
            // Low seven bits as a binary string padded to seven characters, e.g. 0x05 gives
            // 0000101, with bit 0 as the rightmost character; the XML and CSV readers parse this
            // form back.
            return Convert.ToString((byte)mDaysOfWeek & 0x7F, 2).PadLeft(7, '0');
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setValue(params byte[] TheValues)
        {
            // For value functions only the first byte is used, scaled from 0..255 to 0..100, e.g.
            // 128 gives round(50.2) = 50 and 255 gives 100; an empty array throws
            // IndexOutOfRangeException.
            if ((byte)mFunc < 4)
            {
                mValue.ScaleVal = (byte)Math.Round((TheValues[0] * 100.0f) / 255.0f);
                mValue.CurrentType = ColorValueType.NoColor;
            }
            else
            {
                ColorValueType TheType;

                // The colour type is chosen from the function; an unmatched function returns
                // without touching the value.
                switch (mFunc)
                {
                    case TplFunc.ColourTemp:
                        {
                            TheType = ColorValueType.ColorTemperature;
                        }
                        break;
                    case TplFunc.ColourXY:
                        {
                            TheType = ColorValueType.ColorXY;
                        }
                        break;
                    case TplFunc.ColourRGB:
                        {
                            TheType = ColorValueType.ColorRGB;
                        }
                        break;
                    case TplFunc.ColourRGBW:
                        {
                            TheType = ColorValueType.ColorRGBW;
                        }
                        break;
                    case TplFunc.ColourHSV:
                        {
                            TheType = ColorValueType.ColorHSV;
                        }
                        break;
                    case TplFunc.ColourHSVW:
                        {
                            TheType = ColorValueType.ColorHSVW;
                        }
                        break;

                    default:
                        {
                            return this;
                        }
                }

                // The raw bytes are passed to the value together with the chosen type.
                mValue.FromRaw(TheType, TheValues);
            }
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setFadeTime(byte TheValue)
        {
            // The byte is read on the scale matching the function; numbers that are not defined
            // enum values fall back to VFadeIn0 or CFadeIn1.
            if ((byte)mFunc < 4)
            {
                try
                {
                    mFadeIn.VFadeTime = Enum.IsDefined(typeof(ValueFadeIn), (ValueFadeIn)TheValue) ? (ValueFadeIn)TheValue : ValueFadeIn.VFadeIn0;
                }
                catch
                {
                    mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
                }
            }
            else
            {
                try
                {
                    mFadeIn.CFadeTime = Enum.IsDefined(typeof(ColourFadeIn), (ColourFadeIn)TheValue) ? (ColourFadeIn)TheValue : ColourFadeIn.CFadeIn1;
                }
                catch
                {
                    mFadeIn.CFadeTime = ColourFadeIn.CFadeIn1;
                }
            }
            NotifyPropertyChanged("FadeValue");
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setFadeTime(ColourFadeIn TheValue)
        {
            // Ignored unless the function is a colour function, but FadeValue is notified either
            // way.
            if ((byte)mFunc >= 4)
            {
                mFadeIn.CFadeTime = TheValue;
            }
            NotifyPropertyChanged("FadeValue");
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setFadeTime(ValueFadeIn TheValue)
        {
            // Counterpart for value functions; ignored for colour functions.
            if ((byte)mFunc < 4)
            {
                mFadeIn.VFadeTime = TheValue;
            }
            NotifyPropertyChanged("FadeValue");
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setWeekdays(byte TheValue)
        {
            // Keeps only the low seven bits and raises no notification, unlike CmdWeekdays.
            mDaysOfWeek = (Weekdays)(TheValue & 0x7F);
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setWeekday(Weekdays TheDay, bool Enabled)
        {
            // Sets or clears the given day bits; clearing uses byte arithmetic so the mask stays
            // within a byte.
            if (Enabled)
            {
                mDaysOfWeek |= TheDay;
            }
            else
            {
                mDaysOfWeek = (Weekdays)(byte)((byte)mDaysOfWeek & ~((byte)TheDay));
            }
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setHour(byte TheValue)
        {
            // Stores the hour as given, with no clamp and no notification, unlike CmdHour.
            mHour = TheValue;
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setMinute(byte TheValue)
        {
            // Stores the minute as given, with no clamp and no notification, unlike CmdMinute.
            mMinute = TheValue;
            return this;
        }

        /// <summary>
        /// 
        /// </summary>
        public TplCmd setDayTime(byte theHour, byte theMinute)
        {
            // If either argument is 0xFF, the time is left unchanged.
            if ((theHour < 0xFF) && (theMinute < 0xFF))
            {
                // The hour is the low five bits of theHour, and the minute joins the low three
                // bits of theMinute with theHour's top three bits moved down to bits 3..5; e.g.
                // theHour 0x4A and theMinute 0x05 give hour 10 and minute 0x10 | 5 = 21.
                mHour = (byte)(theHour & 0x1F);
                mMinute = (byte)((theMinute & 0x7) | ((theHour & 0xE0) >> 2));
                // Five bits allow up to 31 and the combined minute up to 63, so the results are
                // clamped to 23 and 59.
                if (mHour >= 24)
                {
                    mHour = 23;
                }
                if (mMinute >= 60)
                {
                    mMinute = 59;
                }
            }
            return this;
        }

        /// <summary>
        /// Makes a clone of the TplCmd object
        /// </summary>
        /// <returns>The cloned TplCmd object</returns>
        public TplCmd Clone()
        {
            // The constructor sets the value type from mFunc, then the fade, value contents, time
            // and days are copied over its defaults; the clone's mValue is the new object the
            // constructor made.
            TplCmd retTplCmd = new TplCmd(mIndex, mFunc);
            retTplCmd.mFadeIn = mFadeIn;
            mValue.CopyTo(retTplCmd.mValue);
            retTplCmd.mHour = mHour;
            retTplCmd.mMinute = mMinute;
            retTplCmd.mDaysOfWeek = mDaysOfWeek;
            return retTplCmd;
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual TemplateProp ToProperty(TplMode theMode)
        {
            TemplateProp theProperty = new TemplateProp();
            theProperty.ID = (byte)TplIndex;
            theProperty.FuncNumber = (byte)CmdFunc;
            theProperty.Value = CmdValue.ColorToProperty();
            // FadeTime is taken from VFadeTime for every function, and Mode comes from the caller.
            theProperty.FadeTime = (byte)CmdFadeTime.VFadeTime;
            theProperty.WeekDays = (byte)CmdWeekdays;
            theProperty.Hour = CmdHour;
            theProperty.Minute = CmdMinute;
            theProperty.Mode = (byte)theMode;
            return theProperty;
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual byte[] ToPropertyBytes(TplMode theMode)
        {
            return ToProperty(theMode).ToByteArray();
        }

        #region XML Support
        /// <summary>
        /// 
        /// </summary>
        public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            // The element is named after the runtime type, which InitWithXml checks, so a subclass
            // reads back only its own elements.
            XmlElement element = doc.CreateElement(GetType().Name);
            XmlAttribute attr = doc.CreateAttribute("func");
            attr.Value = mFunc.ToString();
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("value");
            attr.Value = mValue.ToCsvString();
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("fadeIn");
            // fadeIn holds the enum name on the scale matching the function; time is written as
            // two-digit hh:mm, e.g. 7 and 5 give 07:05.
            attr.Value = ((byte)mFunc < 4) ? mFadeIn.VFadeTime.ToString() : mFadeIn.CFadeTime.ToString();
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("time");
            attr.Value = string.Format("{0:d02}:{1:d02}", mHour, mMinute);
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("weekdays");
            attr.Value = getWeekdaysString();
            element.Attributes.Append(attr);
            return element;
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            // The function is not read from XML, so mFunc must already be set, because it decides
            // the value type and fade scale below; a null or differently named element is ignored.
            if ((element == null) || (element.Name != GetType().Name))
            {
                return;
            }
            XmlAttribute attr = element.Attributes["fadeIn"];
            if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
            {
                // A parse failure is swallowed and leaves the fade time as it was.
                try
                {
                    ColourFadeIn theCFadeIn = ColourFadeIn.CFadeIn1;
                    ValueFadeIn theVFadeIn = ValueFadeIn.VFadeIn0;
                    bool isColour = false;
                    // The first letter picks which enum to parse; any other first letter keeps the
                    // defaults, which count as VFadeIn0 on the value scale.
                    if (attr.Value[0] == 'C')
                    {
                        theCFadeIn = (ColourFadeIn)(Enum.Parse(typeof(ColourFadeIn), attr.Value, true));
                        isColour = true;
                    }
                    else if (attr.Value[0] == 'V')
                    {
                        theVFadeIn = (ValueFadeIn)(Enum.Parse(typeof(ValueFadeIn), attr.Value, true));
                    }
                    // A fade stored on the other scale is converted by index, e.g. CFadeIn20 read
                    // for SetValue gives index 3 and so (ValueFadeIn)3.
                    if (TplUtils.IsColourFunc(mFunc))
                    {
                        if (isColour)
                        {
                            mFadeIn.CFadeTime = theCFadeIn;
                        }
                        else
                        {
                            mFadeIn.CFadeTime = TplUtils.Index2CEnum(TplUtils.VEnum2Index(theVFadeIn));
                        }
                    }
                    else
                    {
                        if (!isColour)
                        {
                            mFadeIn.VFadeTime = theVFadeIn;
                        }
                        else
                        {
                            mFadeIn.VFadeTime = TplUtils.Index2VEnum(TplUtils.CEnum2Index(theCFadeIn));
                        }
                    }
                }
                catch
                { 
                }
            }
            attr = element.Attributes["value"];
            if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
            {
                // The value type is reset from the function before parsing, with None read as
                // NoColor, and the semicolon-separated parts are then handed to FromStrings.
                switch (mFunc)
                {
                    case TplFunc.None:
                    case TplFunc.SetValue:
                    case TplFunc.SetMaxValue:
                    case TplFunc.SetMinValue:
                        mValue.CurrentType = ColorValueType.NoColor;
                        break;

                    case TplFunc.ColourXY:
                        mValue.CurrentType = ColorValueType.ColorXY;
                        break;

                    case TplFunc.ColourTemp:
                        mValue.CurrentType = ColorValueType.ColorTemperature;
                        break;

                    case TplFunc.ColourRGBW:
                        mValue.CurrentType = ColorValueType.ColorRGBW;
                        break;

                    case TplFunc.ColourRGB:
                        mValue.CurrentType = ColorValueType.ColorRGB;
                        break;

                    case TplFunc.ColourHSV:
                        mValue.CurrentType = ColorValueType.ColorHSV;
                        break;

                    case TplFunc.ColourHSVW:
                        mValue.CurrentType = ColorValueType.ColorHSVW;
                        break;
                }
                mValue.FromStrings(attr.Value.Split(';'));
            }
            attr = element.Attributes["time"];
            if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
            {
                string[] vals = attr.Value.Split(':');
                if (vals.Length == 2)
                {
                    // byte.TryParse writes 0 on failure, so an unreadable part zeroes that field,
                    // and no range clamp is applied.
                    byte.TryParse(vals[0], out mHour);
                    byte.TryParse(vals[1], out mMinute);
                }
            }
            attr = element.Attributes["weekdays"];
            if ((attr != null) && (!string.IsNullOrEmpty(attr.Value)))
            {
                // Text that is not binary, or longer than eight digits, makes Convert.ToByte
                // throw, and the exception is not caught here.
                byte days = Convert.ToByte(attr.Value, 2);
                mDaysOfWeek = (Weekdays)(days & 0x7F);
            }
        }

        internal void InitWithCsv(string[] TheCsvColumns)
        {
            // Column 2..5 hold the value, 6 the fade, 7 and 8 hour and minute, 9 the weekdays in
            // binary, so fewer than ten columns throws; mValue keeps the type set by the current
            // function.
            mValue.FromStrings(new[]
            {
                TheCsvColumns[2],
                TheCsvColumns[3],
                TheCsvColumns[4],
                TheCsvColumns[5],
            });

            try
            {
                byte val;
                if (byte.TryParse(TheCsvColumns[6], out val))
                {
                    // Value functions accept fade numbers 0..20 and colour functions 0..15; other
                    // numbers reset VFadeIn0, and an unparsable column leaves the fade unchanged.
                    if ((byte)mFunc < 4 && val <= 20)
                    {
                        mFadeIn.VFadeTime = (ValueFadeIn)val;
                    }
                    else
                    if ((byte)mFunc >= 4 && val <= 15)
                    {
                        mFadeIn.CFadeTime = (ColourFadeIn)val;
                    }
                    else
                        mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
                }
            }
            catch
            {
                mFadeIn.VFadeTime = ValueFadeIn.VFadeIn0;
            }

            byte.TryParse(TheCsvColumns[7], out mHour);
            byte.TryParse(TheCsvColumns[8], out mMinute);
            // Unlike the XML path, the weekday byte is not masked to seven bits here.
            mDaysOfWeek = (Weekdays)Convert.ToByte(TheCsvColumns[9], 2);
        }
        #endregion

        internal void InitWithProperty(TemplateProp theProperty)
        {
            // Only the function is taken from the property, and going through CmdFunc updates the
            // value type and fade scale.
            CmdFunc = (TplFunc)theProperty.FuncNumber;
        }

        #region ViewModelBase
        /// <summary>
        /// Handles updates of properties in the ViewModel
        /// </summary>
		protected override void NotifyPropertyChanged([CallerMemberName] string thePropertyName = "")
        {
            try
            {
                // Before the normal notification, the active template of the active channel is
                // marked dirty when its Index equals TplIndex; any failure in that lookup, e.g. no
                // active UI or device yet, is swallowed so the notification below still fires.
                UIAction.DoInvoke(delegate ()
                {
                    DaliDcaVM ourModel = (Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.DataContext as DaliDcaVM);
                    DeviceWrapper ourDevice = ourModel.ActiveDevice.ActiveChannel;

                    if (ourDevice.ActiveTemplate != null)
                    {
                        if (ourDevice.ActiveTemplate.Index == TplIndex)
                        {
                            ourDevice.ActiveTemplate.IsDirty = true;
                        }
                    }
                });
            }
            catch
            {

            }
            base.NotifyPropertyChanged(thePropertyName);
        }
	    #endregion
	}
}
