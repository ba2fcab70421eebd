/*
 * Defines the settings types for templates and effects. Weekdays is a flag set with one bit per
 * day, starting with Monday. The two fade-time enums store device codes rather than seconds, and
 * their labels come from Description attributes. TplMode and TplFunc select how a template is
 * enabled and what it sets. TplFadeIn overlays the colour and value fade times in the same
 * storage, so one stored number is read through whichever field applies.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dalie64.DcaApp.Templates
{
   /// <summary>
   /// Weekdays
   /// </summary>
   [Flags]
   public enum Weekdays
   {
      /// <summary>
      /// Days combine by OR: Monday | Friday is 0x11.
      /// </summary>
      Never = 0,
      Monday = 0b_0000_0001,
      Tuesday = 0b_0000_0010,
      Wednesday = 0b_0000_0100,
      Thursday = 0b_0000_1000,
      Friday = 0b_0001_0000,
      Saturday = 0b_0010_0000,
      Sunday = 0b_0100_0000,
      /// <summary>
      /// All is the OR of the seven day bits (0x7F), so (days &amp; All) == All holds only when
      /// every day is set.
      /// </summary>
      All = 0b_0111_1111,
   }

   #region Effect

   /// <summary>
   /// Colour fade times
   /// </summary>
   [TypeConverter(typeof(Dalie64.DcaApp.Converters.EnumDescriptionTypeConverter))]
   public enum ColourFadeIn
   {
      /// <summary>
      /// Values are codes, not seconds: 5s is 7 and 10s is 9. Codes 1 to 6, 8, 0xa and 0xd have no
      /// member.
      /// </summary>
      [Description("1s")]
      CFadeIn1 = 0x0,
      [Description("5s")]
      CFadeIn5 = 0x7,
      [Description("10s")]
      CFadeIn10 = 0x9,
      [Description("20s")]
      CFadeIn20 = 0xb,
      [Description("30s")]
      CFadeIn30 = 0xc,
      [Description("60s")]
      CFadeIn60 = 0xe,
      [Description("90s")]
      CFadeIn90 = 0xf,
   }

   /// <summary>
   /// Value fade times
   /// </summary>
   [TypeConverter(typeof(Dalie64.DcaApp.Converters.EnumDescriptionTypeConverter))]
   public enum ValueFadeIn
   {
      /// <summary>
      /// A code counts ten-second steps: code n means n × 10 s, so 0x14 (20) is 200s.
      /// </summary>
      [Description("0s")]
      VFadeIn0 = 0x0,
      [Description("10s")]
      VFadeIn10 = 0x1,
      [Description("20s")]
      VFadeIn20 = 0x2,
      [Description("30s")]
      VFadeIn30 = 0x3,
      [Description("40s")]
      VFadeIn40 = 0x4,
      [Description("50s")]
      VFadeIn50 = 0x5,
      [Description("60s")]
      VFadeIn60 = 0x6,
      [Description("70s")]
      VFadeIn70 = 0x7,
      [Description("80s")]
      VFadeIn80 = 0x8,
      [Description("90s")]
      VFadeIn90 = 0x9,
      [Description("100s")]
      VFadeIn100 = 0xa,
      [Description("110s")]
      VFadeIn110 = 0xb,
      [Description("120s")]
      VFadeIn120 = 0xc,
      [Description("130s")]
      VFadeIn130 = 0xd,
      [Description("140s")]
      VFadeIn140 = 0xe,
      [Description("150s")]
      VFadeIn150 = 0xf,
      [Description("160s")]
      VFadeIn160 = 0x10,
      [Description("170s")]
      VFadeIn170 = 0x11,
      [Description("180s")]
      VFadeIn180 = 0x12,
      [Description("190s")]
      VFadeIn190 = 0x13,
      [Description("200s")]
      VFadeIn200 = 0x14,
   }

   /// <summary>
   /// Template modes
   /// </summary>
   [TypeConverter(typeof(Dalie64.DcaApp.Converters.EnumDescriptionTypeConverter))]
   public enum TplMode
   {
      [Description("Disable Template")]
      Disabled = 0x0,
      [Description("Enable Template")]
      Enabled = 0x1,
      /// <summary>
      /// Controlled hands the template to an effect object instead of switching it directly on or
      /// off.
      /// </summary>
      [Description("Template controlled by effect object")]
      Controlled = 0x2,
   }

   /// <summary>
   /// Template functions
   /// </summary>
   [TypeConverter(typeof(Dalie64.DcaApp.Converters.EnumDescriptionTypeConverter))]
   public enum TplFunc
   {
      /// <summary>
      /// The colour functions name the same models as ColorValueType. They are numbered in sequence
      /// rather than as bit flags, so they can't be combined.
      /// </summary>
      [Description("None")]
      None = 0,
      [Description("Set Value")]
      SetValue = 1,
      [Description("Min Value")]
      SetMinValue = 2,
      [Description("Max Value")]
      SetMaxValue = 3,
      [Description("Colour Temperature")]
      ColourTemp = 4,
      [Description("Colour XY")]
      ColourXY = 5,
      [Description("Colour RGBW")]
      ColourRGBW = 6,
      [Description("Colour RGB")]
      ColourRGB = 7,
      [Description("Colour HSV")]
      ColourHSV = 8,
      [Description("Colour HSVW")]
      ColourHSVW = 9,
   }

   /// <summary>
   /// Animation fade times union
   /// </summary>
   [StructLayout(LayoutKind.Explicit)]
   public struct TplFadeIn
   {
      /// <summary>
      /// Both fields start at offset 0 and share storage. Setting CFadeTime to CFadeIn10 (9) makes
      /// VFadeTime read VFadeIn90 (9), so only the field matching the template's function should be
      /// read.
      /// </summary>
      [FieldOffset(0)]
      public ColourFadeIn CFadeTime;
      [FieldOffset(0)]
      public ValueFadeIn VFadeTime;
   }

   #endregion
}
