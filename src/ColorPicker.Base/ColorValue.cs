/*
 * Holds one color in whichever representation is selected as current (HSV or HSVW, RGB or RGBW,
 * XY, XYZ, color temperature) or, with no color type, a 0 to 100 scale value. Each representation
 * has its own backing field, and the property for a non-current format converts from the current
 * field on every read and caches the result in its own field. The CurrentType setter reads the
 * target format's property before switching, so the value is carried over into the new
 * representation. Values can also be loaded from strings or raw bytes, written as display or CSV
 * text, copied, cloned and compared.
 */
using System;
using System.Drawing;
using System.Globalization;
using static ColorPicker.Base.ColorSpaces;
namespace ColorPicker.Base
{
	/// <summary>
	/// Saves a ColorValue of a given type
	/// </summary>
	public class ColorValue : ICloneable
	{
		#region Fields
		/// <summary>
		/// Combines the six flags listed here; ColorXYZ and NoColor are not part of this mask.
		/// </summary>
		public const ColorValueType ALL_COLOR_TYPES =
				ColorValueType.ColorHSV | ColorValueType.ColorHSVW
				| ColorValueType.ColorRGB | ColorValueType.ColorRGBW
				| ColorValueType.ColorXY
				| ColorValueType.ColorTemperature;

		/// <summary>
		/// Kelvin bounds used for clamping by the Temperature setter and by FromRaw.
		/// </summary>
		public const ushort MIN_TEMPERATURE = 1000;
		public const ushort MAX_TEMPERATURE = 10000;

		/// <summary>
		/// Flag set of allowed types; the CurrentType setter adds to it, and the SupportedTypes
		/// setter can reset the current type when its flag is removed.
		/// </summary>
		private ColorValueType mSupportedTypes;
		/// <summary>
		/// Selects which backing field holds the authoritative value; getters for the other formats
		/// convert from it.
		/// </summary>
		private ColorValueType mCurrentType;

		/// <summary>hold the color temperature value</summary>
		private ushort mTemperature;
		/// <summary>
		/// Each backing field also acts as a cache, so reading a non-current format's property
		/// overwrites that field with the converted value.
		/// </summary>
		private XYZ mXYZ;
		private YXY mYXY;
		private RGBW mRGBW;
		private HSB mHSV;
		/// <summary>
		/// Used when no color type is current, through the CurrentValue fallback and FromStrings;
		/// kept at or below 100 by ScaleVal.
		/// </summary>
		private byte mScaleValue;
		#endregion

		#region Constructors

		/// <summary>
		/// Constructor. No default values.
		/// </summary>
		public ColorValue()
				: this(ColorValueType.None)
		{
		}

		/// <summary>
		/// Constructor. No default type.
		/// </summary>
		/// <param name="theSupportedTypes">Supported types</param>
		public ColorValue(ColorValueType theSupportedTypes)
				: this(theSupportedTypes, ColorValueType.None)
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="theSupportedTypes">Supported types</param>
		/// <param name="theDefaultType">Default type</param>
		public ColorValue(ColorValueType theSupportedTypes, ColorValueType theDefaultType)
		{
			mSupportedTypes = theSupportedTypes;
			mCurrentType = theDefaultType;
			// OR-ing the default type into the mask means the current type is within the supported
			// types from the start.
			mSupportedTypes |= theDefaultType;
			// Starts at the lower bound so the stored temperature is in range before anything sets
			// it.
			mTemperature = MIN_TEMPERATURE;
		}
		#endregion

		/// <summary>
		/// Gets or sets the scale value
		/// </summary>
		public byte ScaleVal
		{
			get { return mScaleValue; }
			set
			{
				if (mScaleValue != value)
				{
					// Values above 100 are capped, so setting 150 stores 100.
					if (value > 100)
					{
						value = 100;
					}
					mScaleValue = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value for color temperature in °K
		/// </summary>
		public ushort Temperature
		{
			get
			{
				Color theColor;
				// Recomputes the temperature from the current format and caches it in
				// mTemperature; when the current type is ColorTemperature or None, the stored
				// value is returned unchanged.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						theColor = HsvConverter.ToColor(mHSV);
						mTemperature = (ushort)ColorSpaces.ColorToTemperature(theColor);
						break;
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						// The three-argument FromArgb gives full alpha; the W channel plays no
						// part in the estimate.
						mTemperature = (ushort)ColorSpaces.ColorToTemperature(Color.FromArgb(mRGBW.R, mRGBW.G, mRGBW.B));
						break;
					case ColorValueType.ColorXY:
						theColor = XyzConverter.ToColor(mYXY);
						mTemperature = (ushort)ColorSpaces.ColorToTemperature(theColor);
						break;
					case ColorValueType.ColorXYZ:
						theColor = XyzConverter.ToColor(mXYZ);
						mTemperature = (ushort)ColorSpaces.ColorToTemperature(theColor);
						break;
				}
				return mTemperature;
			}
			set
			{
				// Clamps into range: 500 becomes 1000 and 12000 becomes 10000.
				if (value < MIN_TEMPERATURE)
				{
					value = MIN_TEMPERATURE;
				}
				else if (value > MAX_TEMPERATURE)
				{
					value = MAX_TEMPERATURE;
				}
				mTemperature = value;
			}
		}

		/// <summary>
		/// Gets or sets a value in XYZ format.
		/// </summary>
		public XYZ XYZ
		{
			get
			{
				// Converts into mXYZ through the ref argument, so even a read changes the cached
				// field; when ColorXYZ is current, mXYZ is returned as stored.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						XyzConverter.ToColorSpace(HSB_ToColor(mHSV), ref mXYZ);
						break;
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						XyzConverter.ToColorSpace(Color.FromArgb(mRGBW.R, mRGBW.G, mRGBW.B), ref mXYZ);
						break;
					case ColorValueType.ColorTemperature:
						XyzConverter.ToColorSpace(Temperature_ToColor(Temperature), ref mXYZ);
						break;
					case ColorValueType.ColorXY:
						mYXY.ToXYZ(ref mXYZ);
						break;
				}
				return mXYZ;
			}
			set { mXYZ = value; }
		}

		/// <summary>
		/// Gets or sets a value in (X)YY format.
		/// </summary>
		public YXY XY
		{
			get
			{
				// Same pattern as XYZ, filling mYXY; when ColorXY is current, the stored value is
				// returned.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						YxyConverter.ToColorSpace(HSB_ToColor(mHSV), ref mYXY);
						break;
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						YxyConverter.ToColorSpace(Color.FromArgb(mRGBW.R, mRGBW.G, mRGBW.B), ref mYXY);
						break;
					case ColorValueType.ColorTemperature:
						YxyConverter.ToColorSpace(Temperature_ToColor(Temperature), ref mYXY);
						break;
					case ColorValueType.ColorXYZ:
						mXYZ.ToYXY(ref mYXY);
						break;
				}
				return mYXY;
			}
			set { mYXY = value; }
		}

		/// <summary>
		/// Gets or sets a value in RGBW format.
		/// </summary>
		public RGBW RGBW
		{
			get
			{
				Color theConverted;
				// The default branch covers RGB, RGBW and every other type not listed, returning
				// mRGBW as stored without conversion.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						theConverted = HSB_ToColor(mHSV);
						break;
					case ColorValueType.ColorTemperature:
						theConverted = Temperature_ToColor(Temperature);
						break;
					case ColorValueType.ColorXY:
						theConverted = YxyConverter.ToColor(mYXY);
						break;
					case ColorValueType.ColorXYZ:
						theConverted = XyzConverter.ToColor(mXYZ);
						break;
					default:
						return mRGBW;
				}
				mRGBW.R = theConverted.R;
				mRGBW.G = theConverted.G;
				mRGBW.B = theConverted.B;
				// Only an HSVW source carries a white level over; every other source sets W to 0.
				mRGBW.W = (byte)(mCurrentType == ColorValueType.ColorHSVW ? mHSV.W : 0);
				return mRGBW;
			}
			set { mRGBW = value; }
		}

		public HSB HSV
		{
			get
			{
				Color theConverted;
				// Derives HSV from an RGB, temperature, XY or XYZ source with ColorToHSB; an RGBW
				// source also copies its white level.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV | ColorValueType.ColorHSVW:
						break;
					case ColorValueType.ColorRGB:
						mHSV = ColorToHSB(Color.FromArgb(mRGBW.R, mRGBW.G, mRGBW.B));
						break;
					case ColorValueType.ColorRGBW:
						mHSV = ColorToHSB(Color.FromArgb(mRGBW.R, mRGBW.G, mRGBW.B));
						mHSV.W = mRGBW.W;
						break;
					case ColorValueType.ColorTemperature:
						theConverted = Temperature_ToColor(Temperature);
						mHSV = ColorToHSB(theConverted);
						break;
					case ColorValueType.ColorXY:
						theConverted = YxyConverter.ToColor(mYXY);
						mHSV = ColorToHSB(theConverted);
						break;
					case ColorValueType.ColorXYZ:
						theConverted = XyzConverter.ToColor(mXYZ);
						mHSV = ColorToHSB(theConverted);
						break;
				}
				// For a current type with no matching label, mHSV is returned as stored.
				return mHSV;
			}
			set { mHSV = value; }
		}

		/// <summary>
		/// Gets or sets current value regarding the current value type
		/// </summary>
		public object CurrentValue
		{
			get
			{
				// Returns the value boxed in the current format; None, NoColor and any unlisted
				// type fall back to the byte ScaleVal.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						return HSV;
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						return RGBW;
					case ColorValueType.ColorTemperature:
						return Temperature;
					case ColorValueType.ColorXY:
						return XY;
					case ColorValueType.ColorXYZ:
						return XYZ;
					default:
						return ScaleVal;
				}
			}
			set
			{
				// Type checks use exact GetType matches, so a value of any other type is silently
				// ignored; XY and XYZ also accept the other one and convert it. A null value
				// throws a NullReferenceException on GetType.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						if (value.GetType() == typeof(HSB))
						{
							mHSV = (HSB)value;
						}
						break;
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						if (value.GetType() == typeof(RGBW))
						{
							mRGBW = (RGBW)value;
						}
						break;
					case ColorValueType.ColorTemperature:
						// Convert.ToUInt16 throws for values outside 0 to 65535; the Temperature
						// setter then clamps into 1000 to 10000.
						Temperature = Convert.ToUInt16(value);
						break;
					case ColorValueType.ColorXY:
						if (value.GetType() == typeof(YXY))
						{
							mYXY = (YXY)value;
						}
						else if (value.GetType() == typeof(XYZ))
						{
							((XYZ)value).ToYXY(ref mYXY);
						}
						break;
					case ColorValueType.ColorXYZ:
						if (value.GetType() == typeof(XYZ))
						{
							mXYZ = (XYZ)value;
						}
						else if (value.GetType() == typeof(YXY))
						{
							((YXY)value).ToXYZ(ref mXYZ);
						}
						break;
					default:
						// Convert.ToByte throws above 255; values from 101 to 255 are then capped
						// at 100 by ScaleVal.
						ScaleVal = Convert.ToByte(value);
						break;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value in the display color
		/// </summary>
		public Color Color
		{
			get
			{
				// Produces an opaque display color from the current format; with no color type,
				// Color.Transparent is returned.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						return HSB_ToColor(mHSV);
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						// For RGB types the RGBW getter returns the stored field, so this reads
						// mRGBW directly.
						byte r = RGBW.R;
						byte g = RGBW.G;
						byte b = RGBW.B;
						return Color.FromArgb(0xFF, r, g, b);
					case ColorValueType.ColorTemperature:
						return Temperature_ToColor(Temperature);
					case ColorValueType.ColorXY:
						return XyzConverter.ToColor(mYXY);
					case ColorValueType.ColorXYZ:
						return XyzConverter.ToColor(mXYZ);
					default:
						return Color.Transparent;
				}
			}
			set
			{
				// Writes only into the current format's field; for RGBW the white channel is kept,
				// and for None or NoColor the value is ignored.
				switch (mCurrentType)
				{
					case ColorValueType.ColorHSV:
					case ColorValueType.ColorHSVW:
						HsvConverter.ToColorSpace(value, ref mHSV);
						break;
					case ColorValueType.ColorRGB:
					case ColorValueType.ColorRGBW:
						mRGBW.R = value.R;
						mRGBW.G = value.G;
						mRGBW.B = value.B;
						break;
					case ColorValueType.ColorTemperature:
						// The estimated temperature passes through the setter, so it is clamped
						// into 1000 to 10000.
						Temperature = (ushort)ColorSpaces.ColorToTemperature(value);
						break;
					case ColorValueType.ColorXY:
						YxyConverter.ToColorSpace(value, ref mYXY);
						break;
					case ColorValueType.ColorXYZ:
						XyzConverter.ToColorSpace(value, ref mXYZ);
						break;
				}
			}
		}

		/// <summary>
		/// Gets or sets supported types
		/// </summary>
		public ColorValueType SupportedTypes
		{
			get { return mSupportedTypes; }
			set
			{
				if (value != mSupportedTypes)
				{
					// If the new mask drops the current type, the current type becomes None; for
					// example, current ColorRGB with a new mask of ColorHSV gives None.
					if (mCurrentType != ColorValueType.None && (value & mCurrentType) == 0)
					{
						mCurrentType = ColorValueType.None;
					}
					mSupportedTypes = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets current color value type
		/// </summary>
		public ColorValueType CurrentType
		{
			get { return mCurrentType; }
			set
			{
				if (mCurrentType != value)
				{
					// A type outside the mask is added to the mask instead of being rejected.
					if (value != ColorValueType.None && (mSupportedTypes & value) == 0)
					{
						mSupportedTypes |= value;
					}
					if (mCurrentType != ColorValueType.None && mCurrentType != ColorValueType.None)
					{
					    // The target property is read while mCurrentType still holds the old type,
					    // so its getter converts from the old representation into the new field;
					    // for example, switching from RGB red to HSV fills mHSV from that red.
					    // Assigning mCurrentType first would leave the new field stale.
					    switch (value)
					    {
					        case ColorValueType.ColorHSV:
					        case ColorValueType.ColorHSVW:
					            mHSV = HSV;
					            break;
					        case ColorValueType.ColorRGB:
					        case ColorValueType.ColorRGBW:
					            mRGBW = RGBW;
					            break;
					        case ColorValueType.ColorTemperature:
					            mTemperature = Temperature;
					            break;
					        case ColorValueType.ColorXY:
					            mYXY = XY;
					            break;
					        case ColorValueType.ColorXYZ:
					            mXYZ = XYZ;
					            break;
					    }
					}
					mCurrentType = value;
				}
			}
		}

		/// <summary>
		/// Common value copy to other ColorValue
		/// </summary>
		/// <param name="theOther">Target of the copy</param>
		public virtual void CopyValueTo(ColorValue theOther)
		{
			// Assigns fields directly, which skips the CurrentType conversion and the
			// supported-type update; Temperature is read through the converting getter and written
			// through the target's clamping setter.
			theOther.mCurrentType = mCurrentType;
			theOther.mRGBW = mRGBW;
			theOther.mYXY = mYXY;
			theOther.mXYZ = mXYZ;
			theOther.mHSV = mHSV;
			theOther.ScaleVal = ScaleVal;
			theOther.Temperature = Temperature;
		}

		/// <summary>
		/// Copy contents to another ColorValue
		/// </summary>
		/// <param name="theOther">Target of the copy</param>
		public virtual void CopyTo(ColorValue theOther)
		{
			// Copies the mask first, then the value fields through CopyValueTo.
			theOther.mSupportedTypes = mSupportedTypes;
			CopyValueTo(theOther);
		}

		public virtual object Clone()
		{
			// Starts from an instance with no types, which CopyTo then fully overwrites.
			ColorValue theOther = new ColorValue();
			CopyTo(theOther);
			return theOther;
		}
		public override bool Equals(object theOther)
		{
			if (theOther == null)
			{
				return false;
			}
			if (theOther is ColorValue)
			{
				ColorValue other = (ColorValue)theOther;
				return Equals(other);
			}
			return false;
		}
		public bool Equals(ColorValue theOther)
		{
			if (theOther == null)
			{
				return false;
			}
			// Compares every backing field, not just the current one, so two instances that show
			// the same color can still differ through their cached fields. Reading Temperature on
			// both sides recomputes and caches it from each current format.
			return mCurrentType == theOther.mCurrentType
			       && mSupportedTypes == theOther.mSupportedTypes
			       && mRGBW == theOther.mRGBW
			       && mYXY == theOther.mYXY
			       && mXYZ == theOther.mXYZ
			       && mHSV.Equals(theOther.mHSV)
			       && ScaleVal == theOther.ScaleVal
			       && Temperature == theOther.Temperature;
		}
		public override int GetHashCode()
		{
			// Leaves out mSupportedTypes, which Equals does compare, so objects that are equal
			// still get equal hashes.
			return (int)mCurrentType ^ mRGBW.GetHashCode() ^ mYXY.GetHashCode() ^ mXYZ.GetHashCode() ^ mHSV.GetHashCode() ^ ScaleVal ^ Temperature;
		}

		public override string ToString()
		{
			// Each format string is looked up by key through Translator.DoTranslate, with the
			// literal as its fallback; None and unlisted types give the N/A text.
			switch (CurrentType)
			{
				case ColorValueType.NoColor:
					return String.Format(Translator.DoTranslate("DISP_FMT_NOCOLOR", "{0:d}%"), ScaleVal);
				case ColorValueType.ColorTemperature:
					return String.Format(Translator.DoTranslate("DISP_FMT_TEMP", "CT: {0:d}°K"), Temperature);
				case ColorValueType.ColorXY:
					return String.Format(Translator.DoTranslate("DISP_FMT_XY", "X: {0:F4} ; Y: {1:F4}"), mYXY.X, mYXY.Y2);
				case ColorValueType.ColorXYZ:
					// Divides X and Y by mXYZ.Sum() for display; when IsNull() is true, 0 is shown
					// instead.
					return String.Format(Translator.DoTranslate("DISP_FMT_XY", "X: {0:F4} ; Y: {1:F4}"), mXYZ.IsNull() ? 0 : mXYZ.X / mXYZ.Sum(), mXYZ.IsNull() ? 0 : mXYZ.Y / mXYZ.Sum());
				case ColorValueType.ColorRGB:
					return String.Format(
							Translator.DoTranslate("DISP_FMT_RGB", "R: {0} ; G: {1} ; B: {2}"), mRGBW.R, mRGBW.G, mRGBW.B);
				case ColorValueType.ColorRGBW:
					return String.Format(
							Translator.DoTranslate("DISP_FMT_RGBW", "R: {0} ; G: {1} ; B: {2} ; W: {3}"), mRGBW.R,
							mRGBW.G, mRGBW.B, mRGBW.W);
				case ColorValueType.ColorHSV:
					// H, S and B are stored as fractions, so H 0.5 shows as 180° and S 0.25 as
					// 25%.
					return String.Format(
							Translator.DoTranslate("DISP_FMT_HSV", "H: {0}° ; S: {1}% ; V: {2}%"), Math.Round(mHSV.H * 360),
						Math.Round(mHSV.S * 100), Math.Round(mHSV.B * 100));
				case ColorValueType.ColorHSVW:
					return String.Format(
							Translator.DoTranslate("DISP_FMT_HSVW", "H: {0}° ; S: {1}% ; V: {2}% ; W: {3}"),
							Math.Round(mHSV.H * 360), Math.Round(mHSV.S * 100), Math.Round(mHSV.B * 100), mHSV.W);
				default:
					return Translator.DoTranslate("DISP_FMT_NOTAPPLICABLE", "N/A");
			}
		}

		/// <summary>
		/// Writes semicolon-separated fields without translation, in the field order that
		/// FromStrings reads back. RGB writes a trailing 0 so both RGB forms have four fields. F4
		/// uses the current culture, which is why FromStrings accepts comma decimals.
		/// </summary>
		public string ToCsvString()
		{
			switch (CurrentType)
			{
				case ColorValueType.NoColor:
					return String.Format("{0:d}", ScaleVal);
				case ColorValueType.ColorXY:
					return String.Format("{0:F4};{1:F4};{2:F4}", mYXY.X, mYXY.Y2, mYXY.Y1);
				case ColorValueType.ColorXYZ:
					return String.Format("{0:F4};{1:F4};{2:F4}", mXYZ.X, mXYZ.Y, mXYZ.Z);
				case ColorValueType.ColorTemperature:
					return String.Format("{0:d}", Temperature);
				case ColorValueType.ColorRGB:
					return String.Format("{0};{1};{2};0", mRGBW.R, mRGBW.G, mRGBW.B);
				case ColorValueType.ColorRGBW:
					return String.Format("{0};{1};{2};{3}", mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
				case ColorValueType.ColorHSV:
					return String.Format("{0:F4};{1:F4};{2:F4}", mHSV.H, mHSV.S, mHSV.B);
				case ColorValueType.ColorHSVW:
					return String.Format("{0:F4};{1:F4};{2:F4};{3}", mHSV.H, mHSV.S, mHSV.B, mHSV.W);
				default:
					return "0";
			}
		}

		/// <summary>
		/// Parses the current type's fields, mostly in the order ToCsvString writes them; an empty
		/// array or a failed parse leaves the stored value unchanged.
		/// </summary>
		public void FromStrings(params string[] theParts)
		{
			if (theParts.Length == 0)
			{
				return;
			}
			if (mCurrentType == ColorValueType.None || mCurrentType == ColorValueType.NoColor)
			{
				byte theVal;
				if (byte.TryParse(theParts[0], out theVal))
				{
					if (theVal > 100)
					{
						theVal = 100;
					}
					ScaleVal = theVal;
				}
			}
			else if (mCurrentType == ColorValueType.ColorTemperature)
			{
				ushort theTemperature;
				if (ushort.TryParse(theParts[0], out theTemperature))
				{
					Temperature = theTemperature;
				}
			}
			else if (mCurrentType == ColorValueType.ColorXY || mCurrentType == ColorValueType.ColorXYZ)
			{
				float theX;
				float theY;
				// Replacing commas lets both "0,3127" and "0.3127" parse under the invariant
				// culture; at least two parts must be present and parse.
				if (float.TryParse(theParts[0].Replace(',', '.'),
				                   NumberStyles.Float,
				                   NumberFormatInfo.InvariantInfo, out theX)
				    && theParts.Length > 1
				    && float.TryParse(theParts[1].Replace(',', '.'),
				                      NumberStyles.Float,
				                      NumberFormatInfo.InvariantInfo, out theY))
				{
					float theZ;
					if (theParts.Length > 2 &&
					    float.TryParse(theParts[2].Replace(',', '.'),
					                   NumberStyles.Float,
					                   NumberFormatInfo.InvariantInfo, out theZ))
					{
						// Three parts go straight into the current type's fields, in CSV order
						// (X;Y2;Y1 for XY).
						if (mCurrentType == ColorValueType.ColorXY)
						{
							mYXY.X = theX;
							mYXY.Y2 = theY;
							mYXY.Y1 = theZ;
						}
						else
						{
							mXYZ.X = theX;
							mXYZ.Y = theY;
							mXYZ.Z = theZ;
						}
					}
					else
					{
						// Two parts are treated as a chromaticity pair with Y1 set to 1; for XYZ
						// this is then converted into mXYZ.
						mYXY.X = theX;
						mYXY.Y2 = theY;
						mYXY.Y1 = 1.0f;
						if (mCurrentType == ColorValueType.ColorXYZ)
						{
							mYXY.ToXYZ(ref mXYZ);
						}
					}
				}
			}
			else
			{
				// Needs at least three parts; types whose enum value is below ColorRGB also return
				// here.
				if (theParts.Length < 3 || mCurrentType < ColorValueType.ColorRGB)
				{
					return;
				}
				if (mCurrentType == ColorValueType.ColorHSV || mCurrentType == ColorValueType.ColorHSVW)
				{
					float h;
					float s;
					float v;
					byte theWhite = 0;
					if (float.TryParse(theParts[0].Replace(',', '.'),
					                   NumberStyles.Float,
					                   NumberFormatInfo.InvariantInfo, out h)
					    && float.TryParse(theParts[1].Replace(',', '.'),
					                      NumberStyles.Float,
					                      NumberFormatInfo.InvariantInfo, out s)
					    && float.TryParse(theParts[2].Replace(',', '.'),
					                      NumberStyles.Float,
					                      NumberFormatInfo.InvariantInfo, out v))
					{
						// If any component exceeds 1, all three are read as degrees and percent:
						// "180;50;100" becomes H 0.5, S 0.5, V 1.0, while "1;1;1" stays as
						// fractions.
						if (s > 1 || v > 1 || h > 1)
						{
							h /= 360f;
							s /= 100f;
							v /= 100f;
						}
						mHSV.H = h;
						mHSV.S = s;
						mHSV.B = v;
						if (theParts.Length > 3)
						{
							// A failed parse sets theWhite to 0 through the out parameter.
							byte.TryParse(theParts[3], out theWhite);
						}
						mHSV.W = theWhite;
					}
				}
				else
				{
					byte theR, theG, theB;
					// W stays 0 when only three parts are given; a fourth part must parse if
					// present, and any failure leaves mRGBW untouched.
					byte theW = theR = theG = theB = 0;
					if (Byte.TryParse(theParts[0], out theR) &&
					    Byte.TryParse(theParts[1], out theG) &&
					    Byte.TryParse(theParts[2], out theB) &&
					    (theParts.Length < 4 ||
					    Byte.TryParse(theParts[3], out theW)))
					{
						mRGBW.R = theR;
						mRGBW.G = theG;
						mRGBW.B = theB;
						mRGBW.W = theW;
					}
				}
			}
		}
		public void FromRaw(ColorValueType theType, params byte[] theValues)
		{
			// Sets the type directly, without adding it to the supported mask or converting; types
			// with no case here (such as XYZ) only change the type. Too few bytes for the chosen
			// type throw an IndexOutOfRangeException.
			mCurrentType = theType;
			switch (theType)
			{
				case ColorValueType.ColorTemperature:
					// Little-endian: bytes {0x10, 0x27} give 0x2710 = 10000, which is then
					// clamped.
					ushort t = (ushort)(theValues[1] << 8 | theValues[0]);
					if (t < MIN_TEMPERATURE)
					{
						t = MIN_TEMPERATURE;
					}
					else if (t > MAX_TEMPERATURE)
					{
						t = MAX_TEMPERATURE;
					}
					mTemperature = t;
					break;
				case ColorValueType.ColorRGB:
					mRGBW.R = theValues[0];
					mRGBW.G = theValues[1];
					mRGBW.B = theValues[2];
					mRGBW.W = 0;
					break;
				case ColorValueType.ColorRGBW:
					mRGBW.R = theValues[0];
					mRGBW.G = theValues[1];
					mRGBW.B = theValues[2];
					mRGBW.W = theValues[3];
					break;
				case ColorValueType.ColorHSV:
					// Scales each byte from 0 to 255 into 0 to 1, so 0xFF gives 1.0 and 128 gives
					// about 0.502.
					mHSV.H = (float)theValues[0] / 0xFF;
					mHSV.S = (float)theValues[1] / 0xFF;
					mHSV.B = (float)theValues[2] / 0xFF;
					mHSV.W = 0;
					break;
				case ColorValueType.ColorHSVW:
					mHSV.H = (float)theValues[0] / 0xFF;
					mHSV.S = (float)theValues[1] / 0xFF;
					mHSV.B = (float)theValues[2] / 0xFF;
					mHSV.W = theValues[3];
					break;
				case ColorValueType.ColorXY:
					// Each coordinate is a little-endian 16-bit fraction of 65535, so {0xFF, 0xFF}
					// gives 1.0; Y1 is fixed at 1.0.
					mYXY.X = (((theValues[1] << 8) | theValues[0])) / 65535.0f;
					mYXY.Y1 = 1.0f;
					mYXY.Y2 = (((theValues[3] << 8) | theValues[2])) / 65535.0f;
					break;
			}
		}
	}
}
