using System;

namespace ColorPicker.Base
{
  internal static class FloatExtension
  {
    internal static bool NearBy(this float f1, float f2)
    {
      return (double) Math.Abs(f1 - f2) < 0.100000001490116;
    }

    internal static int Round(this float f)
    {
      return Convert.ToInt32(Math.Round((Double) f));
    }
  }
}
