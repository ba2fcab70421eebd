/*
 * Loads a table of temperature rows from an embedded resource and answers colour lookups by row or
 * by temperature. Each resource line holds six or more semicolon-separated fields: a temperature
 * value, x and y chromaticity, and red, green and blue bytes. Rows are kept in file order in one
 * list. IndexOf and ColorOf address rows relative to the first row's temperature value. ToColor
 * and ToXY address rows relative to ColorValue.MIN_TEMPERATURE and fall back to ColorSpaces
 * calculations outside the table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace ColorPicker.Base
{
   public class ColorTable
   {
      /// <summary>
      /// One parsed row, holding its temperature index, its chromaticity and its 8-bit RGB colour.
      /// </summary>
      private struct ColorRecord
      {
         /// <summary>
         /// The file's temperature value minus the first parsed row's value, or the counter idx
         /// when the first field doesn't parse.
         /// </summary>
         public UInt16 TemperatureIdx;
         public ColorSpaces.XY XY;
         public byte R;
         public byte G;
         public byte B;
      }

      private List<ColorRecord> mColorTable;
      /// <summary>
      /// The first field of the first row whose temperature parses; IndexOf subtracts it to turn a
      /// scaled temperature into a row number.
      /// </summary>
      private int mLowerIndex;
      /// <summary>
      /// Temperature units per table row: a temperature of 2750 becomes 27 before any offset.
      /// </summary>
      private const UInt16 mTemperatureScale = 100;

      public ColorTable()
      {
         // -1 means no row has set the offset yet, so the first parseable row sets it.
         mLowerIndex = -1;
         mColorTable = new List<ColorRecord>(400);

         int line = 0;
         int idx = 0;
         Assembly assembly = Assembly.GetExecutingAssembly();
         using (StreamReader file = new StreamReader(new MemoryStream(BRATAZO.ColorPicker.Resources.color_table_K_xy_rgb)))
         {
            string buf;
            while ((buf = file.ReadLine()) != null)
            {
               string[] token = buf.Split(';');
               // Lines with fewer than six fields are skipped, and fields after the sixth are
               // ignored.
               if (token.Length > 5)
               {
                  ushort i;
                  ColorRecord rec = new ColorRecord();
                  if (UInt16.TryParse(token[0], out i))
                  {
                     // Only the first parseable row sets the offset: if it holds 10, a later row
                     // holding 27 gets TemperatureIdx 17.
                     if (mLowerIndex < 0)
                     {
                        mLowerIndex = i;
                     }
                     rec.TemperatureIdx = (UInt16)(i - mLowerIndex);
                  }
                  else
                  {
                     rec.TemperatureIdx = (UInt16)idx;
                  }

                  float x;
                  float y;

                  // The invariant culture makes '.' the decimal separator on every locale; a field
                  // that fails to parse leaves 0.
                  float.TryParse(token[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out x);
                  float.TryParse(token[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out y);

                  // Text outside 0..255 or not numeric fails to parse and leaves the channel at 0.
                  byte.TryParse(token[3], out rec.R);
                  byte.TryParse(token[4], out rec.G);
                  byte.TryParse(token[5], out rec.B);

                  rec.XY.X = x;
                  rec.XY.Y = y;

                  mColorTable.Add(rec);
               }
               line++;
            }
         }
      }

      #region Public Methods

      public int Length
      {
         get { return (mColorTable != null) ? mColorTable.Count : 0; }
      }

      /// <summary>
      /// Returns black for any row outside the table.
      /// </summary>
      public Color ColorOf(int theIndex)
      {
         if ((mColorTable != null) && (theIndex >= 0) && (theIndex < mColorTable.Count))
         {
            ColorRecord record = mColorTable[theIndex];
            return Color.FromArgb(record.R, record.G, record.B);
         }
         else
         {
            return Color.Black;
         }
      }

      /// <summary>
      /// With a first temperature value of 10, a temperature of 2750 gives 2750/100 - 10 = 17. The
      /// result is clamped to 0..Count-1, and 0 is returned for an empty table.
      /// </summary>
      public int IndexOf(UInt16 theTemperature)
      {
         if ((mColorTable != null) && (mColorTable.Count > 0))
         {
            // Integer division truncates, so 2700 and 2799 land on the same row.
            int result = (theTemperature / mTemperatureScale) - mLowerIndex;
            if (result < 0)
            {
               return 0;
            }
            else if (result >= mColorTable.Count)
            {
               return mColorTable.Count - 1;
            }
            return result;
         }
         else
         {
            return 0;
         }
      }

      /// <summary>
      /// Uses ColorValue.MIN_TEMPERATURE as the offset instead of the table's first value.
      /// Temperatures past the table go to ColorSpaces.Temperature_ToColor.
      /// </summary>
      public Color ToColor(UInt16 theTemperature)
      {
         UInt16 idx = (UInt16)((theTemperature - ColorValue.MIN_TEMPERATURE) / mTemperatureScale);
         if ((idx >= 0) && (idx < mColorTable.Count))
         {
            ColorRecord record = mColorTable[idx];
            return Color.FromArgb(record.R, record.G, record.B);
         }
         return ColorPicker.Base.ColorSpaces.Temperature_ToColor(theTemperature);
      }

      /// <summary>
      /// Row lookup matches ToColor. Outside the table, the computed colour is converted to XYZ,
      /// and X and Y are divided by xyz.Sum().
      /// </summary>
      public ColorSpaces.XY ToXY(UInt16 theTemperature)
      {
         UInt16 idx = (UInt16)((theTemperature - ColorValue.MIN_TEMPERATURE) / mTemperatureScale);
         if ((idx >= 0) && (idx < mColorTable.Count))
         {
            return mColorTable[idx].XY;
         }

         ColorSpaces.XYZ xyz = new ColorSpaces.XYZ();
         ColorSpaces.XyzConverter.ToColorSpace(ColorPicker.Base.ColorSpaces.Temperature_ToColor(theTemperature), ref xyz);
         // The IsNull check gives (0, 0) rather than dividing by a null XYZ.
         return new ColorSpaces.XY
         {
            X = xyz.IsNull() ? 0f : (xyz.X / xyz.Sum()),
            Y = xyz.IsNull() ? 0f : (xyz.Y / xyz.Sum()),
         };
      }

      #endregion
   }
}
