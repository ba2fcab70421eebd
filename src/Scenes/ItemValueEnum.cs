/*
 * Lists the percentages an item value may take. It has every step from 0 to 10 and then steps of
 * five up to 100. Each member's integer equals its percentage, and its Description is the display
 * text. EnumUnitTypeConverter and the "%" unit attribute handle conversion for display.
 */
using System.ComponentModel;

namespace Dalie64.DcaApp.Scenes
{
   /// <summary>
   /// Item values
   /// </summary>
   [TypeConverter(typeof(Dalie64.DcaApp.Converters.EnumUnitTypeConverter))]
   [EnumUnit("%")]
   public enum ItemValueEnum
   {
      /// <summary>
      /// The underlying number is the percentage itself. A value between listed steps, such as 12,
      /// cast from int, gives an unnamed value.
      /// </summary>
      [Description("0%")]
      Percent0 = 0,
      [Description("1%")]
      Percent1 = 1,
      [Description("2%")]
      Percent2 = 2,
      [Description("3%")]
      Percent3 = 3,
      [Description("4%")]
      Percent4 = 4,
      [Description("5%")]
      Percent5 = 5,
      [Description("6%")]
      Percent6 = 6,
      [Description("7%")]
      Percent7 = 7,
      [Description("8%")]
      Percent8 = 8,
      [Description("9%")]
      Percent9 = 9,
      [Description("10%")]
      Percent10 = 10,
      /// <summary>
      /// Above 10, only multiples of five are named.
      /// </summary>
      [Description("15%")]
      Percent15 = 15,
      [Description("20%")]
      Percent20 = 20,
      [Description("25%")]
      Percent25 = 25,
      [Description("30%")]
      Percent30 = 30,
      [Description("35%")]
      Percent35 = 35,
      [Description("40%")]
      Percent40 = 40,
      [Description("45%")]
      Percent45 = 45,
      [Description("50%")]
      Percent50 = 50,
      [Description("55%")]
      Percent55 = 55,
      [Description("60%")]
      Percent60 = 60,
      [Description("65%")]
      Percent65 = 65,
      [Description("70%")]
      Percent70 = 70,
      [Description("75%")]
      Percent75 = 75,
      [Description("80%")]
      Percent80 = 80,
      [Description("85%")]
      Percent85 = 85,
      [Description("90%")]
      Percent90 = 90,
      [Description("95%")]
      Percent95 = 95,
      [Description("100%")]
      Percent100 = 100,
   }
}
