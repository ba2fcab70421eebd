/*
 * Static helpers that turn numeric parameter values and marshalable structs into byte arrays and
 * back, pack a ColorValue into a ColorProp or four bytes, and map between the color-related enums.
 * Also formats bytes as hex, trims and truncates strings, reads names from a byte table, builds
 * localized enum descriptions through XmlLangDictionary, and inserts ControllerItems into a list
 * kept ordered by Index. The numeric conversions go through BitConverter, so their byte order
 * follows the machine's endianness, while the color packing always writes 16-bit values low byte
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ColorPicker.Base;
using Dalie64.Localization;
using Knx.Ets.Sdk;
using Knx.Ets.Sdk.Project;
using Briritor.Dalie64.DcaApp;

namespace Dalie64.DcaApp
{
    public static class Utils
    {

        #region Property Extensions to convert from and to byte[] 

        /// <summary>
        /// Only these exact types count as numeric for IsNumeric and the parameter byte helpers.
        /// </summary>
        static HashSet<Type> NumericTypes = new HashSet<Type>() { typeof(byte),typeof(sbyte),typeof(short),typeof(ushort),typeof(int),typeof(uint),typeof(long),typeof(ulong),typeof(float),typeof(double),typeof(decimal) };


        public static bool IsNumeric(this Object theItem)
        {
            // Matches the exact runtime type, so enums or other wrapper types are not numeric; a
            // null item throws NullReferenceException on GetType.
            return (NumericTypes.Contains(theItem.GetType()));
        }

        public static byte[] GetNumericBytes(Object theValue)
        {
            // Byte and sbyte are widened to short, so they yield two bytes (byte 0x7F gives
            // {0x7F,0x00} on little-endian, sbyte -1 gives {0xFF,0xFF}); other handled types yield
            // their natural size, and any unhandled type code returns null.
            switch (Type.GetTypeCode(theValue.GetType()))
            {
                case TypeCode.SByte: return BitConverter.GetBytes((short)(sbyte)theValue);
                case TypeCode.Byte: return BitConverter.GetBytes((short)(byte)theValue);
                case TypeCode.Int16: return BitConverter.GetBytes((short)theValue);
                case TypeCode.UInt16: return BitConverter.GetBytes((ushort)theValue);
                case TypeCode.Int32: return BitConverter.GetBytes((Int32)theValue);
                case TypeCode.UInt32: return BitConverter.GetBytes((UInt32)theValue);
                case TypeCode.Int64: return BitConverter.GetBytes((Int64)theValue);
                case TypeCode.UInt64: return BitConverter.GetBytes((UInt64)theValue);
                case TypeCode.Single: return BitConverter.GetBytes((Single)theValue);
                case TypeCode.Double: return BitConverter.GetBytes((Double)theValue);
            }            
            return null;
        }

        public static Object SetNumericBytes(Type theType, byte[] theValue)
        {          
            // Reads from offset 0, and byte and sbyte use only the first byte, which on
            // little-endian is the low byte of GetNumericBytes' two-byte output. A buffer shorter
            // than the target size makes BitConverter throw, and an unhandled type returns null.
            switch (Type.GetTypeCode(theType))
            {
                case TypeCode.Byte: return theValue[0];
                case TypeCode.SByte: return (sbyte)theValue[0];
                case TypeCode.Int16: return BitConverter.ToInt16(theValue, 0);
                case TypeCode.UInt16: return BitConverter.ToUInt16(theValue, 0);
                case TypeCode.Int32: return BitConverter.ToInt32(theValue, 0);
                case TypeCode.UInt32: return BitConverter.ToUInt32(theValue, 0);
                case TypeCode.Int64: return BitConverter.ToInt64(theValue, 0);
                case TypeCode.UInt64: return BitConverter.ToUInt64(theValue, 0);
                case TypeCode.Single: return BitConverter.ToSingle(theValue, 0);
                case TypeCode.Double: return BitConverter.ToDouble(theValue, 0);             
            }          
            return null;
        }

        public static byte[] GetPropertyBytes(this ParameterInstanceRef theParameter)
        {
            byte[] lResult = null;

            // A null parameter, a null value or a non-numeric value gives null.
            if (theParameter != null && theParameter.Value != null && theParameter.Value.IsNumeric() == true)
                return GetNumericBytes(theParameter.Value);
            return lResult;
        }

        public static void SetPropertyBytes(this ParameterInstanceRef theParameter, byte[] theBytes)
        {
            // The target type comes from the current value, so the parameter keeps its CLR type;
            // nothing happens when the parameter or its value is null or non-numeric.
            if (theParameter != null && theParameter.Value != null && theParameter.Value.IsNumeric() == true)
                theParameter.Value = SetNumericBytes(theParameter.Value.GetType(), theBytes);
        }

        #endregion

        #region Struct to Byte-Array

        public static byte[] ToByteArray(this Object theObject)
        {
            // Marshal.SizeOf gives the unmanaged layout size, so the bytes follow the marshaled
            // layout of the struct and not its managed one.
            int aSize = Marshal.SizeOf(theObject);
            byte[] lResult = new byte[aSize];
            IntPtr aSourceArrayPointer = Marshal.AllocHGlobal(aSize);
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(theObject, aSourceArrayPointer, false);
            Marshal.Copy(aSourceArrayPointer, lResult, 0, aSize);
            Marshal.FreeHGlobal(aSourceArrayPointer);
            return lResult;
        }

        public static T ToStructure<T>(this byte[] theBuffer)
        {
            // Null or short buffers throw; bytes beyond the struct size are ignored.
            if (theBuffer == null || theBuffer.Length < Marshal.SizeOf(typeof(T)))
                throw new Exception(String.Format("[Utils.ToStructure]: Missing bytes to create struct of type {0}", typeof(T)));
            // Pinning lets the struct be read straight from the array without an unmanaged copy;
            // the handle is freed right after reading.
            GCHandle aHandle = GCHandle.Alloc(theBuffer, GCHandleType.Pinned);
            T stuff = (T)Marshal.PtrToStructure(aHandle.AddrOfPinnedObject(), typeof(T));
            aHandle.Free();
            return stuff;

        }

        /// <summary>
        /// Load an Object (Struct) from a Byte-Array
        /// </summary>
        /// <typeparam name="T">Type of the Struct</typeparam>
        /// <param name="theBuffer">Byte-Array</param>
        /// <returns></returns>
        public static T ToObject<T>(this byte[] theBuffer)
        {
            // For a null or empty buffer this stays null, so a reference-type T comes back null.
            Object lStruct = null;

            if (theBuffer != null && theBuffer.Length > 0)
            {
                IntPtr aPtr = IntPtr.Zero;
                try
                {
                    Type aType = typeof(T);
                    int aSize = Marshal.SizeOf(aType);
                    if (aSize > 0)
                    {
                        if (theBuffer.Length < aSize)
                            throw new Exception(string.Format("[Utils.ToObject]: Missing bytes to create object of type {0}", aType));
                        // Copies into temporary unmanaged memory before marshaling; the finally
                        // block frees it even when PtrToStructure throws.
                        aPtr = Marshal.AllocHGlobal(aSize);
                        if (aPtr != IntPtr.Zero)
                        {
                            Marshal.Copy(theBuffer, 0, aPtr, aSize);
                            lStruct = Marshal.PtrToStructure(aPtr, aType);
                        }
                        else
                            throw new Exception(string.Format("[Utils.ToObject]: No memory available to create object of type {0}", aType));                           
                    }
                }
                finally
                {
                    if (aPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(aPtr);
                }
            }
            return (T)lStruct;
        }

        #endregion Struct to Byte-Array

        #region Color-Handling

        public static ETSParameters.ColorProp ColorToProperty(this ColorValue theValue)
        {
            ETSParameters.ColorProp lResult = new ETSParameters.ColorProp();

            switch (theValue.CurrentType)
            {
                case ColorValueType.NoColor:
                    // Scale is a percentage mapped to 0–255: 50 gives 127.5, which Math.Round
                    // rounds to the even 128.
                    lResult.Scale = (byte)Math.Round((theValue.ScaleVal * 255.0 / 100.0));
                    break;

                case ColorValueType.ColorTemperature:
                    lResult.Temperature = (theValue.Temperature == 0) ? (ushort)0 : theValue.Temperature;
                    break;

                case ColorValueType.ColorXY:
                    // X and Y fractions are scaled to 0–65535; 0.5 gives 32767.5, which rounds to
                    // 32768. Y is read from XY.Y2.
                    lResult.XY.X = (ushort)Math.Round(theValue.XY.X * 65535.0f);
                    lResult.XY.Y = (ushort)Math.Round(theValue.XY.Y2 * 65535.0f);
                    break;

                case ColorValueType.ColorRGB:
                case ColorValueType.ColorRGBW:
                    lResult.RGBW.R = theValue.RGBW.R;
                    lResult.RGBW.G = theValue.RGBW.G;
                    lResult.RGBW.B = theValue.RGBW.B;
                    // Plain RGB sends W as 0, while RGBW copies the stored W.
                    lResult.RGBW.W = (theValue.CurrentType == ColorValueType.ColorRGB) ? (byte)0 : theValue.RGBW.W;
                    break;

                case ColorValueType.ColorHSV:
                case ColorValueType.ColorHSVW:
                    // Hue, saturation and brightness fractions become 0–255; W stays 0 for plain
                    // HSV. Types not listed leave a default ColorProp.
                    lResult.HSVW.H = (byte)Math.Round(theValue.HSV.H * 255.0);
                    lResult.HSVW.S = (byte)Math.Round(theValue.HSV.S * 255.0);
                    lResult.HSVW.V = (byte)Math.Round(theValue.HSV.B * 255.0);
                    lResult.HSVW.W = (theValue.CurrentType == ColorValueType.ColorHSV) ? (byte)0 : theValue.HSV.W;
                    break;
            }
            return lResult;
        }

        public static byte[] ColorToBytes(this ColorValue TheValue)
        {
            // Always four bytes whatever the color type; unused positions are 0.
            byte[] lResult = new byte[4];

            switch (TheValue.CurrentType)
            {
                case ColorValueType.NoColor:
                    lResult[0] = (byte)Math.Round((TheValue.ScaleVal * 255.0 / 100.0));
                    lResult[3] = lResult[2] = lResult[1] = 0x00;
                    break;

                case ColorValueType.ColorTemperature:
                    ushort ProTemperature = (TheValue.Temperature == 0) ? (ushort)0 : TheValue.Temperature;
                    // Low byte first: 2700 (0x0A8C) gives {0x8C,0x0A,0x00,0x00}.
                    lResult[0] = (byte)(ProTemperature & 0xFF);
                    lResult[1] = (byte)((ProTemperature >> 8) & 0xFF);
                    lResult[2] = 0x00;
                    lResult[3] = 0x00;
                    break;

                case ColorValueType.ColorXY:
                    ushort ushortX = (ushort)Math.Round(TheValue.XY.X * 65535.0f);
                    ushort ushortY = (ushort)Math.Round(TheValue.XY.Y2 * 65535.0f);
                    // X goes in bytes 0–1 and Y in bytes 2–3, each low byte first.
                    lResult[0] = (byte)(ushortX & 0xFF);
                    lResult[1] = (byte)((ushortX >> 8) & 0xFF);
                    lResult[2] = (byte)(ushortY & 0xFF);
                    lResult[3] = (byte)((ushortY >> 8) & 0xFF);
                    break;

                case ColorValueType.ColorRGBW:
                    lResult[0] = TheValue.RGBW.R;
                    lResult[1] = TheValue.RGBW.G;
                    lResult[2] = TheValue.RGBW.B;
                    lResult[3] = TheValue.RGBW.W;
                    break;

                case ColorValueType.ColorRGB:
                    lResult[0] = TheValue.RGBW.R;
                    lResult[1] = TheValue.RGBW.G;
                    lResult[2] = TheValue.RGBW.B;
                    lResult[3] = 0x00;
                    break;
                case ColorValueType.ColorHSV:
                    lResult[0] = (byte)Math.Round(TheValue.HSV.H * 255.0f);
                    lResult[1] = (byte)Math.Round(TheValue.HSV.S * 255.0f);
                    lResult[2] = (byte)Math.Round(TheValue.HSV.B * 255.0f);
                    lResult[3] = 0;
                    break;
                case ColorValueType.ColorHSVW:
                    lResult[0] = (byte)Math.Round(TheValue.HSV.H * 255.0f);
                    lResult[1] = (byte)Math.Round(TheValue.HSV.S * 255.0f);
                    lResult[2] = (byte)Math.Round(TheValue.HSV.B * 255.0f);
                    lResult[3] = TheValue.HSV.W;
                    break;
                default:
                    // Unlisted types such as None give four zero bytes.
                    lResult[3] = lResult[2] = lResult[1] = lResult[0] = 0x00;
                    break;
            }
            return lResult;
        }

        public static ETSParameters.DeviceExtCommand ToDeviceExtCommand(this ColorValueType theType)
        {
            switch (theType)
            {
                // Any color type without a matching command maps to DeviceExtCommand.None.
                case ColorValueType.ColorXY: return ETSParameters.DeviceExtCommand.ColorXY;
                case ColorValueType.ColorTemperature: return ETSParameters.DeviceExtCommand.ColorTemp;
                case ColorValueType.ColorRGBW: return ETSParameters.DeviceExtCommand.ColorRGBW;
                case ColorValueType.ColorRGB: return ETSParameters.DeviceExtCommand.ColorRGB;
                case ColorValueType.ColorHSV: return ETSParameters.DeviceExtCommand.ColorHSV;
                case ColorValueType.ColorHSVW: return ETSParameters.DeviceExtCommand.ColorHSVW;
                default: return ETSParameters.DeviceExtCommand.None;
            }
        }
        public static ColorValueType ToColorValueType(this Templates.TplFunc theTplFunc)
        {
            // TplFunc values without a color counterpart stay NoColor.
            ColorValueType lResult = ColorValueType.NoColor;

            switch (theTplFunc)
            {
                case Templates.TplFunc.ColourTemp: lResult = ColorValueType.ColorTemperature; break;
                case Templates.TplFunc.ColourXY: lResult = ColorValueType.ColorXY; break;
                case Templates.TplFunc.ColourRGBW: lResult = ColorValueType.ColorRGBW; break;
                case Templates.TplFunc.ColourRGB: lResult = ColorValueType.ColorRGB; break;
                case Templates.TplFunc.ColourHSV: lResult = ColorValueType.ColorHSV; break;
                case Templates.TplFunc.ColourHSVW: lResult = ColorValueType.ColorHSVW; break;
            }
            return lResult;
        }

        #endregion


        /// <summary>
        /// Format a byte-array into a Hex-String
        /// </summary>
        /// <param name="theBytes"></param>
        /// <returns></returns>
        public static String ToHex(this byte[] theBytes)
        {
            // Default form has one leading "0x" and no separator: {0x1A,0xFF} gives "0x1aff".
            return ToHex(theBytes, ToHexOptions.AddGlobalPreambel, (char)0);
        }

        [Flags]
        public enum ToHexOptions { AddGlobalPreambel = 1, AddAllPreambel = 2 }

        /// <summary>
        /// A separator of (char)0 means none. When one is given it follows every byte, including
        /// the last. With AddAllPreambel and ' ', {0x1A,0xFF} gives "0x1a 0xff ".
        /// </summary>
        public static string ToHex(this byte[] theBytes, ToHexOptions theOptions, char theSeparator)
        {
            var builder = new StringBuilder(3 * theBytes.Length);

            foreach (Byte b in theBytes) 
            {
                // AddAllPreambel prefixes every byte, while AddGlobalPreambel is cleared after its
                // first use so it prefixes only the first byte.
                if (((theOptions & (ToHexOptions.AddGlobalPreambel | ToHexOptions.AddAllPreambel)) != 0))
                {
                    builder.Append("0x");
                    theOptions &= ~ToHexOptions.AddGlobalPreambel;
                }
                // Each byte is written as two lowercase hex digits.
                builder.AppendFormat("{0:x2}", b);              
                if (theSeparator != 0)
                    builder.Append(theSeparator);
            }
            return builder.ToString();
        }

        public static String ExtractParamName(ParameterInstanceRef theParameter)
        {
            // A null parameter gives null; otherwise the name of its ParameterRef is used.
            if (theParameter != null)  
                return ExtractParamName(theParameter.ParameterRef.Name);
            return null;
        }

        public static String ExtractParamName(this String theName)
        {
            // Keeps the text after the last '-' in lowercase, so "P-01-Dimming" gives "dimming";
            // with no '-', LastIndexOf returns -1 and the whole name is kept. Null or empty gives
            // an empty string.
            if (!String.IsNullOrEmpty(theName))            
                return theName.Substring(theName.LastIndexOf('-') + 1).ToLower();
            return String.Empty;
        }

        public static String Reverse(this String TheText)
        {
            // Null input gives an empty string rather than null.
            if (String.IsNullOrEmpty(TheText))
                return String.Empty;
            char[] aChars = TheText.ToCharArray();
            Array.Reverse(aChars);
            return new string(aChars);
        }

        public static String TruncateLines(this String theText, int theNumOfLines = 5)
        {
            int i = 0;
            String aResult = theText;

            // Counts newlines and, at the requested count, cuts right after that newline and
            // appends a marker. With 2 lines, "a\nb\nc" gives "a\nb\n\n....\n". Text with fewer
            // newlines is returned unchanged.
            while (i < aResult.Length)
            {
                if (aResult[i++] == '\n')
                    theNumOfLines--;
                if (theNumOfLines == 0)
                {
                    aResult = aResult.Substring(0, i) + "\n....\n" ;
                    break;
                }                    
            }
            return aResult;
        }


        public static String GetItemName(Byte[] theNameTable, int thePosition, int theLength)
        {
            try
            {
                String lName = String.Empty;
                // Drops trailing zero padding from the fixed-length field before decoding.
                while (theLength > 0 && theNameTable[thePosition + theLength - 1] == 0)
                    theLength--;
                if (theLength > 0)
                {
                    // TrimEnd with an empty array removes trailing whitespace, and a name that is
                    // only whitespace becomes empty.
                    lName = Encoding.UTF8.GetString(theNameTable, thePosition, theLength).TrimEnd(new char[] { });
                    if (string.IsNullOrWhiteSpace(lName))
                        lName = string.Empty;
                }
                return lName;                
            }
            catch (Exception)
            {
                // On any exception, the name is rebuilt from the bytes in the range that are at or
                // above 0x20, which drops control characters.
                List<Byte> lBytes = new List<byte>();
                for (int i = thePosition; i < thePosition + theLength; i++)
                {
                    Byte b = theNameTable[i];
                    if (b >= 0x20)
                        lBytes.Add(b);
                }
                return Encoding.UTF8.GetString(lBytes.ToArray()); 
            }
        }

        #region Localization and adherence to description

        /// <summary>
        /// Find the description attribute of an enum
        /// If non exists, return the string representation of the enum
        /// </summary>
        public static string GetEnumDescription(this Enum theValue)
        {

            if (theValue == null)
                throw new ArgumentNullException("value");

            var type = theValue.GetType();
            var description = theValue.ToString();

            // GetField finds nothing for a value with no defined name, such as a combined flags
            // value, and then the ToString text is kept. Otherwise the first DescriptionAttribute
            // wins, or the converter text when there is none.
            var fieldInfo = type.GetField(description);
            if (fieldInfo != null)
            {
                DescriptionAttribute[] attrs = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);

                // Return the first if there was a match.
                if (attrs != null && attrs.Length > 0)
                    description = attrs[0].Description;
                else
                    description = theValue.ToText();
            }
            var lName = Enum.GetName(type, theValue);

            // Looks up the key TYPE_ITEM_NAME in uppercase, for example MODE_ITEM_AUTO, falling
            // back to the description. A value with no defined name yields a key ending in
            // "_ITEM_".
            return XmlLangDictionary.Get(type.Name.ToUpper() + "_ITEM_" + (String.IsNullOrEmpty(lName) ? string.Empty : lName.ToUpper()), description);

        }

        /// <summary>
        /// Gave a Enum type I will return a ILis with a KeyValuePair tupel of the int value 
        /// and the description
        /// </summary>
        public static IList ToList(Type theType)
        {
            if (theType == null)                
                throw new ArgumentNullException("type");

            var lList = new ArrayList();
            var enumValues = Enum.GetValues(theType);

            // Entries pair the localized description with the value, in Enum.GetValues order.
            foreach (Enum lKey in enumValues)                         
                lList.Add(new KeyValuePair<string, Enum>(GetEnumDescription(lKey), lKey));
            return lList;
        }

        public static IList ToTranslatedList(Type theType, String thePreambel = "TPL_")
        {
            if (theType == null)
                throw new ArgumentNullException("type");

            var lList = new ArrayList();
            var enumValues = Enum.GetValues(theType);

            foreach (Enum lKey in enumValues)
            {
                string lDescription = GetEnumDescription(lKey);                
                // The key is the preamble plus the description in uppercase, with spaces turned
                // into underscores: "Warm White" gives "TPL_WARM_WHITE". The description itself is
                // the fallback.
                lList.Add(new KeyValuePair<string, Enum>(XmlLangDictionary.Get(thePreambel + lDescription.ToUpper().Replace(' ','_'), lDescription), lKey));
            }
            return lList;
        }

        /// <summary>
        /// recover any attribute (if set) for an enum
        /// </summary>
        public static TAttribute GetAttribute<TAttribute>(this Enum theValue) where TAttribute : Attribute
        {
            Type type = theValue.GetType();
            var name = Enum.GetName(type, theValue);
            // Returns null when the attribute is absent and throws when it appears more than once;
            // an undefined value gets a null name, and GetField then throws.
            return type.GetField(name)
                        .GetCustomAttributes(false)
                        .OfType<TAttribute>()
                        .SingleOrDefault();
        }

        /// <summary>
        /// Transform an enum to its text representation
        /// </summary>
        public static String ToText(this Enum theValue)
        {
            // Uses the type's converter, which gives the member name for enums.
            return TypeDescriptor.GetConverter(theValue.GetType()).ConvertToString(theValue);
        }

        public static bool IsColorType(this ColorValueType  theType)
        {
            // Both NoColor and None count as non-color.
            return (theType != ColorValueType.NoColor && theType != ColorValueType.None);
        }

        #endregion


        public static string GetAssemblyAttribute<T>(Func<T, String> theValue) where T : Attribute 
        {
            // Reads the attribute from the assembly containing Utils; when it is absent, null is
            // passed to the selector.
            T rAttribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            return theValue(rAttribute);
        }

        public static void SortedInsert(this IList theCollection, ControllerItem theItem)
        {
            if (theCollection != null && theItem != null)
            {
                // Inserts before the first item with a larger Index and appends when none is
                // larger, so the list must already be ascending and hold only ControllerItems.
                // With indices 1,3,5, adding 4 lands at position 2, while adding 3 changes
                // nothing, because an equal Index is never inserted.
                for (int i = 0; i < theCollection.Count; i++)
                {
                    ControllerItem lItem = (ControllerItem)theCollection[i];
                    if (lItem.Index >= theItem.Index)
                    {
                        if (lItem.Index > theItem.Index)
                            theCollection.Insert(i, theItem);
                        return;
                    }
                }
                theCollection.Add(theItem);
            } 
        }

    }

    /// <summary>
    /// Carries the parameter whose value changed; it can only be set through the constructor.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(ParameterInstanceRef theParameter)
        {
            Parameter = theParameter;        
        }

        public ParameterInstanceRef Parameter { get; private set; }
    }   
}
