// frmColorPicker: the modal Windows Forms dialog in which the scene, effect and template views
// edit a ColorValue. It edits a copy of the value in the colour space of its CurrentType
// (x/y, colour temperature, RGB, RGBW, HSV, HSVW; the level in % for values without colour),
// one NumericUpDown per component, with a preview of the resulting colour. OK hands the edited
// copy back through ColorValue; Cancel leaves the caller's object untouched.

using System;
using System.Drawing;
using System.Windows.Forms;
using ColorPicker.Base;
using Dalie64.Localization;

namespace BRATAZO.ColorPicker
{
    public class frmColorPicker : Form, IColorEditor
    {
        #region Fields

        private const int ROW_HEIGHT = 30;

        private static ColorTable mColorTable;

        private ColorValue mValue;
        private readonly Panel mRows;
        private readonly Panel mPreview;
        private readonly Button mOk;
        private readonly Button mCancel;

        #endregion

        #region Constructor

        public frmColorPicker()
        {
            Text = XmlLangDictionary.Get("COLORPICKER_TITLE", "Colour");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            mRows = new Panel { Location = new Point(12, 12), Size = new Size(220, ROW_HEIGHT) };
            mPreview = new Panel { Location = new Point(244, 12), Size = new Size(96, 96), BorderStyle = BorderStyle.FixedSingle };
            mOk = new Button { Text = XmlLangDictionary.Get("COLORPICKER_OK", "OK"), DialogResult = DialogResult.OK, Size = new Size(80, 26) };
            mCancel = new Button { Text = XmlLangDictionary.Get("COLORPICKER_CANCEL", "Cancel"), DialogResult = DialogResult.Cancel, Size = new Size(80, 26) };
            Controls.AddRange(new Control[] { mRows, mPreview, mOk, mCancel });
            AcceptButton = mOk;
            CancelButton = mCancel;

            ColorValue = null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the edited value, or sets the value to edit (a copy of it is edited).
        /// </summary>
        public ColorValue ColorValue
        {
            get { return mValue; }
            set
            {
                mValue = (value != null) ? (ColorValue)value.Clone() : new ColorValue(ColorValueType.NoColor, ColorValueType.NoColor);
                BuildRows();
            }
        }

        /// <summary>
        /// Gets the resulting colour, or sets the value (converted to the current type) from a colour.
        /// </summary>
        public Color RGB
        {
            get { return PreviewColor(); }
            set
            {
                mValue.Color = value;
                BuildRows();
                OnValueChanged();
            }
        }

        public ColorSpaces.HSB HSB
        {
            get { return ColorSpaces.ColorToHSB(RGB); }
            set { RGB = ColorSpaces.HSB_ToColor(value); }
        }

        public event EventHandler ValueChanged;

        #endregion

        #region Private Methods

        /// <summary>
        /// Creates one labelled NumericUpDown per component of the current type.
        /// </summary>
        private void BuildRows()
        {
            while (mRows.Controls.Count > 0)
            {
                mRows.Controls[0].Dispose();
            }

            switch (mValue.CurrentType)
            {
                case ColorValueType.ColorXY:
                    AddRow("COLORPICKER_X", "x", 0, 1, 4, (decimal)mValue.XY.X, v => { ColorSpaces.YXY c = mValue.XY; c.X = (float)v; mValue.XY = c; });
                    AddRow("COLORPICKER_Y", "y", 0, 1, 4, (decimal)mValue.XY.Y2, v => { ColorSpaces.YXY c = mValue.XY; c.Y2 = (float)v; mValue.XY = c; });
                    break;
                case ColorValueType.ColorTemperature:
                    AddRow("COLORPICKER_TEMPERATURE", "Temperature (K)", ColorValue.MIN_TEMPERATURE, ColorValue.MAX_TEMPERATURE, 0, mValue.Temperature, v => mValue.Temperature = (ushort)v);
                    break;
                case ColorValueType.ColorRGB:
                case ColorValueType.ColorRGBW:
                    AddRow("COLORPICKER_RED", "Red", 0, 255, 0, mValue.RGBW.R, v => { ColorSpaces.RGBW c = mValue.RGBW; c.R = (byte)v; mValue.RGBW = c; });
                    AddRow("COLORPICKER_GREEN", "Green", 0, 255, 0, mValue.RGBW.G, v => { ColorSpaces.RGBW c = mValue.RGBW; c.G = (byte)v; mValue.RGBW = c; });
                    AddRow("COLORPICKER_BLUE", "Blue", 0, 255, 0, mValue.RGBW.B, v => { ColorSpaces.RGBW c = mValue.RGBW; c.B = (byte)v; mValue.RGBW = c; });
                    if (mValue.CurrentType == ColorValueType.ColorRGBW)
                    {
                        AddRow("COLORPICKER_WHITE", "White", 0, 255, 0, mValue.RGBW.W, v => { ColorSpaces.RGBW c = mValue.RGBW; c.W = (byte)v; mValue.RGBW = c; });
                    }
                    break;
                case ColorValueType.ColorHSV:
                case ColorValueType.ColorHSVW:
                    AddRow("COLORPICKER_HUE", "Hue (°)", 0, 360, 1, (decimal)mValue.HSV.H * 360, v => { ColorSpaces.HSB c = mValue.HSV; c.H = (float)v / 360f; mValue.HSV = c; });
                    AddRow("COLORPICKER_SATURATION", "Saturation (%)", 0, 100, 1, (decimal)mValue.HSV.S * 100, v => { ColorSpaces.HSB c = mValue.HSV; c.S = (float)v / 100f; mValue.HSV = c; });
                    AddRow("COLORPICKER_VALUE", "Value (%)", 0, 100, 1, (decimal)mValue.HSV.B * 100, v => { ColorSpaces.HSB c = mValue.HSV; c.B = (float)v / 100f; mValue.HSV = c; });
                    if (mValue.CurrentType == ColorValueType.ColorHSVW)
                    {
                        AddRow("COLORPICKER_WHITE", "White", 0, 255, 0, mValue.HSV.W, v => { ColorSpaces.HSB c = mValue.HSV; c.W = (byte)v; mValue.HSV = c; });
                    }
                    break;
                default:
                    AddRow("COLORPICKER_LEVEL", "Level (%)", 0, 100, 0, mValue.ScaleVal, v => mValue.ScaleVal = (byte)v);
                    break;
            }

            mRows.Height = Math.Max(mRows.Controls.Count / 2 * ROW_HEIGHT, mPreview.Height);
            mCancel.Location = new Point(mPreview.Right - mCancel.Width, mRows.Bottom + 12);
            mOk.Location = new Point(mCancel.Left - mOk.Width - 8, mCancel.Top);
            ClientSize = new Size(mPreview.Right + 12, mCancel.Bottom + 12);
            ShowPreview();
        }

        /// <summary>
        /// Adds a label and a NumericUpDown; theSetter writes a changed number into the edited value.
        /// </summary>
        private void AddRow(string theKey, string theDefault, decimal theMin, decimal theMax, int theDecimals, decimal theValue, Action<decimal> theSetter)
        {
            int top = mRows.Controls.Count / 2 * ROW_HEIGHT;
            Label theLabel = new Label { Text = XmlLangDictionary.Get(theKey, theDefault), Location = new Point(0, top + 3), Size = new Size(120, 20) };
            NumericUpDown theNumber = new NumericUpDown
            {
                Location = new Point(124, top),
                Width = 90,
                Minimum = theMin,
                Maximum = theMax,
                DecimalPlaces = theDecimals,
                Increment = (theDecimals > 2) ? 0.001m : ((theMax > 1000) ? 100 : 1),
                Value = Math.Min(theMax, Math.Max(theMin, theValue)),
            };
            theNumber.ValueChanged += (theSender, theArgs) =>
            {
                theSetter(theNumber.Value);
                ShowPreview();
                OnValueChanged();
            };
            mRows.Controls.Add(theLabel);
            mRows.Controls.Add(theNumber);
        }

        /// <summary>
        /// The sRGB colour of the edited value.
        /// </summary>
        private Color PreviewColor()
        {
            switch (mValue.CurrentType)
            {
                case ColorValueType.ColorTemperature:
                    if (mColorTable == null)
                    {
                        mColorTable = new ColorTable();
                    }
                    return mColorTable.ToColor(mValue.Temperature);
                case ColorValueType.ColorXY:
                    // ColorSpaces.XYZ clamps X, Y, Z to 0..1: take the brightest Y that keeps X and Z in range.
                    ColorSpaces.YXY xy = mValue.XY;
                    float z = 1f - xy.X - xy.Y2;
                    float brightness = Math.Min(1f, Math.Min(xy.X > 0 ? xy.Y2 / xy.X : 1f, z > 0 ? xy.Y2 / z : 1f));
                    return ColorSpaces.XyzConverter.ToColor(xy.X, xy.Y2, brightness);
                default:
                    return mValue.Color;
            }
        }

        private void ShowPreview()
        {
            // values without colour give Color.Transparent: show them opaque (white)
            mPreview.BackColor = Color.FromArgb(255, PreviewColor());
        }

        private void OnValueChanged()
        {
            if (ValueChanged != null)
            {
                ValueChanged(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
