/*
 * Connects to one device through a device-management object and reads and writes its properties,
 * mapping each property type to the data type used for the transfer. Connect creates the
 * management object lazily and caps the transfer length. It recovers from two failures: an
 * unsupported connectionless mode, by reopening with connections, and a refused authorisation, by
 * asking the user for a key and retrying. Every read and write calls Connect first when not
 * connected. Any connect failure disposes the management object, so the next call starts again
 * from creation.
 */
namespace Dalie64.DcaApp
{
    using System;


    using Knx.Ets.Common.Types;
    using Knx.Ets.Common.Types.Enumerations;

    using Knx.Ets.Sdk.Dialogs;
    using Knx.Ets.Sdk.Project;
    using Knx.Ets.Sdk.Network;

    using Dalie64.Localization;

    using Briritor.Dalie64.DcaApp;

    public class HawkDeviceConnection : DeviceConnection
    {
        /// <summary>
        /// Created on the first Connect; set back to null when Connect fails or the connection is
        /// disposed.
        /// </summary>
        private DeviceManagement mDeviceManagement;

        /// <summary>
        /// Shows the key dialog modally and returns the entered key on OK. On Cancel or close it
        /// returns 0xFFFFFFFF, which is still passed to TryChangeAuthorization.
        /// </summary>
        private Func<uint> resolveBcuKey = () => {
            BcuKeyDialog theDialog = new BcuKeyDialog();
            bool? theResult = theDialog.ShowDialog();
            if (theResult.HasValue && theResult.Value)
            {
                return theDialog.BcuKey;
            }
            else
            {
                return 0xFFFFFFFFu;
            }
        };


        public HawkDeviceConnection(Device theDevice, int theIndex, bool isConnectionLess = false)
            : base(theDevice, theIndex, isConnectionLess)
        {
            
        }

        override public void Connect()
        {
            try
            {
                // A device without an individual address, or without an available connection,
                // raises a DcaException whose kind tells the two cases apart. The outer catch
                // keeps that kind.
                if (mDeviceManagement == null)
                {
                    IsConnected = false;
                    if (Device.HasIndividualAddress &&
                        DcaAppMain.Instance.ActiveProject.Root.IsConnectionAvailable(Device) )
                    {
                        mDeviceManagement = DcaAppMain.Instance.ActiveProject.Root.CreateDeviceManagement(Device, IsConnectionLess);
                    }
                    else
                    {
                        throw new DcaException(Device.HasIndividualAddress ? DcaException.Kind.MissingInterface
                                                                           : DcaException.Kind.MissingIndividualId);
                    }
                }
                if (!IsConnected)
                {
                    try
                    {
                        mDeviceManagement.Connect();
                        // Uses the smaller of the device's and the management object's maximum
                        // length; a result of 0 leaves the management object's own setting.
                        // Example: 55 and 15 gives 15.
                        ushort length = (ushort)Math.Min(Device.ReadMaxApduLength, mDeviceManagement.MaxApduLength);
                        if (length > 0)
                        {
                            mDeviceManagement.MaxUsedApduLength = length;
                        }
                        IsConnected = true;
                    }
                    catch (Exception ex)
                    {
                        // check if the connection requires authentication
                        // in that case provide the bcu key to the device management 
                        // and try to connect again
                        if (!(ex is System.NotSupportedException) &&
                            !(ex is System.UnauthorizedAccessException))
                        {
                            throw;
                        }
                        else
                        {
                            // trials starts at 1, so the loop makes at most two more connect
                            // attempts. Each authorisation failure decrements it, and the second
                            // failure takes it below zero and rethrows. Trace: fail, trials 0,
                            // retry; fail, trials -1, throw.
                            int trials = 1;
                            if (ex is System.NotSupportedException)
                            {
                                // The connectionless mode is not supported, so the management
                                // object is replaced by one created with connections and the flag
                                // is updated to match. No key is asked for on the first retry in
                                // this case.
                                mDeviceManagement.Disconnect();
                                mDeviceManagement.Dispose();
                                mDeviceManagement = DcaAppMain.Instance.ActiveProject.Root.CreateDeviceManagement(Device, false);
                                IsConnectionLess = false;
                            }
                            while (trials >= 0)
                            {
                                // Once ex holds an UnauthorizedAccessException, each pass shows
                                // the key dialog through UIAction.DoInvoke and hands the key to
                                // the management object before connecting again.
                                if (ex is System.UnauthorizedAccessException)
                                {
                                    UIAction.DoInvoke(() => {
                                        mDeviceManagement.TryChangeAuthorization(resolveBcuKey(), 0);
                                    });
                                }
                                try
                                {
                                    mDeviceManagement.Connect();
                                    ushort length = (ushort)Math.Min(Device.ReadMaxApduLength, mDeviceManagement.MaxApduLength);
                                    if (length > 0)
                                    {
                                        mDeviceManagement.MaxUsedApduLength = length;
                                    }
                                }
                                catch (UnauthorizedAccessException theAuthException)
                                {
                                    // Only authorisation failures are retried here; any other
                                    // exception from this Connect goes straight to the outer
                                    // catch.
                                    ex = theAuthException;
                                    if (--trials < 0)
                                    {
                                        throw;
                                    }
                                    continue;
                                }
                                // Reached only when Connect did not throw, so IsConnected becomes
                                // true only after a successful connect.
                                IsConnected = true;
                                break;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Disposes the half-built management object so that the next Connect starts by
                // creating a new one.
                if (mDeviceManagement != null)
                {
                    mDeviceManagement.Dispose();
                    mDeviceManagement = null;
                }
                IsConnected = false;

                // Wraps every failure in a DcaException with the localised connection message. It
                // keeps the kind of an inner DcaException and uses Unknown for anything else, and
                // the original error stays as the inner exception.
                throw new DcaException(ex is DcaException ? (ex as DcaException).Reason : DcaException.Kind.Unknown,
                                       XmlLangDictionary.Get("ERR_CONNECTION_FAILED", "Device connection failed!\nPlease check physical address of device"),
                                       ex);
            }
        }

        override public void Disconnect()
        {
            // Expects a management object created by Connect. It stays allocated, so a later
            // Connect reuses it.
            mDeviceManagement.Disconnect();
            IsConnected = false;
        }

        /// <summary>
        /// Maps each property type to the fixed-size data type that sets the read byte count and
        /// describes writes; types not listed use VariableLength.
        /// </summary>
        private static PropType DataType(PropertyType type)
        {
            switch (type)
            {
                case PropertyType.PropertyHawkFirmware:
                    return PropType.Generic02;

                case PropertyType.PropertyFirmware:
                    return PropType.Generic03;

                case PropertyType.PropertyTypeComissionSync:
                    return PropType.Generic02;

                case PropertyType.PropertyTypeEVG_Name:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeEVG_Prop:
                    return PropType.Generic04;

                case PropertyType.PropertyTypeEVG_Static:
                    return PropType.Generic08;

                case PropertyType.PropertyTypeEVG_Status:
                    return PropType.Generic05;

                case PropertyType.PropertyTypeGroup_Dyn:
                    return PropType.Generic06;

                case PropertyType.PropertyTypeGroup_Name:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeGroup_Status:
                    return PropType.Generic08;

                case PropertyType.PropertyTypeGroup_Failure:
                    return PropType.Generic06;

                case PropertyType.PropertyTypeGeneralFailure:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeScene_Name:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeScene_DimmTime:
                    return PropType.Generic01;

                case PropertyType.PropertyTypeScene_ItemValue:
                    return PropType.Generic08;

                case PropertyType.PropertyTypeEFX_Step:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeEFX_Mode:
                    return PropType.Generic01;

                case PropertyType.PropertyTypeCommand:
                    return PropType.Generic03;

                case PropertyType.PropertyTypeConverterStatus:
                    return PropType.Generic05;

                case PropertyType.PropertyTypeTestResult:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeColourC_Event:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeColourC_Assign:
                    return PropType.Generic10;

                case PropertyType.PropertyTypeExtCommand:
                    return PropType.Generic08;

                case PropertyType.PropertyTypeScene_KnxMap:
                    return PropType.Generic01;

                default:
                    return PropType.VariableLength;

            }
        }

        public override byte[] ReadFirmwareProperty()
        {
            // Reads element 1, count 1, from object 0 rather than from ChannelObjId.
            return ReadProperty(0x00, PropertyType.PropertyHawkFirmware, 1, 1);
        }

        /// <summary>
        /// Reads element 0 of the property as a two-byte Generic02 value in big-endian order; for
        /// example, bytes 0x01 0x2C give 300. A reply that is null or not exactly two bytes gives
        /// 0.
        /// </summary>
        public override int ReadPropertyTableSize(PropertyType theProperty)
        {
            if (!IsConnected)
            {
                Connect();
                if ((mDeviceManagement == null) || !IsConnected)
                {
                    throw new Exception("Read Property: Device Management: Connection failed.");
                }
            }
            PropType theType = PropType.Generic02;
            uint theByteCount = theType.GetByteCountForReadAccess();
            byte[] theBytes = mDeviceManagement.ReadProperty(ChannelObjId,
                                                            (byte)theProperty,
                                                            theType,
                                                            0,
                                                            1,
                                                            theByteCount);
            if ((theBytes != null) && (theBytes.Length == 2))
            {
                return (theBytes[0] << 8) | theBytes[1];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// These overloads read from ChannelObjId and start at element 1 when no index is given.
        /// </summary>
        public override byte[] ReadProperty(PropertyType type, ushort count)
        {
            return ReadProperty(ChannelObjId, type, 1, count);
        }

        public override byte[] ReadProperty(PropertyType type, ushort index, ushort count)
        {
            return ReadProperty(ChannelObjId, type, index, count);
        }

        public byte[] ReadProperty(byte ObjIndex, PropertyType type, ushort index, ushort count)
        {
            if (!IsConnected)
            {
                Connect();
                if ((mDeviceManagement == null) || !IsConnected)
                {
                    throw new Exception("Read Property: Device Management: Connection failed.");
                }
            }
            // The read byte count comes from the type chosen by DataType, so an unmapped property
            // is read as VariableLength.
            PropType theType = DataType(type);
            uint theByteCount = theType.GetByteCountForReadAccess();
            return mDeviceManagement.ReadProperty(ObjIndex,
                                                  (byte)type,
                                                  theType,
                                                  index,
                                                  count,
                                                  theByteCount);
        }

        public override bool WritePropertyTableSize(PropertyType type, int size)
        {
            if (!IsConnected)
            {
                Connect();
                if ((mDeviceManagement == null) || !IsConnected)
                {
                    throw new Exception("Write Property: Device Management: Connection failed.");
                }
            }
            // Splits the size into a high byte and a low byte and keeps only the low 16 bits. For
            // example, 300 gives 0x01 0x2C; values above 65535 lose their upper bits.
            byte[] theBytes = new byte[2];
            theBytes[0] = (byte)((size & 0xFF00) >> 8);
            theBytes[1] = (byte)( size & 0xFF );
            mDeviceManagement.WriteProperty(ChannelObjId,
                                            (byte)type,
                                            PropType.Generic02,
                                            0, 1,
                                            theBytes, null, 
                                            WriteOptions.None);
            // Returns true whenever WriteProperty returns, so failures show up only as exceptions.
            return true;
        }

        public override bool WriteProperty(PropertyType type, byte[] bytes, ushort count)
        {
            return WriteProperty(ChannelObjId, type, bytes, count);
        }

        public override bool WriteProperty(PropertyType type, byte[] bytes, ushort index, ushort count)
        {
            return WriteProperty(ChannelObjId, type, bytes, index, count);
        }

        public bool WriteProperty(byte ObjIndex, PropertyType type, byte[] bytes, ushort count)
        {
            // Defaults the start index to 1, as the read overloads do.
            return WriteProperty(ObjIndex, type, bytes, 1, count);
        }

        public override bool WriteProperty(byte ObjId, PropertyType type,
                                           byte[] bytes, ushort index, ushort count)
        {
            if (!IsConnected)
            {
                Connect();
                if ((mDeviceManagement == null) || !IsConnected)
                {
                    throw new Exception("Write Property: Device Management: Connection failed.");
                }
            }
            // Writes skip read-back verification but wait for a response with a timeout, unlike
            // WritePropertyTableSize, which passes no options.
            mDeviceManagement.WriteProperty(ObjId,
                                            (byte)type,
                                            DataType(type),
                                            index, count,
                                            bytes, null,
                                            WriteOptions.WithoutVerify | WriteOptions.WithResponseCheckAndTimeout);
            return true;
        }

        override public void Dispose()
        {
            // Disconnects first, so the management object is released only after the link is
            // closed; the base class then cleans up.
            if (IsConnected)
            {
                Disconnect();
            }
            if (mDeviceManagement != null)
            {
                mDeviceManagement.Dispose();
                mDeviceManagement = null;
            }
            base.Dispose();
        }
    }
}
