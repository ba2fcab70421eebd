using System;

namespace ColorPicker.Base
{
	/// <summary>
	/// This extension class provides means to compare two floats,
	/// a, b, to see whether they are approximately equal.
	/// They are approximately the same if their difference is 
	/// not greater than the precision.
	/// </summary>
	internal static class FloatExtension
	{
		#region Fields
		/// default value for precision
		private const float DefaultPrecision = 0.0001f;
		#endregion

		#region Methods

		/// <summary>
		/// For the float instance, a,  determines if 
		/// it is close to another float instance,
		/// b, using the default precision.
		/// </summary>
		/// <param name="a">reference value</param>
		/// <param name="b">value to compare to</param>
		/// <returns>true if a and b are approximately the same with respect to the precision.</returns>
		internal static bool NearBy(this float a, float b)
		{
			return NearBy(a, b, DefaultPrecision);
		}

		/// <summary>
		/// Version of the NearBy extension method that takes
		/// a custom precision value instead of the default.
		/// </summary>
		internal static bool NearBy(this float a, float b, float precision)
		{
			return Math.Abs(a - b) <= precision;
		}

		/// <summary>
		/// Rounds half away from zero, looking only at the first two decimals. Examples: 2.5 gives
		/// 3, -2.5 gives -3, 2.499 gives 2.
		/// </summary>
		internal static int Round(this float val)
		{
			int result = (int)val;
			// The remainder keeps the sign of val, so -2.5 yields -50.
			int fraction = (int)(val * 100) % 100;
			if (fraction >= 50)
			{
				result++;
			}
			else if (fraction <= -50)
			{
				result--;
			}
			return result;
		}
		#endregion

	}
}
