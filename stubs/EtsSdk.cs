// Stand-in for the ETS host API (Knx.Ets.Sdk) that ETS hands to the add-in: the project, its devices, their
// parameters and stored data, and the device management that reaches a device on the bus.
// Written from the add-in's callers only; the device behind DeviceManagement is GatewayDevice (Gateway.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Dalie64.Stubs;
using Knx.Ets.Common.Types;
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.Network;
using Knx.Ets.Sdk.Project;

namespace Knx.Ets.Sdk
{
    /// <summary>An object of the ETS project tree.</summary>
    public class DomObject
    {
        private static readonly EtsRoot mRoot = new EtsRoot();

        public EtsRoot Root { get { return mRoot; } }
    }

    /// <summary>The root of the tree: reaches the bus.</summary>
    public class EtsRoot
    {
        public bool IsConnectionAvailable(Device theDevice)
        {
            return theDevice.Gateway != null;
        }

        public DeviceManagement CreateDeviceManagement(Device theDevice, bool connectionLess)
        {
            return new DeviceManagement(theDevice);
        }
    }
}

namespace Knx.Ets.Sdk.Project
{
    public class Project : DomObject
    {
        public Project(string theName)
        {
            Name = theName;
        }

        public string Name { get; set; }

        /// <summary>Data an add-in keeps in the project, by key.</summary>
        public NamedDataCollection<AddinData> AddinData { get; } = new NamedDataCollection<AddinData>();
    }

    /// <summary>Named data kept in the project.</summary>
    public class NamedData
    {
        public string Name { get; set; }

        public byte[] Data { get; set; }
    }

    public class AddinData : NamedData
    {
    }

    public class DeviceBinaryData : NamedData
    {
    }

    /// <summary>Named items: the indexer throws for an unknown name.</summary>
    public class NamedDataCollection<T> : IEnumerable<T> where T : NamedData, new()
    {
        private readonly Dictionary<string, T> mItems = new Dictionary<string, T>();

        public int Count { get { return mItems.Count; } }

        public T this[string theName] { get { return mItems[theName]; } }

        public bool Contains(string theName)
        {
            return mItems.ContainsKey(theName);
        }

        public T Add(string theName)
        {
            T item = new T { Name = theName };
            mItems.Add(theName, item);
            return item;
        }

        public void Delete(T theItem)
        {
            foreach (KeyValuePair<string, T> pair in mItems)
            {
                if (ReferenceEquals(pair.Value, theItem))
                {
                    mItems.Remove(pair.Key);
                    return;
                }
            }
        }

        public IEnumerator<T> GetEnumerator() { return mItems.Values.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Product
    {
        public string VisibleDescription { get; set; }
    }

    public class Device
    {
        public Device()
        {
            BinaryDatas = new NamedDataCollection<DeviceBinaryData>();
            ParameterInstanceRefs = new ParameterInstanceRefCollection();
            Product = new Product();
            ReadMaxApduLength = 55;
        }

        public string Name { get; set; }

        public Product Product { get; private set; }

        public ParameterInstanceRefCollection ParameterInstanceRefs { get; private set; }

        public string IndividualAddressString { get; set; }

        public bool HasIndividualAddress { get { return !string.IsNullOrEmpty(IndividualAddressString); } }

        public ushort ReadMaxApduLength { get; set; }

        public NamedDataCollection<DeviceBinaryData> BinaryDatas { get; private set; }

        /// <summary>Stand-in only: the gateway on the bus behind this device (null: no connection).</summary>
        public GatewayDevice Gateway { get; set; }
    }

    public class ParameterInstanceRefCollection : List<ParameterInstanceRef>
    {
        public ParameterInstanceRef this[ushort theIndex] { get { return base[theIndex]; } }
    }

    public class ParameterRef
    {
        public string Name { get; set; }
    }

    public class ParameterInstanceRef : INotifyPropertyChanged
    {
        private object mValue;

        public ParameterInstanceRef(string theUniqueId, string theName, object theValue, bool isActive = true)
        {
            UniqueId = theUniqueId;
            ParameterRef = new ParameterRef { Name = theName };
            mValue = theValue;
            IsActive = isActive;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string UniqueId { get; private set; }

        public ParameterRef ParameterRef { get; private set; }

        public bool IsActive { get; set; }

        public object Value
        {
            get { return mValue; }
            set
            {
                mValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
            }
        }
    }
}

namespace Knx.Ets.Sdk.Network
{
    /// <summary>Reads and writes interface-object properties of one device.</summary>
    public class DeviceManagement : IDisposable
    {
        private readonly Device mDevice;
        private bool mIsConnected;

        public DeviceManagement(Device theDevice)
        {
            mDevice = theDevice;
        }

        public ushort MaxApduLength { get { return 254; } }

        public ushort MaxUsedApduLength { get; set; }

        public void Connect()
        {
            if (mDevice.Gateway == null)
            {
                throw new InvalidOperationException("No device on the bus: " + mDevice.IndividualAddressString);
            }
            mIsConnected = true;
        }

        public void Disconnect()
        {
            mIsConnected = false;
        }

        public bool TryChangeAuthorization(uint theKey, int theLevel)
        {
            return false;
        }

        public byte[] ReadProperty(byte theObjectIndex, byte thePropertyId, PropType theType, ushort theStart, ushort theCount, uint theByteCount)
        {
            CheckConnected();
            return mDevice.Gateway.ReadProperty(theObjectIndex, thePropertyId, theStart, theCount, ElementSize(theType, theStart));
        }

        public void WriteProperty(byte theObjectIndex, byte thePropertyId, PropType theType, ushort theStart, ushort theCount,
                                  byte[] theData, IProgress<int> theProgress, WriteOptions theOptions)
        {
            CheckConnected();
            mDevice.Gateway.WriteProperty(theObjectIndex, thePropertyId, theStart, theCount, ElementSize(theType, theStart), theData);
        }

        public void Dispose()
        {
            mIsConnected = false;
        }

        private static int ElementSize(PropType theType, ushort theStart)
        {
            // index 0 is the element count, 2 bytes
            return theStart == 0 ? 2 : (int)theType.GetByteCountForReadAccess();
        }

        private void CheckConnected()
        {
            if (!mIsConnected)
            {
                throw new InvalidOperationException("Device management is not connected.");
            }
        }
    }
}

namespace Knx.Ets.Sdk.Dialogs
{
    /// <summary>ETS's dialog asking for the BCU key; the stand-in has no key to give and answers cancel.</summary>
    public class BcuKeyDialog
    {
        public uint BcuKey { get; private set; }

        public bool? ShowDialog()
        {
            return false;
        }
    }
}

namespace Knx.Ets.Common.Types.Enumerations
{
    public enum PropType
    {
        Generic01 = 1,
        Generic02 = 2,
        Generic03 = 3,
        Generic04 = 4,
        Generic05 = 5,
        Generic06 = 6,
        Generic08 = 8,
        Generic10 = 10,
        VariableLength = 0x100,
    }

    [Flags]
    public enum WriteOptions
    {
        None = 0,
        WithoutVerify = 1,
        WithResponseCheckAndTimeout = 2,
    }
}

namespace Knx.Ets.Common.Types
{
    using Knx.Ets.Common.Types.Enumerations;

    public static class PropTypeExtensions
    {
        /// <summary>Bytes of one element of this type (a variable-length element reads as one byte).</summary>
        public static uint GetByteCountForReadAccess(this PropType theType)
        {
            return theType == PropType.VariableLength ? 1u : (uint)theType;
        }
    }
}
