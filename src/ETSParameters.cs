using Dalie64.Localization;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dalie64.Diagnostics;

namespace Dalie64.DcaApp
{
  /// <summary>
  /// Keeps ETS parameters by name and re-raises each stored parameter's PropertyChanged as
  /// OnPropertyChanged, with this object as sender.
  /// </summary>
  public class ETSParameters
  {
    public static readonly string ETS_DEV_PREFIX = "DEV"; // Device code
    public static readonly string ETS_DCA_PREFIX = "DCA"; // DALI converter
    public static readonly string ETS_DCE_PREFIX = "DCE"; // DALI ECG
    public static readonly string ETS_ECG_PREFIX = "ECG"; // ECG
    public static readonly string ETS_GROUP_PREFIX = "GRP"; // Group
    public static readonly string ETS_PROP_PREFIX = "PROP-"; // Property
    public static readonly string ETS_PARAM_NUMDALI = "Number_of_DaliChannels";
    public static readonly string ETS_PARAM_MASTER = "MasterSelect";
    public static readonly string ETS_PARAM_CCT = "CC-ColourControlType"; // Colour Control Type
    public static readonly string ETS_PARAM_RGBINTYP = "CC-RGBInputTypeU"; // used to be "RGB-RGBInputType" in v1.0
    public static readonly string ETS_PARAM_RGBWINTYP = "CC-RGBWInputTypeU"; // used to be "RGBW-RGBWInputType" in v1.0
    public static readonly string ETS_PARAM_GROUPASSIGN = "GroupAssign";
    public static readonly string ETS_PARAM_ECGTYPE = "ECGType";
    public static readonly string ETS_PARAM_EMCBAT = "EMwithCBat";

    /// <summary>
    /// These are all lower case, as the keys must be for the indexer to find them, since it
    /// lower-cases the name before looking it up.
    /// </summary>
    public static readonly string NORM_PARAM_NAME = "name";
    public static readonly string NORM_PARAM_DESCRIPTION = "description";
    public static readonly string NORM_PARAM_CCT = "colourcontroltype";
    public static readonly string NORM_PARAM_COLORX = "colourx_input";
    public static readonly string NORM_PARAM_COLORY = "coloury_input";
    public static readonly string NORM_PARAM_COLORRGB = "colourrgb";
    public static readonly string NORM_PARAM_COLORWHITE = "colourwhite";
    public static readonly string NORM_PARAM_COLORT = "tempvalueon";
    public static readonly string NORM_PARAM_COLORHUE = "colourhue";
    public static readonly string NORM_PARAM_RGBINTYP = "rgbinputtypeu"; // used to be "rgbinputtype" in v1.0
    public static readonly string NORM_PARAM_RGBWINTYP = "rgbwinputtypeu"; // used to be "rgbwinputtype" in v1.0
    public static readonly string NORM_PARAM_GROUPASSIGN = "groupassign";
    public static readonly string NORM_PARAM_ECGTYPE = "ecgtype";
    public static readonly string NORM_PARAM_EMCBAT = "emwithcbat";

    /// <summary>
    /// Only the field reference is readonly, so the array contents can still be changed.
    /// GetAffectedProperties hands these same arrays to every caller, so callers must not write to
    /// them.
    /// </summary>
    public static readonly string[] PARAM_NAME_DEPENDENCY = new string[] { "Name", "DisplayName" };
    public static readonly string[] PARAM_DESCRIPTION_DEPENDENCY = new string[] { "Description", "DisplayName" };
    public static readonly string[] PARAM_CCT_DEPENDENCY = new string[] { "DefaultColorType", "InitColor", "ImagePath" };
    public static readonly string[] PARAM_RGBINTYP_DEPENDENCY = new string[] { "DefaultColorType", "InitColor" };
    public static readonly string[] PARAM_RGBWINTYP_DEPENDENCY = new string[] { "DefaultColorType", "InitColor" };
    public static readonly string[] PARAM_COLORX_DEPENDENCY = new string[] { "InitColor" };
    public static readonly string[] PARAM_COLORY_DEPENDENCY = new string[] { "InitColor" };
    public static readonly string[] PARAM_COLORRGB_DEPENDENCY = new string[] { "InitColor" };
    public static readonly string[] PARAM_COLORWHITE_DEPENDENCY = new string[] { "InitColor" };
    public static readonly string[] PARAM_COLORT_DEPENDENCY = new string[] { "InitColor" };
    public static readonly string[] PARAM_COLORHUE_DEPENDENCY = new string[] { "InitColor" };
    public static readonly string[] PARAM_ECGTYPE_DEPENDENCY = new string[] { "ImagePath", "HasCentralBattery" };
    public static readonly string[] PARAM_EMCBAT_DEPENDENCY = new string[] { "HasCentralBattery" };
    public static readonly string[] PARAM_NO_DEPENDENCY = new string[] { };

    private Dictionary<string, ParameterInstanceRef> mPropertyMap;
    private Trace mTrace = new Trace("DcaApp", "ETSParameters", true);

    public delegate void PropertyChangedEventHandler(object sender, ValueChangedEventArgs e);

    public event PropertyChangedEventHandler OnPropertyChanged;

    public ETSParameters()
    {
      mPropertyMap = new Dictionary<string, ParameterInstanceRef>();
    }

    /// <summary>
    /// The first parameter stored under a name wins. A later one with the same name is neither
    /// stored nor subscribed, and the one already stored is returned instead. A newly stored
    /// parameter gives null.
    /// </summary>
    public ParameterInstanceRef Add(string theName, ParameterInstanceRef theParameter)
    {
      ParameterInstanceRef lExistingParam = null;
      // An empty or null name falls back to the name taken from the parameter. The key is stored
      // exactly as given, and the indexer lower-cases its key, so a mixed-case name here can never
      // be read back.
      var lParamName = string.IsNullOrEmpty(theName) ? Utils.ExtractParamName(theParameter) : theName;
      if (mPropertyMap.ContainsKey(lParamName))
      {
        // The trace is written only when both UniqueIds differ in the part before their last '-'.
        // For example, "A-B-1" and "A-B-2" both give "A-B", so that duplicate is dropped silently.
        // A UniqueId with no '-' makes Substring throw ArgumentOutOfRangeException.
        if ((mPropertyMap.TryGetValue(lParamName, out lExistingParam)) && (lExistingParam != theParameter) && ((theParameter.UniqueId.Substring(0, theParameter.UniqueId.LastIndexOf('-'))) != (lExistingParam.UniqueId.Substring(0, lExistingParam.UniqueId.LastIndexOf('-')))))
          mTrace.WriteLine(string.Format(XmlLangDictionary.Get("ERR_PARAM_EXISTS", "Internal error: Parameter {0} already exists {1}/{2}."), lParamName, lExistingParam.UniqueId, theParameter.UniqueId));
      }
      else
      {
        mPropertyMap.Add(lParamName, theParameter);
        // Only stored parameters are subscribed, so Clear detaches exactly the handlers attached
        // here.
        theParameter.PropertyChanged += Value_PropertyChanged;
      }
      return (lExistingParam);
    }

    public int Count { get { return (mPropertyMap.Count); } }

    public ParameterInstanceRef this[string theName]
    {
      get
      {
        if (!string.IsNullOrEmpty(theName))
        {
          // A null or empty name gives null rather than throwing, and so does an unknown name.
          if (mPropertyMap.TryGetValue(theName.ToLower(), out ParameterInstanceRef lParam))
            return lParam;
        }
        return (null);
      }
      set
      {
        // The setter cannot replace an existing entry. When the name is taken, the assigned value
        // is dropped.
        ParameterInstanceRef lExistingParam = Add(theName, value);
        if (lExistingParam is object)
        {
          // Not supported !
        }
      }
    }

    public void Clear()
    {
      // Handlers are detached before the map is emptied, so removed parameters no longer raise
      // OnPropertyChanged.
      foreach (ParameterInstanceRef lParam in mPropertyMap.Values)
      {
        lParam.PropertyChanged -= Value_PropertyChanged;
      }
      mPropertyMap.Clear();
    }

    /// <summary>
    /// Without subscribers nothing is looked up. A non-parameter sender falls back to looking up
    /// the changed property's name, lower-cased, as a key. When no entry matches, no event is
    /// raised.
    /// </summary>
    private void Value_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (OnPropertyChanged is object)
      {
        ParameterInstanceRef lParam = null;
        if (sender is ParameterInstanceRef)
        {
          lParam = sender as ParameterInstanceRef;
        }
        else if (!mPropertyMap.TryGetValue(e.PropertyName.ToLower(), out lParam))
          return;

        if (lParam is object)
          OnPropertyChanged.Invoke(this, new ValueChangedEventArgs(lParam));
      }
    }

    /// <summary>
    /// Matching is exact and case-sensitive against the NORM_ names. An unknown name gives an empty
    /// array, never null.
    /// </summary>
    public static IEnumerable<string> GetAffectedProperties(string theParameterName)
    {
      if (theParameterName == NORM_PARAM_NAME)
        return (PARAM_NAME_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_DESCRIPTION)
        return (PARAM_DESCRIPTION_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_CCT)
        return (PARAM_CCT_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_COLORX)
        return (PARAM_COLORX_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_COLORY)
        return (PARAM_COLORY_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_COLORRGB)
        return (PARAM_COLORRGB_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_COLORWHITE)
        return (PARAM_COLORWHITE_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_COLORT)
        return (PARAM_COLORT_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_COLORHUE)
        return (PARAM_COLORHUE_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_RGBINTYP)
        return (PARAM_RGBINTYP_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_RGBWINTYP)
        return (PARAM_RGBWINTYP_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_ECGTYPE)
        return (PARAM_ECGTYPE_DEPENDENCY);
      else if (theParameterName == NORM_PARAM_EMCBAT)
        return (PARAM_EMCBAT_DEPENDENCY);
      return (PARAM_NO_DEPENDENCY);
    }

    //----------------     Communication Structures    --------------------

    /// <summary>
    /// Command property definition (80.F6) - 3 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 3)]
    public struct CommandProp // 3 bytes !!
    {
      /// <summary>
      /// One byte per field, so the three fields fill the 3 bytes with no padding.
      /// </summary>
      public DeviceCommand Cmd;
      public byte Param1;
      public byte Param2;
    }

    /// <summary>
    /// Command Extended property definition (8E.F7) - 8 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8, Pack = 1)]
    public struct CommandExtProp
    {
      /// <summary>
      /// With Pack = 1 this is 1 + 4 (ColorProp) + 1 + 1 + 1 = 8 bytes.
      /// </summary>
      public DeviceExtCommand CmdFunc;
      public ColorProp ColorVal;
      public byte Target;
      public byte Index;
      public byte MembersHi;
    }

    /// <summary>
    /// Targets of CommandExtProp.Target
    /// </summary>
    public static class TargetMode
    {
      public const byte Template = 0;
      public const byte Ecg = 1;
      public const byte Group = 2;
    }

    /// <summary>
    /// Commission predefined sync structure (8A.FA)- 2 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 2)]
    public struct CommissionSync
    {
      public byte ShortAdr;
      public byte GroupIdx;
    }

    /// <summary>
    /// ECG property definition (8A.F3) - 4 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct EcgProp
    {
      public byte EcgType;
      public byte SubType;
      public byte GroupIndex;
      public byte EtsEcgIndex; // Bit 0x80 Installing
    }

    /// <summary>
    /// Easy Replacement response property definition (9E.F7) - 1 byte
    /// </summary>
    public enum EasyReplaceResponse : byte
    {
      OK = 0,
      NoEcgFailure = 0x7, // There is no ECG with a DALI error (recognized by a 'ECG OK flash')
      MultipleEcgFailures = 0x8, // There are more than one ECG with a DALI error
      NoNewEcgFound = 0x9, // The broadcast "read startup" reply was missing
      WrongEcgType = 0xa, // The installed ECG does not match the stored device type
      MultipleNewEcgs = 0xb // More than one broadcast "read startup" replies were received
    }

    /// <summary>
    /// DALI device types
    /// </summary>
    public enum DimmType : byte
    {
      Normal = 0, // used to be YES on v1.0
      LED = 1, // used to be NO on v1.0
      UserDefined = 2, // used to be UNDEFINED on v1.0
      DT8 = 3 // not supported on v1.0
    }

    /// <summary>
    /// ECG mode Property definition (60.F3) - 1 byte
    /// </summary>
    [Flags]
    public enum EcgModeFlags : byte
    {
      None = 0,
      Permanent = 0x01,
      Panik = 0x02,
      Testing = 0x04,
      BurnIn = 0x08,
      NightMode = 0x10,
      AutoSwitchOff = 0x20,
      StaircaseDisabled = 0x40
    }

    /// <summary>
    /// ECG alarm property definition (61.F3) - 1 byte
    /// </summary>
    [Flags]
    public enum EcgAlarmFlags : byte
    {
      NoAlarm = 0,
      LampError = 0x01, // also actions TestLamp,
      EcgError = 0x02,  // also action TestECG
      ConverterError = 0x04,
      LifeTimeExceeds = 0x08,
      ConverterSwitchOff = 0x80, // also action TestBallast
    }

    /// <summary>
    /// ECG status structure (6247/6448) - 5 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 5, Pack = 1)]
    public struct EcgStatusProp
    {
      /// <summary>
      /// Five one-byte fields, which matches Size = 5.
      /// </summary>
      public EcgModeFlags Mode;
      public EcgAlarmFlags Alarm;
      public byte DaliVal;
      public byte KnxVal;
      public DimmType DimmCurve;
    }

    /// <summary>
    /// Effect mode property definition (82.F7) - 1 byte
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    public struct EffectModeProp
    {
      public byte Mode;
    }

    /// <summary>
    /// Effect Step property definition (83.F7) - 10 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 10, Pack = 1)]
    public struct EffectStepProp
    {
      /// <summary>
      /// With Pack = 1 this is 3 bytes, then the 4-byte ColorVal, then 3 more bytes, 10 in all.
      /// </summary>
      public byte Index;
      public byte ItemIndex;
      public byte InitialVal;
      public ColorProp ColorVal;
      public byte Flags;      // bit 7(0x80)-Mode(rsvd), bit 6(Logarithmic) : bit 0-5 Transition curve
      public byte Delay;
      public byte FadeTime;   // [24-bit: (bit 16-23)<<16 | MilliSec<<8 ] [16-bit: (bit 8-15)<<8 | MilliSec]
    }

    /// <summary>
    /// Group mode property definition (61.F2) - 1 byte
    /// </summary>
    [Flags]
    public enum GroupMode : byte
    {
      Permanent = 0x01,
      Panik = 0x02,
      Reserved1 = 0x04,
      Reserved2 = 0x08,
      NightMode = 0x10,
      AutoSwitchOff = 0x20,
      Reserved3 = 0x40,
      LifeTimeExceeded = 0x80,
    }

    /// <summary>
    /// group Status property (63.F3) - 8 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8, Pack = 1)]
    public struct GroupStatus
    {
      /// <summary>
      /// 4 bytes, then two ushorts, giving 8 bytes with Pack = 1.
      /// </summary>
      public byte Mode;
      public byte DimmCurve;
      public byte DaliVal;
      public byte KnxVal;
      public ushort MinColorTemp;
      public ushort MaxColorTemp;
    }

    /// <summary>
    /// Scene assignment property definition (81.F7) - 1 byte
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    public struct SceneAssign
    {
      public byte FadeTime;
    }

    /// <summary>
    /// Scene item value property definition (81.7F/80.7F) - 8 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8, Pack = 1)]
    public struct SceneItemValue
    {
      /// <summary>
      /// 3 bytes, then the 4-byte ColorVal and Flags, 8 in all.
      /// </summary>
      public byte Index;
      public byte ItemIndex;
      public byte InitialVal;
      public ColorProp ColorVal;
      public byte Flags; // 0-ColorRGBW; 1-ColorXY; 2-ColorHSVW; 3-ColorTemp
    }

    /// <summary>
    /// ECG template property definition (83.F6)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 10)]
    public struct TemplateMembers
    {
      public byte[] Members;
    }

    /// <summary>
    /// ECG template property definition (84.F6/85.F6/86.F6/87.F6)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 10)]
    public struct TemplateProp
    {
      /// <summary>
      /// With Pack = 1 the 10 bytes are ID, FuncNumber, the 4-byte Value, FadeTime, WeekDays, HM
      /// and MM. Hour, Minute and Mode are packed into HM and MM.
      /// </summary>
      public byte ID;            // Byte 1: ID (1-6/'*')
      public byte FuncNumber;    // Byte 2: Function Number (0-49)
      public ColorProp Value;    // Byte 3-8 : ColorVal
      public byte FadeTime;      // Byte 9 : FadeTime Index
      public byte WeekDays;      // Byte 10 : Week Days [Sun : MSB-> Sat : LSB]
      public byte HM;            // All Daily, Weekend, MonFri
      public byte MM;            // All Daily, Weekend, MonFri

      public byte Hour    // Hour 0-23
      {
        get
        {
          // HM bits 0-4 hold the hour, and its bits 5-7 hold minute bits 3-5.
          return (byte)(HM & 0x1F);
        }
        set
        {
          // The minute bits in HM are kept. Values above 31 lose their upper bits.
          HM = (byte)((HM & 0xE0) | (value & 0x1F));
        }
      }

      public byte Minute  // Minutes 0-59
      {
        get
        {
          // The minute is 6 bits split across both bytes. For example, HM 0xA0 and MM 0x05 give
          // (0xA0 >> 2) | 5 = 40 | 5 = 45.
          return (byte)(((MM & 0x07) | ((HM & 0xE0) >> 2)));
        }

        set
        {
          // Setting 45 (0b101101) puts 0xA0 into the top of HM and 5 into MM bits 0-2. MM bits 3-5
          // are cleared, and the top 2 bits (Mode) are kept. Bits above 5 of the value are lost.
          HM = (byte)((HM & 0x1F) | (byte)((value << 2) & 0xE0));
          MM = (byte)((MM & 0xC0) | (value & 0x07));
        }
      }

      public byte Mode     // 0 = All Daily, 1 = One Shot, 2 = Weekend, 3 = Days
      {
        get
        {
          // Mode uses MM bits 6-7 and has the range 0-3.
          return (byte)((byte)(MM & 0xC0) >> 6);
        }
        set
        {
          MM = (byte)((MM & 0x3F) | ((value & 0x3) << 6));
        }
      }
    }

    /// <summary>
    /// Converter Machine Flags
    /// </summary>
    [Flags]
    public enum ConvMachineFlags : byte
    {
      None = 0,
      FT_Manual = 0x10,     // Manual mode
      DT_Manual = 0x20,     // Manual mode
      FT_Pending = 0x40,    // Request pending
      DT_Pending = 0x80,    // Request pending
    }

    /// <summary>
    /// Converter State Machine
    /// </summary>
    public enum ConvMachineState : byte
    {
      Unknown = 0x0,
      Normal = 0x1,         // Normal status
      Inhibit = 0x2,        // DALI Inhibit (Fast Stop)
      FixedInhibit = 0x3,   // DALI Fixed inhibit (no wake-up possible - Fast Stop)
      RestMode = 0x4,       // Rest Mode - no DALI communications
      Emergency = 0x5,      // Emergency mode (operation deactivated - gen. config.)
      ExtEmergency = 0x6,   // External Emergency mode (operation activated - group)
      FT_Running = 0x7,     // Function Test running
      DT_Running = 0x8,     // Duration Test running
    }

    /// <summary>
    /// Convert Status structure (6247/6448) - 5 byte
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 5, Pack = 1)]
    public struct ConvStatusProp
    {
      public byte StateMachine;   // Low part - 4 bits machine state (ConvMachineState), High part - 4 bits Manual&Pending flags (ConvMachineFlags)
      public byte EmergencyStatus;
      public byte EmergencyMode;
      public byte EmergencyFailure;
      public byte ConverterNum;
      /// <summary>
      /// State uses the low nibble and Flags the high nibble. Each setter keeps the other nibble.
      /// All ConvMachineFlags values lie in 0x10-0x80, so the mask keeps them.
      /// </summary>
      public ConvMachineState State { get => (ConvMachineState)(byte)(StateMachine & 0xF); set => StateMachine = (byte)((StateMachine & 0xF0) | ((byte)value & 0xF)); }
      public ConvMachineFlags Flags { get => (ConvMachineFlags)(byte)(StateMachine & 0xF0); set => StateMachine = (byte)(((byte)value & 0xF0) | (StateMachine & 0xF)); }
    }

    /// <summary>
    /// Device commands (60.F1) - see also CommandProp - 1 byte
    /// </summary>
    public enum DeviceCommand : byte
    {
      None = 0,
      NewInstallation = 0x1, // (Param1)
      PostInstallation = 0x2, // (Param1)
      Abort = 3,
      Blink = 0x4, // Param1 = No of blinks, Param2 = Blink time (see also KNX)
      AssignEcgGroup = 0x5, // (Param1)
      ApplySceneValue = 0x6, // (Param1)
      TestScene = 7, // (Param1)
      SetGroupValue = 8, // (Param1)
      SetAllEcg = 0xA, // Param1 = value, Param2 = bitmap (for testing level override)
      SetEcgValue = 0xB, // Param1 = ECG value, Param2 = EtsEcgIndex
      GetGroupValue = 0xC, // Param1 = Target for the KNX value [0=DT-DALI; 1=KNX-Value4only; 2= both DT-DALI and KNX]
      SwapEcgs = 0xE, // Param1 = ecgIndex1, Param2 = ecgIndex2
      StartStopEffect = 0xF, // Param1 = Start/Stop
      ResetRunHours = 0x10, // (Param1)
      StartStopBurnIn = 0x11, // Param1 = Start/Stop
      UpdateEffectTable = 0x12,
      EasyReplacement = 0x13, // (Param1) - See EasyReplaceResponse
      ConverterTest = 0x14, // Param1 = Function Test (1-6) or/and Duration Test (16-18)
      ShortDurationTest = 0x15, // (set by FT_Test_SDT)
      LongDurationTest = 0x16, // (set by   DT_Test_LDT)
      BatteryTest = 0x17, // (set by FT_Test_BAT)
      PluginSync = 0x18, // (Param1), Only for PluginSync mode
      SceneSync = 0x19, // (Param1), Only for SceneSync mode
      ResetDevice = 0x1A, // (Param1), 
      ColorSync = 0x1B, // (Param1)
      RemoveShortAdr = 0x1C, // (Param1), 
      ConverterInhibit = 0x1D, // (Param1), 0=Exit Sleep Mode, 1=Enter Sleep Mode
    }

    /// <summary>
    /// Extended device commands
    /// </summary>
    public enum DeviceExtCommand : byte
    {
      None = 0,
      SetValue = 1,
      SetMinValue = 2,
      SetMaxValue = 3,
      ColorTemp = 4,
      ColorXY = 5,
      ColorRGBW = 6,
      ColorRGB = 7,
      ColorHSV = 8,
      ColorHSVW = 9
    }

    /// <summary>
    /// ECG default property definition (86.F3/87.F3) - 8 bytes
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8, Pack = 1)]
    public struct EcgStaticProp
    {
      public byte LongAdr2;
      public byte LongAdr1;
      public byte LongAdr0; // long address
      public byte MinValue; // Minimum Level (1-255 Steps)
      public ushort MinColorTemp; // Minimum color temperature (1000-20000)
      public ushort MaxColorTemp; // Maximum color temperature (1000-20000)

      /// <summary>
      /// This is a 24-bit address with its most significant byte first. For example, 0x123456 gives
      /// LongAdr2 0x12, LongAdr1 0x34, LongAdr0 0x56. Bits above 23 are dropped.
      /// </summary>
      public int LongAdr { get => ((LongAdr2 << 16) | (LongAdr1 << 8) | LongAdr0); set { LongAdr2 = (byte)((value >> 16) & 0xFF); LongAdr1 = (byte)((value >> 8) & 0xFF); LongAdr0 = (byte)(value & 0xFF); } }
    }

    [StructLayout(LayoutKind.Explicit, Size = 4)]
    public struct ColorProp
    {
      /// <summary>
      /// All members overlay the same 4 bytes. Writing one overwrites the others: Scale is byte 0,
      /// and Temperature is bytes 0-1.
      /// </summary>
      [FieldOffset(0)]
      public ColorRGBW RGBW;
      [FieldOffset(0)]
      public ColorXY XY;
      [FieldOffset(0)]
      public ColorHSVW HSVW;
      [FieldOffset(0)]
      public ushort Temperature;
      [FieldOffset(0)]
      public byte Scale;
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct ColorRGBW
    {
      public byte R;
      public byte G;
      public byte B;
      public byte W;
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct ColorXY
    {
      public ushort X;
      public ushort Y;
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct ColorHSVW
    {
      public byte H;
      public byte S;
      public byte V;
      public byte W;
      /// <summary>
      /// Maps degrees 0-360 onto the byte H, clamped to 360, with truncation. Setting 180 gives H =
      /// 127, and reading it back gives 179, so the value does not round-trip exactly.
      /// </summary>
      public ushort Hue { get => (ushort)((H / 255f) * 360f); set { if (value > 360) value = 360; H = (byte)((value / 360f) * 255f); } }

    }
  }
}
