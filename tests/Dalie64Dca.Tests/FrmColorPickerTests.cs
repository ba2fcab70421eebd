/*
 * Drives the colour picker dialog for real. Each test opens it on a ColorValue, types numbers into
 * its spin fields, presses OK or Cancel, and then checks what the dialog and the caller each hold.
 */
using System.Linq;
using System.Windows.Forms;
using BRATAZO.ColorPicker;
using ColorPicker.Base;
using Xunit;

namespace Dalie64Dca.Tests
{
    public class FrmColorPickerTests
    {
        // Opens the dialog on theValue, sets its fields to theNumbers, then presses OK or Cancel.
        private static DialogResult Edit(frmColorPicker thePicker, ColorValue theValue, bool pressOk, params decimal[] theNumbers)
        {
            thePicker.ColorValue = theValue;
            thePicker.Shown += (theSender, theArgs) =>
            {
                NumericUpDown[] fields = thePicker.Controls.OfType<Panel>().First().Controls.OfType<NumericUpDown>().ToArray();
                Assert.Equal(theNumbers.Length, fields.Length);
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i].Value = theNumbers[i];
                }
                ((Button)(pressOk ? thePicker.AcceptButton : thePicker.CancelButton)).PerformClick();
            };
            return thePicker.ShowDialog();
        }

        [Fact]
        public void OkHandsBackTheEditedValueInItsColourSpace()
        {
            ColorValue theTemperature = new ColorValue(ColorValueType.ColorTemperature, ColorValueType.ColorTemperature) { Temperature = 4000 };
            using (frmColorPicker thePicker = new frmColorPicker())
            {
                // After OK, the dialog holds the new temperature, but the caller's object still
                // reads 4000, so the picker edits its own copy.
                Assert.Equal(DialogResult.OK, Edit(thePicker, theTemperature, true, 2700));
                Assert.Equal(ColorValueType.ColorTemperature, thePicker.ColorValue.CurrentType);
                Assert.Equal(2700, thePicker.ColorValue.Temperature);
                Assert.Equal(4000, theTemperature.Temperature);
            }

            ColorValue theRgb = new ColorValue(ColorValueType.ColorRGB, ColorValueType.ColorRGB) { Color = System.Drawing.Color.FromArgb(10, 20, 30) };
            using (frmColorPicker thePicker = new frmColorPicker())
            {
                // The three numbers go to the R, G and B fields in that order, and the type stays
                // RGB.
                Assert.Equal(DialogResult.OK, Edit(thePicker, theRgb, true, 200, 100, 50));
                Assert.Equal(ColorValueType.ColorRGB, thePicker.ColorValue.CurrentType);
                Assert.Equal(new byte[] { 200, 100, 50 }, new[] { thePicker.ColorValue.RGBW.R, thePicker.ColorValue.RGBW.G, thePicker.ColorValue.RGBW.B });
            }
        }

        [Fact]
        public void CancelLeavesTheCallersValueUntouched()
        {
            ColorValue theRgb = new ColorValue(ColorValueType.ColorRGB, ColorValueType.ColorRGB) { Color = System.Drawing.Color.FromArgb(10, 20, 30) };
            using (frmColorPicker thePicker = new frmColorPicker())
            {
                Assert.Equal(DialogResult.Cancel, Edit(thePicker, theRgb, false, 200, 100, 50));
            }
            // After Cancel, the caller's value keeps 10, 20, 30 even though the fields were
            // changed before the dialog closed.
            Assert.Equal(new byte[] { 10, 20, 30 }, new[] { theRgb.RGBW.R, theRgb.RGBW.G, theRgb.RGBW.B });
        }
    }
}
