/*
 * Provides the base type for exchanging property tables with a device. It defines the numeric
 * property ids, each id's bytes per entry, and the total table sizes. ByteCountTotal multiplies
 * the per-entry size from ByteCount by the number of entries (control gear units, groups, scenes,
 * effects, templates or commands). The read and write methods here only return empty arrays, 0 or
 * false, and Connect and Disconnect only flip a flag. The factory method returns a
 * HawkDeviceConnection with the given device, channel index and connectionless flag.
 */
using System;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    public class DeviceConnection : IDisposable
    {
        /// <summary>
        /// The numbers are the property ids used on the bus; ByteCount and ByteCountTotal map each
        /// id to its data size. Ids without a case there, such as PropertyTypeNone and Scene_Assign
        /// (212), size to 0.
        /// </summary>
        public enum PropertyType
        {
            PropertyTypeNone                    = 0,

            PropertyHawkFirmware                = 25,

            PropertyFirmware                    = 65,  // DALIE64-DCA total

            // DCA-App Definitions
            PropertyTypeEVG_Name                = 202,                // DT-x Type(Byte)   + 9Char x ASCII      - 64 EVG
            PropertyTypeEVG_Prop                = 203,                // Typ(Byte)         + SubTyp,Grp + Adr(Byte)      - 64 EVG
            PropertyTypeEVG_Static              = 204,                // Adr(24Bit)        + MinVal(Byte)   - 64 EVG
            PropertyTypeEVG_Status              = 205,                // Stat(5Byte)                        - 64 EVG
            PropertyTypeGroup_Dyn               = 206,                // Anzahl + 72x Values (Byte)          - 1 Array
            PropertyTypeGroup_Name              = 207,                // 9Char x ASCII                    - 16 Groups
            PropertyTypeGroup_Status            = 208,                // Stat(1Bits)                      - 16 Groups

            PropertyTypeGroup_Failure           = 209,                // Failure Group, Failure cause - Grp 17..32

            PropertyTypeGeneralFailure          = 210,                // Failure General

            PropertyTypeScene_Name              = 211,                // Scene Name   16 Chars + '\0'     17 Scenes
            PropertyTypeScene_Assign            = 212,                // EVG(64Bit) + 16Bit Scene No.
            PropertyTypeScene_DimmTime          = 213,                // DimmTimePerScene in 100ms         17 Scenes
            PropertyTypeScene_ItemValue         = 214,                // SceneValues x EVG x SceneNo.       1 Array
            PropertyTypeEFX_Step                = 216,                // 1 Eff.step(9Byte)                 500 Strings
            PropertyTypeEFX_Mode                = 217,                // 17 Eff.Steps + 1 Short + 1 Mode    32 Effects
            PropertyTypeCommand                 = 218,                // Command (Byte)                     1 Byte
            PropertyTypeConverterStatus         = 219,                // Off(Byte)+Err(Byte)+Mod(Court)+Maxvalue(Short) - 64 EVG
            PropertyTypeTestResult              = 221,                // lastTestType + lastTestResult+...  - 64 EVG
            PropertyTypeComissionSync           = 224,                // 64x(Adr(Byte) + Group(Byte))       - 64 EVG
            PropertyTypeColourC_Event           = 225,                // 10 Commands (31 Byte)              - 32 Commands
            PropertyTypeColourC_Assign          = 226,                // 8Bit Type,8Bit CmdCount,32Byte(CmdIds) - 16 Templates
            PropertyTypeExtCommand              = 227,                // ExtendedCommand(B),DaliCommand(S),GroupOrDali(B),GroupOrDaliMask(B),EvgOrDaliMask(L)
            PropertyTypeScene_KnxMap            = 228,                // 17 BITs  (0 = invalid, 1 = Mapped)
        }

        /// <summary>
        /// Returns the bytes of one table entry, or 0 for ids not listed. For example, EVG_Prop is
        /// 4 bytes per control gear unit and EVG_Static is 8.
        /// </summary>
        public static Int32 ByteCount(PropertyType type)
        {
            Int32 size = 0;
            switch (type)
            {
                case PropertyType.PropertyFirmware:          size = 3; break; // PropertyType.PropertyFirmware = 65
                case PropertyType.PropertyHawkFirmware:      size = 2; break; // PropertyType.PropertyHawkFirmware = 25

                case PropertyType.PropertyTypeEVG_Name:      size = 10; break;
                case PropertyType.PropertyTypeEVG_Prop:      size = 4; break; // PropertyType.PropertyTypeEVG_Prop = 203
                case PropertyType.PropertyTypeEVG_Static:    size = 8; break; // PropertyType.PropertyTypeEVG_Static = 204
                case PropertyType.PropertyTypeEVG_Status:    size = 5; break; // PropertyType.PropertyTypeEVG_Status = 205

                case PropertyType.PropertyTypeGroup_Dyn:     size = 6; break; // PropertyType.PropertyTypeGroup_Dyn = 206
                case PropertyType.PropertyTypeGroup_Name:    size = 10; break; // PropertyType.PropertyTypeGroup_Name = 207
                case PropertyType.PropertyTypeGroup_Status:  size = 8; break; // PropertyType.PropertyTypeGroup_Status = 208
                case PropertyType.PropertyTypeGroup_Failure: size = 6; break; // PropertyType.PropertyTypeGroup_Failure = 209

                case PropertyType.PropertyTypeGeneralFailure:     size = 10; break; // PropertyType.PropertyTypeGeneralFailure = 210

                case PropertyType.PropertyTypeScene_Name:    size = 10; break; // PropertyType.PropertyTypeScene_Name = 211
                case PropertyType.PropertyTypeScene_DimmTime:size = 1; break; // PropertyType.PropertyTypeScene_DimmTime = 213
                case PropertyType.PropertyTypeScene_ItemValue:size = 8; break; // PropertyType.PropertyTypeScene_ItemValue = 214
                case PropertyType.PropertyTypeScene_KnxMap:  size = 1; break; // PropertyType.PropertyTypeScene_KnxMap = 228

                case PropertyType.PropertyTypeEFX_Step:      size = 10; break; // PropertyType.PropertyTypeEFX_Step = 216
                case PropertyType.PropertyTypeEFX_Mode:      size = 1; break; // PropertyType.PropertyTypeEFX_Mode = 217

                case PropertyType.PropertyTypeCommand:       size = 3; break; // PropertyType.PropertyTypeCommand = 218
                case PropertyType.PropertyTypeConverterStatus: size = 5; break; // PropertyType.PropertyTypeConverterStatus = 219
                case PropertyType.PropertyTypeTestResult:    size = 10; break; // PropertyType.PropertyTypeTestResult = 221

                case PropertyType.PropertyTypeComissionSync: size = 2; break; // PropertyType.PropertyTypeComissionSync = 224

                case PropertyType.PropertyTypeColourC_Event: size = 10; break; // PropertyType.PropertyTypeColourC_Event = 225
                case PropertyType.PropertyTypeColourC_Assign:size = 10; break; // PropertyType.PropertyTypeColourC_Assign = 226
                case PropertyType.PropertyTypeExtCommand:    size = 8; break; // PropertyType.PropertyTypeExtCommand = 227
                default: break;
            }
            return size;
        }

        /// <summary>
        /// Gives the full table length in bytes. For example, EVG_Prop is 64 × 4 = 256, EVG_Name is
        /// 64 × 10 = 640 and ComissionSync is 64 × 2 = 128. Firmware ids are fixed sizes, and
        /// Command, GeneralFailure and ExtCommand are a single entry. Ids not listed give 0.
        /// </summary>
        public static Int32 ByteCountTotal(PropertyType theType)
        {
            Int32 numBytes = 0;
            switch (theType)
            {
                case PropertyType.PropertyFirmware:
                    numBytes = 3; //    TYP_UINT8,TYP_UINT8,TYP_UINT8           //  65 PropertyFirmware
                    break;
                case PropertyType.PropertyHawkFirmware:
                    numBytes = 2; //    TYP_UINT8,TYP_UINT8                     //  25 PropertyHawkFirmware
                    break;
                case PropertyType.PropertyTypeEVG_Name:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 202 PropertyTypeEVG_Name
                    break;
                case PropertyType.PropertyTypeEVG_Prop:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 203
                    break;
                case PropertyType.PropertyTypeEVG_Status:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 205
                    break;
                case PropertyType.PropertyTypeEVG_Static:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 204
                    break;
                case PropertyType.PropertyTypeGroup_Dyn:
                    // The dynamic table has one entry per group plus one per control gear unit,
                    // each sized by ByteCount.
                    numBytes = (Group.MAX_GROUP_COUNT + DevECG.MAX_ECG_COUNT) * ByteCount(theType); // 206
                    break;
                case PropertyType.PropertyTypeGroup_Name:
                    numBytes = Group.MAX_GROUP_COUNT * ByteCount(theType); // 207
                    break;
                case PropertyType.PropertyTypeGroup_Status:
                    numBytes = Group.MAX_GROUP_COUNT * ByteCount(theType); // 208
                    break;
                case PropertyType.PropertyTypeGroup_Failure:
                    numBytes = Group.MAX_GROUP_COUNT * ByteCount(theType); // 209
                    break;
                case PropertyType.PropertyTypeScene_Name:
                    numBytes = DeviceWrapper.MAX_SCENES * ByteCount(theType); // 211
                    break;
                case PropertyType.PropertyTypeScene_KnxMap:
                    numBytes = DeviceWrapper.MAX_SCENES * ByteCount(theType); // 228
                    break;
                case PropertyType.PropertyTypeScene_DimmTime:
                    numBytes = DeviceWrapper.MAX_SCENES * ByteCount(theType); // 213
                    break;
                case PropertyType.PropertyTypeScene_ItemValue:
                    // The scene value table is three-dimensional: every scene × every control gear
                    // unit × 8 bytes.
                    numBytes = DeviceWrapper.MAX_SCENES * DevECG.MAX_ECG_COUNT * ByteCount(theType); // 214
                    break;
                case PropertyType.PropertyTypeEFX_Step:
                    numBytes = DeviceWrapper.MAX_EFFECT_STEPS * ByteCount(theType); // 216
                    break;
                case PropertyType.PropertyTypeEFX_Mode:
                    numBytes = DeviceWrapper.MAX_EFFECTS * ByteCount(theType); // 217
                    break;
                case PropertyType.PropertyTypeCommand:
                    numBytes = ByteCount(theType); // 218
                    break;
                case PropertyType.PropertyTypeGeneralFailure:
                    numBytes = ByteCount(theType); // 210
                    break;
                case PropertyType.PropertyTypeConverterStatus:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 219
                    break;
                case PropertyType.PropertyTypeTestResult:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 221
                    break;
                case PropertyType.PropertyTypeComissionSync:
                    numBytes = DevECG.MAX_ECG_COUNT * ByteCount(theType); // 224
                    break;
                case PropertyType.PropertyTypeColourC_Event:
                    numBytes = DeviceWrapper.MAX_TPL_COMMANDS * ByteCount(theType); // 225
                    break;
                case PropertyType.PropertyTypeColourC_Assign:
                    numBytes = DeviceWrapper.MAX_TEMPLATES * ByteCount(theType); // 226
                    break;
                case PropertyType.PropertyTypeExtCommand:
                    numBytes = ByteCount(theType); // 227
                    break;
                default:
                    break;
            }
            return numBytes;
        }

        /// <summary>
        /// Channel object ids start here, and each connection adds its index to it.
        /// </summary>
        private const Byte BaseObjId = 6;

        private Device mDevice;
        private Boolean mIsConnected;

        public DeviceConnection(Device theDevice, Int32 theIndex = 0, Boolean isConnectionLess = false)
        {
            this.mDevice = theDevice;
            // The byte cast keeps the low 8 bits in the default unchecked context. Index 0 gives
            // 6, index 2 gives 8, and index 250 wraps round to 0.
            this.ChannelObjId = (Byte)(BaseObjId + theIndex);
            this.IsConnectionLess = isConnectionLess;
        }

        public Byte ChannelObjId { get; private set; }

        public Boolean IsConnectionLess { get; internal set; }

        #region public methods

        public static DeviceConnection createDeviceConnection(Device theDevice, Int32 theIndex, Boolean isConnectionLess = false, Boolean useIpConnection = false)
        {
            // Every call builds a HawkDeviceConnection with the device, index and connectionless
            // flag that were passed in.
            return new HawkDeviceConnection(theDevice, theIndex, isConnectionLess);
        }

        /// <summary>
        /// Return the device associated with this connection.
        /// </summary>
        public Device Device { get { return mDevice; } }

        /// <summary>
        /// Derived types may override the getter or set it through the protected setter; the base
        /// Connect and Disconnect write the field directly.
        /// </summary>
        public virtual Boolean IsConnected
        {
            get { return mIsConnected; }
            protected set { mIsConnected = value; }
        }

        public virtual void Connect()
        {
            mIsConnected = true;
        }

        public virtual void Disconnect()
        {
            mIsConnected = false;
        }

        /// <summary>
        /// The base returns an empty array; derived connections override these overloads to fetch
        /// data.
        /// </summary>
        public virtual Byte[] ReadProperty(PropertyType type, UInt16 count, Boolean Is18)
        {
            return new byte[] { };
        }
        public virtual Byte[] ReadProperty(PropertyType type, UInt16 count)
        {
            return new byte[] { };
        }

        public virtual Byte[] ReadProperty(PropertyType type, UInt16 index, UInt16 count)
        {
            return new byte[] { };
        }

        public virtual Byte[] ReadFirmwareProperty()
        {
            return new byte[] { };
        }

        /// <summary>
        /// The base reports a table size of 0.
        /// </summary>
        public virtual Int32 ReadPropertyTableSize(PropertyType theProperty)
        {
            return 0;
        }

        public virtual Boolean WritePropertyTableSize(PropertyType theProperty, Int32 theSize)
        {
            return false;
        }

        /// <summary>
        /// The base writes nothing and reports failure; the overload that takes objId names the
        /// object explicitly, while the others pass no object id.
        /// </summary>
        public virtual Boolean WriteProperty(PropertyType type, Byte[] value, UInt16 count)
        {
            return false;
        }

        public virtual Boolean WriteProperty(PropertyType type, Byte[] value, UInt16 index, UInt16 count)
        {
            return false;
        }

        public virtual Boolean WriteProperty(Byte objId, PropertyType type, Byte[] value, UInt16 index, UInt16 count)
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Only drops the device reference, so Device returns null afterwards. Disconnect is not
        /// called, so IsConnected keeps its last value.
        /// </summary>
        public virtual void Dispose()
        {
            mDevice = null;
        }
    }
}
