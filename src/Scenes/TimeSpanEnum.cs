/*
 * Enumerates scene time spans in seconds. It names 0, each second from 5 to 10, and then every ten
 * seconds up to 200. Each member's integer equals its number of seconds. Its Description is the
 * label shown through EnumDescriptionTypeConverter.
 */
namespace Dalie64.DcaApp.Scenes
{

   /// <summary>
   /// Describes the individual scene time spans
   /// </summary>
   [System.ComponentModel.TypeConverter(typeof(Dalie64.DcaApp.Converters.EnumDescriptionTypeConverter))]
   public enum TimeSpanEnum
   {
      /// <summary>
      /// Zero is the only span below five seconds; 1 to 4 have no member.
      /// </summary>
      [System.ComponentModel.Description("0s")]
      TimeSpan0 = 0,
      [System.ComponentModel.Description("5s")]
      TimeSpan5 = 5,
      [System.ComponentModel.Description("6s")]
      TimeSpan6 = 6,
      [System.ComponentModel.Description("7s")]
      TimeSpan7 = 7,
      [System.ComponentModel.Description("8s")]
      TimeSpan8 = 8,
      [System.ComponentModel.Description("9s")]
      TimeSpan9 = 9,
      [System.ComponentModel.Description("10s")]
      TimeSpan10 = 10,
      /// <summary>
      /// From here the spacing is ten seconds.
      /// </summary>
      [System.ComponentModel.Description("20s")]
      TimeSpan20 = 20,
      [System.ComponentModel.Description("30s")]
      TimeSpan30 = 30,
      [System.ComponentModel.Description("40s")]
      TimeSpan40 = 40,
      [System.ComponentModel.Description("50s")]
      TimeSpan50 = 50,
      [System.ComponentModel.Description("60s")]
      TimeSpan60 = 60,
      [System.ComponentModel.Description("70s")]
      TimeSpan70 = 70,
      [System.ComponentModel.Description("80s")]
      TimeSpan80 = 80,
      [System.ComponentModel.Description("90s")]
      TimeSpan90 = 90,
      [System.ComponentModel.Description("100s")]
      TimeSpan100 = 100,
      [System.ComponentModel.Description("110s")]
      TimeSpan110 = 110,
      [System.ComponentModel.Description("120s")]
      TimeSpan120 = 120,
      [System.ComponentModel.Description("130s")]
      TimeSpan130 = 130,
      [System.ComponentModel.Description("140s")]
      TimeSpan140 = 140,
      [System.ComponentModel.Description("150s")]
      TimeSpan150 = 150,
      [System.ComponentModel.Description("160s")]
      TimeSpan160 = 160,
      [System.ComponentModel.Description("170s")]
      TimeSpan170 = 170,
      [System.ComponentModel.Description("180s")]
      TimeSpan180 = 180,
      [System.ComponentModel.Description("190s")]
      TimeSpan190 = 190,
      /// <summary>
      /// The steps from 10 to 200 match ValueFadeIn's labels, but here the value is the seconds,
      /// while ValueFadeIn stores a step code.
      /// </summary>
      [System.ComponentModel.Description("200s")]
      TimeSpan200 = 200,
   }
}
