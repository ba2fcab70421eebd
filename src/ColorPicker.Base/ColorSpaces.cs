/*
 * Converts System.Drawing colours to and from HSB, HSL, CMYK, XYZ and its chromaticity forms, and
 * also handles colour temperature and a light-or-dark contrast choice. The public static methods
 * on ColorSpaces are the entry points, and most of them hand off to the nested converter classes,
 * which fill the nested value structs through ref parameters. Every float component of those
 * structs is clamped into 0..1 by its setter. As a result, hue is carried as a fraction of a full
 * turn, and out-of-range results are pinned rather than rejected. The Set and Scale helpers all
 * round-trip through HSB: convert, change one component, then convert back.
 */
using System;
using System.Drawing;

namespace ColorPicker.Base
{
  /// <summary>
  /// Static-only container: the private constructor blocks instances, and every member is static or
  /// a nested type.
  /// </summary>
  public class ColorSpaces
  {
    private ColorSpaces()
    {
    }

    /// <summary>
    /// Replaces the HSB brightness (clamped to 0..1 by the setter) and converts back. Example: pure
    /// red (255,0,0) becomes H 0, S 1, B 1. With brightness 0.5, sector 0 of HsvConverter.ToColor
    /// yields v = 127.5 and t = p = 0, and Round turns that into (128,0,0).
    /// </summary>
    public static Color SetBrightness(Color c, float brightness)
    {
      var hsb = ColorSpaces.ColorToHSB(c);
      hsb.B = brightness;
      return ColorSpaces.HSB_ToColor(hsb);
    }

    /// <summary>
    /// Multiplies brightness, and the setter clamps the product. A factor above 1 cannot brighten a
    /// colour whose brightness is already 1, and a negative factor gives black.
    /// </summary>
    public static Color ScaleBrightness(Color c, float theScale)
    {
      var hsb = ColorSpaces.ColorToHSB(c);
      hsb.B = hsb.B * theScale;
      return ColorSpaces.HSB_ToColor(hsb);
    }

    /// <summary>
    /// Saturation is clamped to 0..1, and 0 yields a grey at the original brightness.
    /// </summary>
    public static Color SetSaturation(Color c, float Saturation)
    {
      var hsb = ColorSpaces.ColorToHSB(c);
      hsb.S = Saturation;
      return ColorSpaces.HSB_ToColor(hsb);
    }

    public static Color ScaleSaturation(Color c, float theScale)
    {
      var hsb = ColorSpaces.ColorToHSB(c);
      hsb.S = hsb.S * theScale;
      return ColorSpaces.HSB_ToColor(hsb);
    }

    /// <summary>
    /// Hue here is a fraction of a full turn, not degrees. For example, 0.5 gives cyan, while 180
    /// clamps to 1, which HsvConverter renders like 0 (red).
    /// </summary>
    public static Color SetHue(Color c, float Hue)
    {
      var hsb = ColorSpaces.ColorToHSB(c);
      hsb.H = Hue;
      return ColorSpaces.HSB_ToColor(hsb);
    }

    /// <summary>
    /// The product is clamped to 1 rather than wrapping around the wheel, so overshooting factors
    /// all end on red.
    /// </summary>
    public static Color ScaleHue(Color c, float theScale)
    {
      var hsb = ColorSpaces.ColorToHSB(c);
      hsb.H = hsb.H * theScale;
      return ColorSpaces.HSB_ToColor(hsb);
    }

    /// <summary>
    /// Returns near-white (250,250,250) for dark inputs and near-black (5,5,5) for light ones,
    /// based on weighted luminance. Example: pure blue has luminance 0.114 × 255 ≈ 29, so 1 −
    /// 29/255 ≈ 0.89 ≥ 0.5 and the result is near-white. White gives 0 and therefore near-black. A
    /// luminance of exactly 127.5 still picks near-white.
    /// </summary>
    public static Color ContrastColor(Color color)
    {
      var luminance = color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
      var val = 1.0 - luminance / byte.MaxValue >= 0.5 ? 250 : 5;
      return Color.FromArgb(val, val, val);
    }

    public static Color HSL_ToColor(ColorSpaces.HSL theItem)
    {
      return ColorSpaces.HslConverter.ToColor(theItem);
    }

    /// <summary>
    /// The converter writes H, S and L on every path, so a default HSL filled through ref is
    /// complete on return.
    /// </summary>
    public static ColorSpaces.HSL ColorToHSL(Color theColor)
    {
      var theItem = new ColorSpaces.HSL();
      ColorSpaces.HslConverter.ToColorSpace(theColor, ref theItem);
      return theItem;
    }

    public static ColorSpaces.HSB ColorToHSB(Color theColor)
    {
      return ColorSpaces.ColorToHSB(theColor, (byte)0);
    }

    /// <summary>
    /// W is set before conversion and HsvConverter never touches it, so it survives unchanged. No
    /// colour math in this class reads it.
    /// </summary>
    public static ColorSpaces.HSB ColorToHSB(Color theColor, byte theWhiteValue)
    {
      var theItem = new ColorSpaces.HSB();
      theItem.W = theWhiteValue;
      ColorSpaces.HsvConverter.ToColorSpace(theColor, ref theItem);
      return theItem;
    }

    /// <summary>
    /// Throws a plain Exception if any component is outside the accepted range; otherwise it
    /// delegates to HsvConverter.ToColor.
    /// </summary>
    public static Color HSB_ToColor(ColorSpaces.HSB theColor)
    {
      if ((double)theColor.H < 0.0 || (double)theColor.S < 0.0 || ((double)theColor.B < 0.0 || (double)theColor.H > 360.0) || ((double)theColor.S > 1.0 || (double)theColor.B > 1.0))
        throw new Exception("Illegal Argument.");
      return ColorSpaces.HsvConverter.ToColor(theColor);
    }

    /// <summary>
    /// Converts by formula, without going through RGB: L = B(1 − S/2) and S_L = B·S / (1 − |2L −
    /// 1|). Saturation is forced to 0 at L = 0 or 1, where that denominator is zero. Example: B 1,
    /// S 1 gives L 0.5, S_L 1. B 1, S 0 gives L 1, S_L 0.
    /// </summary>
    public static ColorSpaces.HSL HSB_ToHSL(ColorSpaces.HSB theItem)
    {
      var hsl = new ColorSpaces.HSL();
      hsl.H = theItem.H;
      hsl.S = 0.0f;
      hsl.L = (float)(0.5 * (double)theItem.B * (2.0 - (double)theItem.S));
      hsl.S = (double)hsl.L == 0.0 || (double)hsl.L == 1.0 ? 0.0f : (float)((double)theItem.B * (double)theItem.S / (1.0 - (double)Math.Abs(2f *hsl.L - 1)));
      return hsl;
    }

    /// <summary>
    /// Reverses HSB_ToHSL. It first computes B = L + S·min(L, 1 − L), written using |2L − 1|, then
    /// S_B = 2(1 − L/B). Black (B = 0) gets saturation 0 to avoid dividing by zero. Example: L
    /// 0.25, S 1 gives B 0.5 and S_B 1.
    /// </summary>
    public static ColorSpaces.HSB HSL_ToHSB(ColorSpaces.HSL theItem)
    {
      var hsb = new ColorSpaces.HSB();
      hsb.H = theItem.H;
      hsb.S = 0.0f;
      hsb.B = (float)(theItem.L + 0.5 * (double)theItem.S * (1.0 - (double)Math.Abs(2f * theItem.L -1)));
      hsb.S = (double)hsb.B == 0.0 ? 0.0f : (float)(2.0 * (1.0 -theItem.L / hsb.B));
      return hsb;
    }

    /// <summary>
    /// Each of C, M and Y is the byte complement of its channel over 255, that is (255 −
    /// channel)/255, and K is the smallest of the three. C, M and Y are not reduced by K, so they
    /// carry the full amount on their own, and CMYK_ToColor can ignore K. Example: (255,128,0)
    /// gives C 0, M ≈ 0.498, Y 1, K 0. Mid-grey (128,128,128) gives C = M = Y = K ≈ 0.498.
    /// </summary>
    public static ColorSpaces.CMYK ColorToCMYK(Color c)
    {
      var cmyk = new ColorSpaces.CMYK();
      var k = 1f;
      cmyk.C = (float)((byte) ~c.R) / byte.MaxValue;
      if ((double) k > (double)cmyk.C)
        k = cmyk.C;
      cmyk.M = (float)((byte) ~c.G) / byte.MaxValue;
      if ((double) k > (double)cmyk.M)
        k = cmyk.M;
      cmyk.Y = (float)((byte) ~c.B) / byte.MaxValue;
      if ((double) k > (double)cmyk.Y)
        k = cmyk.Y;
      if ((double) k > 0.0)
        cmyk.K = k;
      return cmyk;
    }

    /// <summary>
    /// Reads only C, M and Y, matching how ColorToCMYK fills them. Example: 0.498 in each gives 255
    /// − 127 = 128 per channel, which restores mid-grey.
    /// </summary>
    public static Color CMYK_ToColor(ColorSpaces.CMYK theCMYK)
    {
      var r = (255f - 255f * theCMYK.C).Round();
      var g = (255f - 255f * theCMYK.M).Round();
      var b = (255f - 255f * theCMYK.Y).Round();
      return Color.FromArgb(r, g, b);
    }

    /// <summary>
    /// Clamps the input to the ColorValue temperature limits and divides it by 100. It then
    /// evaluates a separate piecewise logarithmic fit for each channel and clamps each result to
    /// 0..255. The split at 66 decides which branch each channel takes. Example: 6500 gives temp
    /// 65, so red is 255, green ≈ 249.6 rounds to 250, and blue ≈ 254.3 rounds to 254.
    /// </summary>
    public static Color Temperature_ToColor(int theTemperature)
    {
      if (theTemperature < ColorValue.MIN_TEMPERATURE)
        theTemperature = ColorValue.MIN_TEMPERATURE;
      else if (theTemperature > ColorValue.MAX_TEMPERATURE)
        theTemperature = ColorValue.MAX_TEMPERATURE;
      var temp = theTemperature / 100.0;
      double red;
      if (temp < 66.0)
      {
        // Below 66, red stays full. From 66 upward it follows a log curve in temp − 55.
        red = byte.MaxValue;
      }
      else
      {
        var x = temp - 55.0;
        red = 351.97690566805693 + 0.114206453784165 * x - 40.25366309332127 * Math.Log(x);
        if (red < 0.0)
          red = 0.0;
        if (red > byte.MaxValue)
          red = byte.MaxValue;
      }
      double green;
      if (temp < 66.0)
      {
        var x = temp - 2.0;
        green = -155.25485562709179 - 0.44596950469579133 * x + 104.49216199393888 * Math.Log(x);
        if (green < 0.0)
          green = 0.0;
        if (green > byte.MaxValue)
          green = byte.MaxValue;
      }
      else
      {
        var x = temp - 50.0;
        green = 325.4494125711974 + 0.07943456536662342 * x - 28.0852963507957 * Math.Log(x);
        if (green < 0.0)
          green = 0.0;
        if (green > byte.MaxValue)
          green = byte.MaxValue;
      }
      double blue;
      // Blue is full from 66 upward and zero at or below 20. In between it follows a log curve in
      // temp − 10, whose argument is therefore always above 10.
      if (temp >= 66.0)
      {
        blue = byte.MaxValue;
      }
      else if (temp <= 20.0)
      {
        blue = 0.0;
      }
      else
      {
        var x = temp - 10.0;
        blue = -254.76935184120902 + 0.8274096064007395 * x + 115.67994401066147 * Math.Log(x);
        if (blue < 0.0)
          blue = 0.0;
        if (blue > byte.MaxValue)
          blue = byte.MaxValue;
      }
      // Each channel is narrowed to float and rounded by the Round extension.
      return Color.FromArgb(((float)red).Round(), ((float)green).Round(), ((float)blue).Round());
    }

    /// <summary>
    /// Matches the input's blue-to-red ratio against colours from Temperature_ToColor by bisection
    /// over 1000..10000; this range does not depend on the ColorValue limits. Green plays no part.
    /// At each midpoint, a candidate ratio at or above the target moves the upper bound down;
    /// otherwise the lower bound moves up. A 9000-wide range with 0.4 precision needs about 15
    /// halvings (9000 / 2^15 ≈ 0.27).
    /// </summary>
    public static int ColorToTemperature(Color theColor)
    {
      float previous = 0.0f;
      float temperature = 0.0f;
      var precision = 0.4f;
      var lower = 1000f;
      var upper = 10000f;
      // A zero red channel counts as 1, so neither ratio divides by zero. Example: black has a
      // target ratio of 0. Every candidate ratio is at least 0, so only the upper bound moves and
      // the result settles near 1000.
      var targetRed = theColor.R == (byte)0 ? (byte)1 : theColor.R;
      while ((double)upper - (double)lower > (double)precision)
      {
        // The midpoint is truncated to int before its colour is generated. The last midpoint, not
        // either bound, is what gets rounded and returned.
        temperature = (float)(((double)upper + (double)lower) * 0.5);
        // If float precision makes the midpoint repeat, the loop stops instead of spinning.
        if ((double)previous != (double)temperature)
        {
          var color = ColorSpaces.Temperature_ToColor((int)temperature);
          var red = color.R == (byte)0 ? (byte)1 : color.R;
          if ((double)color.B / red >= (double)theColor.B / targetRed)
          {
            if ((double)temperature >= (double)lower)
              upper = temperature;
            else
              lower = temperature;
          }
          else if ((double)temperature <= (double)upper)
            lower = temperature;
          else
            upper = temperature;
          previous = temperature;
        }
        else
          break;
      }
      return temperature.Round();
    }

    /// <summary>
    /// Float maximum and minimum, used by the HSL and HSV converters to find the channel extremes.
    /// </summary>
    private static float Max(float a, float b)
    {
      if ((double)a > (double)b)
        return a;
      return b;
    }

    private static float Min(float a, float b)
    {
      if ((double)a < (double)b)
        return a;
      return b;
    }

    /// <summary>
    /// Converts between RGB and XYZ through a linearising curve and fixed 3×3 matrices, and also
    /// offers routes through chromaticity pairs. Every result lands in a struct whose setters clamp
    /// to 0..1.
    /// </summary>
    internal static class XyzConverter
    {
      public static ColorSpaces.XYZ WhiteReference
      {
        get;
        private set;
      }

      /// <summary>
      /// Runs once before the class is first used and sets each WhiteReference component to 1.
      /// </summary>
      static XyzConverter()
      {
        ColorSpaces.XyzConverter.WhiteReference = new ColorSpaces.XYZ()
        {
          X = 1f,
          Y = 1f,
          Z = 1f
        };
      }

      /// <summary>
      /// Cube root computed as a power of one third. Math.Pow returns NaN for a negative base, so
      /// only non-negative n gives a real result.
      /// </summary>
      internal static float CubicRoot(float n)
      {
        return (float)Math.Pow(n, 0.333333343267441);
      }

      /// <summary>
      /// Scales each channel to 0..1, removes the transfer curve with PivotRgb, then applies the
      /// matrix. Black maps to (0,0,0). White gives Y = 0.2126 + 0.7152 + 0.0722 = 1.
      /// </summary>
      internal static void ToColorSpace(Color color, ref ColorSpaces.XYZ item)
      {
        var r = ColorSpaces.XyzConverter.PivotRgb(color.R / (float)byte.MaxValue);
        var g = ColorSpaces.XyzConverter.PivotRgb(color.G / (float)byte.MaxValue);
        var b = ColorSpaces.XyzConverter.PivotRgb(color.B / (float)byte.MaxValue);
        item.X = (float)((double)r * 0.412400001287461 + (double)g * 0.357600003480911 + (double)b * 0.180499997735023);
        item.Y = (float)((double)r * 0.212599992752075 + (double)g * 0.715200006961823 + (double)b * 0.0722000002861023);
        item.Z = (float)((double)r * 0.0193000007420778 + (double)g * 0.119200003147125 + (double)b * 0.949500024318695);
      }

      /// <summary>
      /// Divides X and Y by X + Y + Z. When that sum is within 0.0001 of zero, the pair is set to
      /// (0,0) instead.
      /// </summary>
      internal static void ToColorSpace(Color color, ref ColorSpaces.XY item)
      {
        var theItem = new ColorSpaces.XYZ();
        ColorSpaces.XyzConverter.ToColorSpace(color, ref theItem);
        item.X = theItem.IsNull() ? 0.0f : theItem.X / theItem.Sum();
        item.Y = theItem.IsNull() ? 0.0f : theItem.Y / theItem.Sum();
      }

      /// <summary>
      /// Goes through XY.ToXYZ, which fixes luminance at 1, so only chromaticity carries over.
      /// </summary>
      internal static Color ToColor(ColorSpaces.XY theXY)
      {
        return ColorSpaces.XyzConverter.ToColor(theXY.ToXYZ());
      }

      /// <summary>
      /// Passes the second Y component as chromaticity y and the first as brightness, which matches
      /// how YxyConverter fills the struct.
      /// </summary>
      internal static Color ToColor(ColorSpaces.YXY theXY)
      {
        return ColorSpaces.XyzConverter.ToColor(theXY.X, theXY.Y2, theXY.Y1);
      }

      internal static Color ToColor(float theX, float theY)
      {
        ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
        return ColorSpaces.XyzConverter.ToColor(xyz.InitWithGamut(theX, theY, 1f));
      }

      internal static Color ToColor(float theX, float theY, float theBrightness)
      {
        ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
        return ColorSpaces.XyzConverter.ToColor(xyz.InitWithGamut(theX, theY, theBrightness));
      }

      /// <summary>
      /// Multiplies XYZ by the inverse matrix to get linear RGB, then applies the piecewise curve
      /// that undoes PivotRgb: a linear segment near zero and a power curve above it. Negative
      /// linear values become 0 first, so Math.Pow never sees a negative base.
      /// </summary>
      internal static Color ToColor(ColorSpaces.XYZ item)
      {
        var x = item.X;
        var y = item.Y;
        var z = item.Z;
        var linearR = (float)((double)x * 3.24060010910034 + (double)y * -1.53720003366470 + (double)z * -0.498599988222122);
        var linearG = (float)((double)x * -0.968899965286255 + (double)y * 1.87579998970032 + (double)z * 0.0414999984204769);
        var linearB = (float)((double)x * 0.0557000003755093 + (double)y * -0.203999999165535 + (double)z * 1.05700004100800);
        var r = (double)linearR <= 0.0 ? 0.0f : ((double)linearR > 0.00313079985231161 ? (float)(1.05499994754791 * (double)Math.Pow(linearR, 0.416666656732559) - 0.0549999997019768) : 12.9200000762939f * linearR);
        var g = (double)linearG <= 0.0 ? 0.0f : ((double)linearG > 0.00313079985231161 ? (float)(1.05499994754791 * (double)Math.Pow(linearG, 0.416666656732559) - 0.0549999997019768) : 12.9200000762939f * linearG);
        var b = (double)linearB <= 0.0 ? 0.0f : ((double)linearB > 0.00313079985231161 ? (float)(1.05499994754791 * (double)Math.Pow(linearB, 0.416666656732559) - 0.0549999997019768) : 12.9200000762939f * linearB);
        return Color.FromArgb(ColorSpaces.XyzConverter.ToRgbRange(r), ColorSpaces.XyzConverter.ToRgbRange(g), ColorSpaces.XyzConverter.ToRgbRange(b));
      }

      /// <summary>
      /// Scales to 0..255 and truncates rather than rounds, so 0.5 becomes 127. NaN and negative
      /// values give 0, and anything above 255 gives 255.
      /// </summary>
      private static int ToRgbRange(float n)
      {
        var scaled = byte.MaxValue * (double)n;
        if (double.IsNaN(scaled) || scaled < 0.0)
          return 0;
        return scaled > byte.MaxValue ? byte.MaxValue : (int)scaled;
      }

      /// <summary>
      /// Linearises a 0..1 channel: below the threshold it is a straight division, above it a power
      /// curve. Example: 0.5 gives ((0.5 + 0.055)/1.055)^2.4 ≈ 0.214.
      /// </summary>
      private static float PivotRgb(float n)
      {
        if ((double)n <= 0.0404500030375272)
          return n / 12.9200000762939f;
        return (float)Math.Pow(((double)n + 0.0549999997019768) / 1.05499994754791, 2.4000000953674316);
      }
    }

    internal static class YxyConverter
    {
      /// <summary>
      /// The first Y component keeps the XYZ Y value. X and the second Y component receive X/sum
      /// and Y/sum, or zero when the sum is near 0.
      /// </summary>
      internal static void ToColorSpace(Color color, ref ColorSpaces.YXY item)
      {
        var theItem = new ColorSpaces.XYZ();
        ColorSpaces.XyzConverter.ToColorSpace(color, ref theItem);
        var sum = theItem.Sum();
        item.Y1 = theItem.Y;
        item.X = sum.NearBy(0.0f) ? 0.0f : theItem.X / sum;
        item.Y2 = sum.NearBy(0.0f) ? 0.0f : theItem.Y / sum;
      }

      /// <summary>
      /// Rebuilds XYZ as X = x·Y/y and Z = (1 − x − y)·Y/y, where y is the second Y component. A
      /// zero y gives X = Z = 0. Example: x 0.25, y 0.5, Y 0.5 gives X 0.25 and Z 0.25.
      /// </summary>
      internal static Color ToColor(ColorSpaces.YXY item)
      {
        return ColorSpaces.XyzConverter.ToColor(new ColorSpaces.XYZ()
        {
          X = (double)item.Y2 == 0.0 ? 0.0f : item.X * (item.Y1 / item.Y2),
          Y = item.Y1,
          Z = (double)item.Y2 == 0.0 ? 0.0f : (1f - item.X - item.Y2) * (item.Y1 / item.Y2)
        });
      }
    }

    internal static class HslConverter
    {
      /// <summary>
      /// L is the mean of the channel extremes. S divides their spread by max + min, or by 2 − max
      /// − min when L is above 0.5. Hue is measured in sixths from whichever channel is largest,
      /// then divided by 6 so H lies in 0..1. Example: pure green gives L 0.5, S 1 and H 2/6 ≈
      /// 0.333.
      /// </summary>
      internal static void ToColorSpace(Color theColor, ref ColorSpaces.HSL theItem)
      {
        var r = theColor.R / (float)byte.MaxValue;
        var g = theColor.G / (float)byte.MaxValue;
        var b = theColor.B / (float)byte.MaxValue;
        var max = ColorSpaces.Max(ColorSpaces.Max(r, g), b);
        var min = ColorSpaces.Min(ColorSpaces.Min(r, g), b);
        var delta = max - min;
        theItem.H = 0.0f;
        theItem.L = (max + min) / 2f;
        if ((double)delta != 0.0)
        {
          theItem.S = (double)theItem.L > 0.5 ? delta / (2f - max - min) : delta / (max + min);
          float hue;
          // Adding 6 when g < b keeps a red-dominant hue non-negative. Example: (255,0,128) gives
          // about −0.5 + 6 = 5.5, so H ≈ 0.916.
          if ((double)r == (double)max)
            hue = (float)(((double)g - (double)b) / (double)delta + ((double)g < (double)b ? 6.0 : 0.0));
          else if ((double)g == (double)max)
            hue = (float)(2.0 + ((double)b - (double)r) / (double)delta);
          else
            hue = (float)(4.0 + ((double)r - (double)g) / (double)delta);
          theItem.H = hue / 6f;
        }
        else
          theItem.S = 0.0f;
      }

      /// <summary>
      /// Greys (S within 0.0001 of 0) copy L into every channel. Otherwise q and p bound the
      /// channel range, and Hue2Rgb samples the hue at +1/3, 0 and −1/3 for red, green and blue.
      /// Example: L 0.5, S 1 gives q 1, p 0, and H 0 comes back as (255,0,0).
      /// </summary>
      internal static Color ToColor(ColorSpaces.HSL theItem)
      {
        float r;
        float g;
        float b;
        if (theItem.S.NearBy(0.0f))
        {
          b = g = (r = theItem.L);
        }
        else
        {
          var q = (double)theItem.L < 0.5 ? theItem.L * (1f + theItem.S) : (float)((double)theItem.L + (double)theItem.S - (double)theItem.L * (double)theItem.S);
          var p = 2f * theItem.L - q;
          r = ColorSpaces.HslConverter.Hue2Rgb(p, q, theItem.H + 0.333333343f);
          g = ColorSpaces.HslConverter.Hue2Rgb(p, q, theItem.H);
          b = ColorSpaces.HslConverter.Hue2Rgb(p, q, theItem.H - 0.333333343f);
        }
        return Color.FromArgb((r * byte.MaxValue).Round(), (g * byte.MaxValue).Round(), (b * byte.MaxValue).Round());
      }

      /// <summary>
      /// Wraps t once into 0..1, which covers a 0..1 hue shifted by ±1/3. It then returns a rising
      /// ramp on the first sixth, q up to one half, a falling ramp up to two thirds, and p beyond
      /// that.
      /// </summary>
      internal static float Hue2Rgb(float p, float q, float t)
      {
        if ((double)t < 0.0)
          ++t;
        else if ((double)t > 1.0)
          --t;
        if ((double)t < 0.166666672f)
          return p + (q - p) * 6f * t;
        if ((double)t < 0.5)
          return q;
        if ((double)t < 0.666666687f)
          return p + (q - p) * (0.666666687f - t) * 6f;
        return p;
      }
    }

    internal static class HsvConverter
    {
      /// <summary>
      /// Uses the same hue computation as HslConverter, but B is the largest channel and S is the
      /// spread divided by it; black gets S 0. Greys return early with hue 0.
      /// </summary>
      internal static void ToColorSpace(Color theColor, ref ColorSpaces.HSB theItem)
      {
        var r = theColor.R / (float)byte.MaxValue;
        var g = theColor.G / (float)byte.MaxValue;
        var b = theColor.B / (float)byte.MaxValue;
        var max = ColorSpaces.Max(ColorSpaces.Max(r, g), b);
        var min = ColorSpaces.Min(ColorSpaces.Min(r, g), b);
        var delta = max - min;
        theItem.H = 0.0f;
        theItem.B = max;
        theItem.S = (double)max == 0.0 ? 0.0f : delta / max;
        if ((double)delta == 0.0)
          return;
        float hue;
        if ((double)r == (double)max)
          hue = (float)(((double)g - (double)b) / (double)delta + ((double)g < (double)b ? 6.0 : 0.0));
        else if ((double)g == (double)max)
          hue = (float)(2.0 + ((double)b - (double)r) / (double)delta);
        else
          hue = (float)(4.0 + ((double)r - (double)g) / (double)delta);
        theItem.H = hue / 6f;
      }

      /// <summary>
      /// Scales the hue to 0..6. Its integer part picks a sector, and its fractional part n sets
      /// the rising t and falling q between the floor p and the full value v. H = 1 gives h = 6,
      /// which wraps to sector 0, so it renders like H = 0. The default branch covers sector 5.
      /// </summary>
      internal static Color ToColor(ColorSpaces.HSB theItem)
      {
        var h = theItem.H * 6f;
        var sector = Convert.ToInt32(Math.Floor(h)) % 6;
        var n = h - (float)Math.Floor(h);
        var v = theItem.B * (float)byte.MaxValue;
        var p = v * (1f - theItem.S);
        var q = v * (1f - n * theItem.S);
        var t = v * (1f - (1f - n) * theItem.S);
        switch (sector)
        {
            case 0:
            return Color.FromArgb(v.Round(), t.Round(), p.Round());
            case 1:
            return Color.FromArgb(q.Round(), v.Round(), p.Round());
            case 2:
            return Color.FromArgb(p.Round(), v.Round(), t.Round());
            case 3:
            return Color.FromArgb(p.Round(), q.Round(), v.Round());
            case 4:
            return Color.FromArgb(t.Round(), p.Round(), v.Round());
            default:
            return Color.FromArgb(v.Round(), p.Round(), q.Round());
        }
      }
    }

    /// <summary>
    /// Every setter clamps to 0..1. Equals requires the same type and exactly equal floats, and the
    /// hash adds the type's hash to the component hashes.
    /// </summary>
    public struct HSL
    {
      private float mH;
      private float mS;
      private float mL;

      public float H
      {
        get
        {
          return this.mH;
        }
        set
        {
          this.mH = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float S
      {
        get
        {
          return this.mS;
        }
        set
        {
          this.mS = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float L
      {
        get
        {
          return this.mL;
        }
        set
        {
          this.mL = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() == obj.GetType())
          return (double)this.mH == (double)((ColorSpaces.HSL)obj).mH && (double)this.mS == (double)((ColorSpaces.HSL)obj).mS && (double)this.mL == (double)((ColorSpaces.HSL)obj).mL;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.mH.GetHashCode() + this.mS.GetHashCode() + this.mL.GetHashCode();
      }
    }

    /// <summary>
    /// H, S and B clamp like HSL, while W is an unclamped byte carried alongside. Equals compares
    /// W, but the hash leaves it out; equal values still hash alike.
    /// </summary>
    public struct HSB
    {
      private float mH;
      private float mS;
      private float mB;
      private byte mW;

      public float H
      {
        get
        {
          return this.mH;
        }
        set
        {
          this.mH = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float S
      {
        get
        {
          return this.mS;
        }
        set
        {
          this.mS = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float B
      {
        get
        {
          return this.mB;
        }
        set
        {
          this.mB = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public byte W
      {
        get
        {
          return this.mW;
        }
        set
        {
          this.mW = value;
        }
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() == obj.GetType())
          return (double)this.mH == (double)((ColorSpaces.HSB)obj).mH && (double)this.mS == (double)((ColorSpaces.HSB)obj).mS && (double)this.mB == (double)((ColorSpaces.HSB)obj).mB && this.mW == ((ColorSpaces.HSB)obj).mW;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.mH.GetHashCode() + this.mS.GetHashCode() + this.mB.GetHashCode();
      }
    }

    /// <summary>
    /// All four components clamp to 0..1. ColorToCMYK sets C, M, Y and K, and CMYK_ToColor reads
    /// only C, M and Y.
    /// </summary>
    public struct CMYK
    {
      private float mC;
      private float mM;
      private float mY;
      private float mK;

      public float C
      {
        get
        {
          return this.mC;
        }
        set
        {
          this.mC = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float M
      {
        get
        {
          return this.mM;
        }
        set
        {
          this.mM = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float Y
      {
        get
        {
          return this.mY;
        }
        set
        {
          this.mY = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float K
      {
        get
        {
          return this.mK;
        }
        set
        {
          this.mK = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() == obj.GetType())
          return (double)this.mC == (double)((ColorSpaces.CMYK)obj).mC && (double)this.mM == (double)((ColorSpaces.CMYK)obj).mM && (double)this.mY == (double)((ColorSpaces.CMYK)obj).mY && (double)this.mK == (double)((ColorSpaces.CMYK)obj).mK;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.mC.GetHashCode() + this.mM.GetHashCode() + this.mY.GetHashCode() + this.mK.GetHashCode();
      }
    }

    public struct XYZ
    {
      private float mX;
      private float mY;
      private float mZ;

      /// <summary>
      /// The int overloads treat brightness as a percentage, so 50 becomes 0.5.
      /// </summary>
      public ColorSpaces.XYZ InitWithGamut(float theX, float theY, int theBrightness)
      {
        return this.InitWithGamut(theX, theY, (float)theBrightness / 100f);
      }

      public ColorSpaces.XYZ InitWithGamut(ColorSpaces.XY theXY, int theBrightness)
      {
        return this.InitWithGamut(theXY, (float)theBrightness / 100f);
      }

      public ColorSpaces.XYZ InitWithGamut(ColorSpaces.XY theXY, float theBrightness)
      {
        return this.InitWithGamut(theXY.X, theXY.Y, theBrightness);
      }

      /// <summary>
      /// Sets Y to the brightness, then X = Y·x/y and Z = X/x − X − Y, which equals Y(1 − x − y)/y.
      /// A zero x or y gives 0 for the component that would divide by it. The method changes this
      /// struct and returns a copy of it. Example: x 0.25, y 0.5, brightness 0.5 gives X 0.25, Y
      /// 0.5, Z 0.25.
      /// </summary>
      public ColorSpaces.XYZ InitWithGamut(float theX, float theY, float theBrightness)
      {
        this.Y = theBrightness;
        this.X = (double)theY == 0.0 ? 0.0f : this.mY / theY * theX;
        this.Z = (double)theX == 0.0 ? 0.0f : this.mX / theX - this.mX - this.mY;
        return this;
      }

      public float X
      {
        get
        {
          return this.mX;
        }
        set
        {
          this.mX = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float Y
      {
        get
        {
          return this.mY;
        }
        set
        {
          this.mY = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float Z
      {
        get
        {
          return this.mZ;
        }
        set
        {
          this.mZ = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      /// <summary>
      /// True when X + Y + Z is within 0.0001 of zero. The chromaticity methods check this before
      /// dividing by Sum.
      /// </summary>
      public bool IsNull()
      {
        return this.Sum().NearBy(0.0f);
      }

      public float Sum()
      {
        return this.mX + this.mY + this.mZ;
      }

      public ColorSpaces.XY ToXY()
      {
        return new ColorSpaces.XY()
        {
          X = this.IsNull() ? 0.0f : this.mX / this.Sum(),
          Y = this.IsNull() ? 0.0f : this.mY / this.Sum()
        };
      }

      public void ToXY(ref ColorSpaces.XY theXY)
      {
        theXY.X = this.IsNull() ? 0.0f : this.mX / this.Sum();
        theXY.Y = this.IsNull() ? 0.0f : this.mY / this.Sum();
      }

      /// <summary>
      /// The first Y component keeps Y even for near-black input, whose chromaticity pair is set to
      /// zero.
      /// </summary>
      public void ToYXY(ref ColorSpaces.YXY theXY)
      {
        var sum = this.Sum();
        theXY.Y1 = this.Y;
        theXY.X = this.IsNull() ? 0.0f : this.X / sum;
        theXY.Y2 = this.IsNull() ? 0.0f : this.Y / sum;
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() == obj.GetType())
          return (double)this.mX == (double)((ColorSpaces.XYZ)obj).mX && (double)this.mY == (double)((ColorSpaces.XYZ)obj).mY && (double)this.mZ == (double)((ColorSpaces.XYZ)obj).mZ;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.mX.GetHashCode() + this.mY.GetHashCode() + this.mZ.GetHashCode();
      }

      /// <summary>
      /// The result comes from Equals, so two values are equal only when all three stored
      /// components match exactly.
      /// </summary>
      public static bool operator ==(ColorSpaces.XYZ a, ColorSpaces.XYZ b)
      {
        if ((object)a == (object)b)
          return true;
        if ((object)a == null || (object)b == null)
          return false;
        return a.Equals((object)b);
      }

      public static bool operator !=(ColorSpaces.XYZ a, ColorSpaces.XYZ b)
      {
        return !(a == b);
      }
    }

    /// <summary>
    /// Stores X and both Y components clamped to 0..1. Its static and ToXYZ members repeat the
    /// YxyConverter formulas.
    /// </summary>
    public struct YXY
    {
      private float mY1;
      private float mX;
      private float mY2;

      public float X
      {
        get
        {
          return this.mX;
        }
        set
        {
          this.mX = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float Y1
      {
        get
        {
          return this.mY1;
        }
        set
        {
          this.mY1 = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float Y2
      {
        get
        {
          return this.mY2;
        }
        set
        {
          this.mY2 = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      internal static void ToColorSpace(Color color, ref ColorSpaces.YXY item)
      {
        var theItem = new ColorSpaces.XYZ();
        ColorSpaces.XyzConverter.ToColorSpace(color, ref theItem);
        var sum = theItem.Sum();
        item.Y1 = theItem.Y;
        item.X = sum.NearBy(0.0f) ? 0.0f : theItem.X / sum;
        item.Y2 = sum.NearBy(0.0f) ? 0.0f : theItem.Y / sum;
      }

      internal static Color ToColor(ColorSpaces.YXY item)
      {
        return ColorSpaces.XyzConverter.ToColor(new ColorSpaces.XYZ()
        {
          X = (double)item.Y2 == 0.0 ? 0.0f : item.X * (item.Y1 / item.Y2),
          Y = item.Y1,
          Z = (double)item.Y2 == 0.0 ? 0.0f : (1f - item.X - item.Y2) * (item.Y1 / item.Y2)
        });
      }

      public ColorSpaces.XYZ ToXYZ()
      {
        return new ColorSpaces.XYZ()
        {
          X = (double)this.Y2 == 0.0 ? 0.0f : this.X * (this.Y1 / this.Y2),
          Y = this.Y1,
          Z = (double)this.Y2 == 0.0 ? 0.0f : (1f - this.X - this.Y2) * (this.Y1 / this.Y2)
        };
      }

      public void ToXYZ(ref ColorSpaces.XYZ theXYZ)
      {
        theXYZ.X = (double)this.Y2 == 0.0 ? 0.0f : this.X * (this.Y1 / this.Y2);
        theXYZ.Y = this.Y1;
        theXYZ.Z = (double)this.Y2 == 0.0 ? 0.0f : (1f - this.X - this.Y2) * (this.Y1 / this.Y2);
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() == obj.GetType())
          return (double)this.mX == (double)((ColorSpaces.YXY)obj).mX && (double)this.mY1 == (double)((ColorSpaces.YXY)obj).mY1 && (double)this.mY2 == (double)((ColorSpaces.YXY)obj).mY2;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.mX.GetHashCode() + this.mY1.GetHashCode() + this.mY2.GetHashCode();
      }

      public static bool operator ==(ColorSpaces.YXY a, ColorSpaces.YXY b)
      {
        if ((object)a == (object)b)
          return true;
        if ((object)a == null || (object)b == null)
          return false;
        return a.Equals((object)b);
      }

      public static bool operator !=(ColorSpaces.YXY a, ColorSpaces.YXY b)
      {
        return !(a == b);
      }
    }

    /// <summary>
    /// Plain byte fields, so no clamping is needed. Equals and the hash cover all four.
    /// </summary>
    public struct RGBW
    {
      public byte R;
      public byte G;
      public byte B;
      public byte W;

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() == obj.GetType())
          return this.R == ((ColorSpaces.RGBW)obj).R && this.G == ((ColorSpaces.RGBW)obj).G && this.B == ((ColorSpaces.RGBW)obj).B && this.W == ((ColorSpaces.RGBW)obj).W;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.R.GetHashCode() + this.G.GetHashCode() + this.B.GetHashCode() + this.W.GetHashCode();
      }

      public static bool operator ==(ColorSpaces.RGBW a, ColorSpaces.RGBW b)
      {
        if ((object)a == (object)b)
          return true;
        if ((object)a == null || (object)b == null)
          return false;
        return a.Equals((object)b);
      }

      public static bool operator !=(ColorSpaces.RGBW a, ColorSpaces.RGBW b)
      {
        return !(a == b);
      }
    }

    public struct XY
    {
      private float mX;
      private float mY;

      public float X
      {
        get
        {
          return this.mX;
        }
        set
        {
          this.mX = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public float Y
      {
        get
        {
          return this.mY;
        }
        set
        {
          this.mY = (double) value > 1.0 ? 1f : ((double) value < 0.0 ? 0.0f : value);
        }
      }

      public void InitWith(float theX, float theY)
      {
        this.X = theX;
        this.Y = theY;
      }

      /// <summary>
      /// Builds XYZ at luminance 1 with X = x/y and Z = X/x − X − 1, that is (1 − x − y)/y. With y
      /// = 0, X is 1 for any non-zero x and 0 otherwise. X is clamped, so any x above y also gives
      /// 1. Example: x 0.25, y 0.5 gives X 0.5, Y 1, Z 0.5.
      /// </summary>
      public ColorSpaces.XYZ ToXYZ()
      {
        var xyz = new ColorSpaces.XYZ();
        xyz.Y = 1f;
        xyz.X = (double) this.mY == 0.0 ? (this.mX == 0.0 ? 0.0f : 1f) : this.mX / this.mY;
        xyz.Z = (double) this.mX == 0.0 ? 0.0f : xyz.X / this.mX - xyz.X - xyz.Y;
        return xyz;
      }

      public void ToXYZ(ref ColorSpaces.XYZ theXYZ)
      {
        theXYZ.Y = 1f;
        theXYZ.X = (double) this.mY == 0.0 ? (this.mX == 0.0 ? 0.0f : 1f) : this.mX / this.mY;
        theXYZ.Z = (double) this.mX == 0.0 ? 0.0f : theXYZ.X / this.mX - theXYZ.X - theXYZ.Y;
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
          return false;
        if (this.GetType() != obj.GetType())
          return false;
        if ((double) this.X == (double) ((ColorSpaces.XY)obj).X)
          return (double) this.Y == (double) ((ColorSpaces.XY)obj).Y;
        return false;
      }

      public override int GetHashCode()
      {
        return this.GetType().GetHashCode() + this.X.GetHashCode() + this.Y.GetHashCode();
      }

      public static bool operator ==(ColorSpaces.XY a, ColorSpaces.XY b)
      {
        if ((object)a == (object)b)
          return true;
        if ((object)a == null || (object)b == null)
          return false;
        return a.Equals((object)b);
      }

      public static bool operator !=(ColorSpaces.XY a, ColorSpaces.XY b)
      {
        return !(a == b);
      }
    }
  }
}
