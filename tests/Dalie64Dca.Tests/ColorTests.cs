/*
 * Unit tests for the colour code: RGB to HSB, HSL, CIE xy and colour temperature and back, the
 * device's raw 4-byte colour form, saving as CSV, equality and the colour-type to command-code
 * mapping. ColorSpaces does the pure conversions. ColorValue holds one colour in its current type
 * and converts it for the device and for saving. ColorTable looks up temperatures in a shipped
 * table. The Bytes and Hex helpers at the end turn hex strings into byte arrays and back, and
 * DeviceBytesTests uses them too.
 */
using System;
using System.Drawing;
using ColorPicker.Base;
using Dalie64.DcaApp;
using Dalie64.DcaApp.Templates;
using Xunit;

namespace Dalie64Dca.Tests
{
    public class ColorTests
    {
        [Fact]
        public void RgbToHsvFindsHueSectorAndConvertsBack()
        {
            // Pure red, green and blue pin the hue scale, which runs from 0 to 1 rather than 0 to
            // 360: red is 0, green 1/3 and blue 2/3. Grey has no hue, so only its saturation of 0
            // is checked.
            ColorSpaces.HSB theRed = ColorSpaces.ColorToHSB(Color.FromArgb(255, 0, 0));
            Assert.Equal(0f, theRed.H);
            Assert.Equal(1f, theRed.S);
            Assert.Equal(1f, theRed.B);
            Assert.Equal(1f / 3f, ColorSpaces.ColorToHSB(Color.FromArgb(0, 255, 0)).H, 4);
            Assert.Equal(2f / 3f, ColorSpaces.ColorToHSB(Color.FromArgb(0, 0, 255)).H, 4);
            Assert.Equal(0f, ColorSpaces.ColorToHSB(Color.FromArgb(128, 128, 128)).S);

            // Each colour must round-trip through HSB to the exact same ARGB value, so rounding on
            // the way back must not move any channel by one.
            foreach (Color theColor in new[] { Color.FromArgb(255, 0, 128), Color.FromArgb(200, 180, 20), Color.FromArgb(10, 90, 60), Color.FromArgb(70, 60, 220) })
            {
                Color theBack = ColorSpaces.HSB_ToColor(ColorSpaces.ColorToHSB(theColor));
                Assert.Equal(theColor.ToArgb(), theBack.ToArgb());
            }
        }

        [Fact]
        public void HslConvertsBothWaysAndFromHsb()
        {
            ColorSpaces.HSL theGrey = ColorSpaces.ColorToHSL(Color.FromArgb(128, 128, 128));
            // Lightness is the mean of the largest and smallest channel, so grey 128 gives
            // 128/255.
            Assert.Equal(128f / 255f, theGrey.L, 4);
            Assert.Equal(0f, theGrey.S);
            // For 230, 200, 200 the largest channel is 0.902 and the smallest 0.784, so L is
            // 0.843. Above one half, S is (max - min) / (2 - max - min) = 0.1176 / 0.3137 = 0.375.
            Assert.Equal(0.375f, ColorSpaces.ColorToHSL(Color.FromArgb(230, 200, 200)).S, 3); // lightness above one half
            foreach (Color theColor in new[] { Color.FromArgb(128, 128, 128), Color.White, Color.FromArgb(230, 200, 200), Color.FromArgb(10, 90, 60) })
            {
                Assert.Equal(theColor.ToArgb(), ColorSpaces.HSL_ToColor(ColorSpaces.ColorToHSL(theColor)).ToArgb());
            }

            // Black (L = 0) and white (L = 1) are the two ends where the HSL saturation formula
            // would divide by zero, so both must come out with S = 0.
            Assert.Equal(0f, ColorSpaces.HSB_ToHSL(new ColorSpaces.HSB()).S); // black
            ColorSpaces.HSL theWhite = ColorSpaces.HSB_ToHSL(new ColorSpaces.HSB { B = 1f });
            Assert.Equal(1f, theWhite.L);
            Assert.Equal(0f, theWhite.S);
            // An HSL with S = 0.5 but L = 0 is black, so its HSB saturation must still be 0.
            Assert.Equal(0f, ColorSpaces.HSL_ToHSB(new ColorSpaces.HSL { S = 0.5f }).S);
        }

        [Fact]
        public void RgbConvertsToXy()
        {
            ColorSpaces.XY theXY = new ColorSpaces.XY();
            // The chromaticity of full red is the sRGB red primary, x 0.64 and y 0.33. Black has X
            // + Y + Z = 0, so its x must come out 0 and not be a division by zero.
            ColorSpaces.XyzConverter.ToColorSpace(Color.FromArgb(255, 0, 0), ref theXY);
            Assert.Equal(0.64, theXY.X, 2);
            Assert.Equal(0.33, theXY.Y, 2);
            ColorSpaces.XyzConverter.ToColorSpace(Color.Black, ref theXY);
            Assert.Equal(0f, theXY.X);
        }

        [Fact]
        public void TemperatureAndColourConvertBothWays()
        {
            // Temperatures are clamped: 500 K gives the same colour as 1000 K, and 20000 K the
            // same as 10000 K.
            Assert.Equal(ColorSpaces.Temperature_ToColor(1000), ColorSpaces.Temperature_ToColor(500));
            Assert.Equal(ColorSpaces.Temperature_ToColor(10000), ColorSpaces.Temperature_ToColor(20000));
            Color theWarm = ColorSpaces.Temperature_ToColor(2700); // about 255, 170, 87
            Assert.Equal(255, theWarm.R);
            Assert.InRange(theWarm.G, 160, 180);
            Assert.InRange(theWarm.B, 77, 97);

            // RGB of the black-body locus (the shipped colour table) back to kelvin
            Assert.InRange(ColorSpaces.ColorToTemperature(Color.FromArgb(255, 173, 88)), 2550, 2850);
            // A cool bluish white maps back to about 8000 K, so ColorToTemperature covers both
            // sides of the locus, not only the warm end.
            Assert.InRange(ColorSpaces.ColorToTemperature(Color.FromArgb(227, 231, 255)), 7700, 8300);

            // A ColorValue holding only a temperature must still give its xy point: 2700 K lies
            // near x 0.46, y 0.41.
            ColorValue theValue = new ColorValue(ColorValue.ALL_COLOR_TYPES, ColorValueType.ColorTemperature) { Temperature = 2700 };
            Assert.Equal(0.46, theValue.XY.X, 2);
            Assert.Equal(0.41, theValue.XY.Y2, 2);
        }

        // The 4 colour bytes of 214/216/225/227 as the device stores them, read (FromRaw) and written back.
        [Theory]
        [InlineData(ColorValueType.ColorTemperature, "8C0A0000", "8C0A0000")]
        [InlineData(ColorValueType.ColorTemperature, "F4010000", "E8030000")]
        [InlineData(ColorValueType.ColorXY, "0D503954", "0D503954")]
        [InlineData(ColorValueType.ColorRGB, "10203040", "10203000")]
        [InlineData(ColorValueType.ColorRGBW, "10203040", "10203040")]
        [InlineData(ColorValueType.ColorHSV, "80FF4077", "80FF4000")]
        [InlineData(ColorValueType.ColorHSVW, "80FF4077", "80FF4077")]
        public void RawColourBytesSurviveReadAndWrite(ColorValueType theType, string theRaw, string theWritten)
        {
            // Every raw form goes through FromRaw and is then written back by both
            // ColorToProperty().ToByteArray() and ColorToBytes(). The two writers must give the
            // same bytes. RGB and HSV write 0 in the fourth byte, while RGBW and HSVW keep it. In
            // the second temperature row the bytes written differ from those read.
            ColorValue theValue = new ColorValue(ColorValue.ALL_COLOR_TYPES);
            theValue.FromRaw(theType, Bytes(theRaw));
            Assert.Equal(theType, theValue.CurrentType);
            Assert.Equal(theWritten, Hex(theValue.ColorToProperty().ToByteArray()));
            Assert.Equal(theWritten, Hex(theValue.ColorToBytes()));
        }

        // A level without colour, as the saved configuration holds it (TplCmd, SceneItem, Effect: ToCsvString / FromStrings).
        [Fact]
        public void PlainLevelSurvivesTheSavedConfiguration()
        {
            // A NoColor value must keep its level through the semicolon-separated CSV string that
            // ToCsvString writes and FromStrings reads.
            ColorValue theSaved = new ColorValue(ColorValue.ALL_COLOR_TYPES, ColorValueType.NoColor) { ScaleVal = 42 };
            ColorValue theRead = new ColorValue(ColorValue.ALL_COLOR_TYPES, ColorValueType.NoColor);
            theRead.FromStrings(theSaved.ToCsvString().Split(';'));
            Assert.Equal(42, theRead.ScaleVal);
        }

        [Fact]
        public void ColorValuesDifferingInHsvOrXyzAreNotEqual()
        {
            ColorValue theRed = new ColorValue(ColorValue.ALL_COLOR_TYPES, ColorValueType.ColorHSVW) { HSV = new ColorSpaces.HSB { S = 1f, B = 1f } };
            // A clone must compare equal. Then a changed hue, or only a changed W, must each make
            // the two unequal.
            ColorValue theOther = (ColorValue)theRed.Clone();
            Assert.Equal(theRed, theOther);
            theOther.HSV = new ColorSpaces.HSB { H = 1f / 6f, S = 1f, B = 1f }; // yellow
            Assert.NotEqual(theRed, theOther);
            theOther.HSV = new ColorSpaces.HSB { S = 1f, B = 1f, W = 9 };
            Assert.NotEqual(theRed, theOther);

            ColorValue theXyz = new ColorValue(ColorValue.ALL_COLOR_TYPES, ColorValueType.ColorXYZ) { XYZ = new ColorSpaces.XYZ { X = 0.3f, Y = 0.3f, Z = 0.3f } };
            theOther = (ColorValue)theXyz.Clone();
            Assert.Equal(theXyz, theOther);
            // Only Y differs, by 0.00001, so equality must compare the XYZ components themselves,
            // not a value derived from them.
            theOther.XYZ = new ColorSpaces.XYZ { X = 0.3f, Y = 0.30001f, Z = 0.3f }; // same temperature
            Assert.NotEqual(theXyz, theOther);
        }

        [Fact]
        public void ColourTypesMapToTheExtendedCommandCodes()
        {
            // The colour template functions and the extended device commands share byte codes, so
            // going through ColorValueType must keep the number.
            foreach (TplFunc theFunc in new[] { TplFunc.ColourTemp, TplFunc.ColourXY, TplFunc.ColourRGBW, TplFunc.ColourRGB, TplFunc.ColourHSV, TplFunc.ColourHSVW })
            {
                Assert.Equal((byte)theFunc, (byte)theFunc.ToColorValueType().ToDeviceExtCommand());
            }
            // A plain level maps to NoColor and then to no extended command.
            Assert.Equal(ETSParameters.DeviceExtCommand.None, ColorValueType.NoColor.ToDeviceExtCommand());
            Assert.Equal(ColorValueType.NoColor, TplFunc.SetValue.ToColorValueType());
        }

        [Fact]
        public void ColorTableLooksUpTemperaturesFromTheShippedResource()
        {
            ColorTable theTable = new ColorTable();
            // 6500 K must land near the D65 white point, x 0.313, y 0.324.
            ColorSpaces.XY theXY = theTable.ToXY(6500);
            Assert.Equal(0.313, theXY.X, 2);
            Assert.Equal(0.324, theXY.Y, 2);
            // Rows are 100 K apart, so 6550 K falls between two rows and must resolve to a single
            // row's colour. 1000 K is the lowest row.
            Assert.Equal(Color.FromArgb(255, 248, 254).ToArgb(), theTable.ToColor(6550).ToArgb()); // rows per 100 K
            Assert.Equal(Color.FromArgb(255, 23, 0).ToArgb(), theTable.ToColor(1000).ToArgb());
        }

        internal static byte[] Bytes(string theHex)
        {
            // Two hex digits make one byte. An odd-length string loses its last digit through the
            // integer division, and a non-hex pair throws from Convert.ToByte.
            byte[] theBytes = new byte[theHex.Length / 2];
            for (int i = 0; i < theBytes.Length; i++)
            {
                theBytes[i] = Convert.ToByte(theHex.Substring(2 * i, 2), 16);
            }
            return theBytes;
        }

        internal static string Hex(byte[] theBytes)
        {
            // BitConverter gives upper-case pairs joined by dashes, such as "1C-05-00", so
            // removing the dashes gives the same form that Bytes reads.
            return BitConverter.ToString(theBytes).Replace("-", "");
        }
    }
}
