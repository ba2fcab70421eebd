// Stand-in for the KNX-DALI gateway: the device behind ETS's DeviceManagement (README: stand-ins).
// It stores what is written, answers reads and completes commands at once. It does not emulate DALI.
using System;
using System.Collections.Generic;

namespace Dalie64.Stubs
{
    /// <summary>One DALI ballast on the gateway's line.</summary>
    public class Ballast
    {
        public byte DaliType;    // DALI device type (0 = DT0, 1 = DT1 emergency, 6 = DT6 LED, 8 = DT8 colour)
        public byte Subtype;     // e.g. DT8 colour type
        public uint LongAddress; // 24-bit random address
        public byte MinLevel;
        public ushort TcMin;     // colour temperature limits (DT8 Tc), 0 otherwise
        public ushort TcMax;
    }

    /// <summary>The gateway: interface-object properties, rows 1-based, row 0 = element count.</summary>
    public class GatewayDevice
    {
        private const int Slots = 64;
        private const byte PidEcgProp = 203;
        private const byte PidEcgStatic = 204;
        private const byte PidEcgStatus = 205;
        private const byte PidCommand = 218;
        private const byte PidCommissionSync = 224;

        private readonly Ballast[] mBallasts;
        private readonly Dictionary<int, Table> mTables = new Dictionary<int, Table>();

        private class Table
        {
            public int Count;
            public readonly Dictionary<int, byte[]> Rows = new Dictionary<int, byte[]>();
        }

        public GatewayDevice(params Ballast[] theBallasts)
        {
            mBallasts = theBallasts ?? new Ballast[0];
            SetRow(0, 25, 1, new byte[] { 0x18, 0x40 }); // firmware 3.1.0 (5/5/6 bits)
        }

        public byte[] ReadProperty(byte theObjectIndex, byte thePropertyId, ushort theStart, ushort theCount, int theElementSize)
        {
            int size = Math.Max(0, theElementSize);
            byte[] result = Filled(theCount * size, 0xFF);
            lock (mTables)
            {
                Table table = GetTable(theObjectIndex, thePropertyId);
                if (theStart == 0)
                {
                    if (result.Length >= 2)
                    {
                        result[0] = (byte)(table.Count >> 8);
                        result[1] = (byte)table.Count;
                    }
                    return result;
                }
                for (int i = 0; i < theCount; i++)
                {
                    byte[] row;
                    if (table.Rows.TryGetValue(theStart + i, out row))
                    {
                        Array.Copy(row, 0, result, i * size, Math.Min(row.Length, size));
                    }
                }
            }
            return result;
        }

        public void WriteProperty(byte theObjectIndex, byte thePropertyId, ushort theStart, ushort theCount, int theElementSize, byte[] theData)
        {
            int size = Math.Max(0, theElementSize);
            byte[] data = theData ?? new byte[0];
            lock (mTables)
            {
                Table table = GetTable(theObjectIndex, thePropertyId);
                if (theStart == 0)
                {
                    if (data.Length >= 2)
                    {
                        table.Count = (data[0] << 8) | data[1];
                    }
                    return;
                }
                for (int i = 0; i < theCount && i * size < data.Length; i++)
                {
                    byte[] row;
                    if (!table.Rows.TryGetValue(theStart + i, out row) || row.Length < size)
                    {
                        byte[] grown = Filled(size, 0xFF);
                        if (row != null)
                        {
                            Array.Copy(row, grown, row.Length);
                        }
                        row = grown;
                        table.Rows[theStart + i] = row;
                    }
                    Array.Copy(data, i * size, row, 0, Math.Min(size, data.Length - i * size));
                }
                byte[] command;
                if (thePropertyId == PidCommand && theStart == 1 && data.Length > 0 && table.Rows.TryGetValue(1, out command))
                {
                    RunCommand(theObjectIndex, command);
                }
            }
        }

        #region commands

        private void RunCommand(byte theObjectIndex, byte[] theCommand)
        {
            switch (theCommand[0])
            {
                case 0x01: // NewInstallation
                case 0x02: // PostInstallation
                    for (int slot = 0; slot < Slots; slot++)
                    {
                        Ballast ballast = slot < mBallasts.Length ? mBallasts[slot] : null;
                        if (ballast == null)
                        {
                            EmptySlot(theObjectIndex, slot);
                            continue;
                        }
                        SetRow(theObjectIndex, PidEcgProp, slot + 1, new byte[] { ballast.DaliType, ballast.Subtype, 32, 0xFF });
                        SetRow(theObjectIndex, PidEcgStatic, slot + 1, new byte[]
                        {
                            (byte)(ballast.LongAddress >> 16), (byte)(ballast.LongAddress >> 8), (byte)ballast.LongAddress,
                            ballast.MinLevel,
                            (byte)ballast.TcMin, (byte)(ballast.TcMin >> 8),
                            (byte)ballast.TcMax, (byte)(ballast.TcMax >> 8),
                        });
                        SetRow(theObjectIndex, PidEcgStatus, slot + 1, new byte[5]);
                    }
                    break;

                case 0x18: // PluginSync: 224 row (ETS ECG index, group code) -> 203 bytes 3 and 2
                    Table props = GetTable(theObjectIndex, PidEcgProp);
                    Table syncs = GetTable(theObjectIndex, PidCommissionSync);
                    for (int row = 1; row <= Slots; row++)
                    {
                        byte[] prop;
                        byte[] sync;
                        if (props.Rows.TryGetValue(row, out prop) && prop.Length >= 4 && prop[2] != 0xFF
                            && syncs.Rows.TryGetValue(row, out sync) && sync.Length >= 2)
                        {
                            prop[3] = sync[0];
                            prop[2] = sync[1];
                        }
                    }
                    break;

                case 0x1C: // RemoveShortAdr, param1 = slot
                    if (theCommand.Length > 1 && theCommand[1] < Slots)
                    {
                        EmptySlot(theObjectIndex, theCommand[1]);
                    }
                    break;

                default: // every other command: done, tables unchanged
                    break;
            }
            theCommand[0] = 0x00; // done
        }

        private void EmptySlot(byte theObjectIndex, int theSlot)
        {
            SetRow(theObjectIndex, PidEcgProp, theSlot + 1, new byte[] { 0xFF, 0x00, 0xFF, 0xFF });
            SetRow(theObjectIndex, PidEcgStatic, theSlot + 1, Filled(8, 0xFF));
        }

        #endregion

        #region tables

        private Table GetTable(byte theObjectIndex, byte thePropertyId)
        {
            int key = (theObjectIndex << 8) | thePropertyId;
            Table table;
            if (!mTables.TryGetValue(key, out table))
            {
                table = new Table { Count = TableSize(theObjectIndex, thePropertyId) };
                mTables.Add(key, table);
            }
            return table;
        }

        private void SetRow(byte theObjectIndex, byte thePropertyId, int theRow, byte[] theBytes)
        {
            GetTable(theObjectIndex, thePropertyId).Rows[theRow] = theBytes;
        }

        private static int TableSize(byte theObjectIndex, byte thePropertyId)
        {
            if (theObjectIndex == 0)
            {
                return thePropertyId == 25 ? 1 : 0;
            }
            switch (thePropertyId)
            {
                case 202: case 203: case 204: case 205: case 219: case 221: case 224: return 64;
                case 206: return 80;
                case 207: case 208: case 209: case 211: case 213: case 217: case 226: case 228: return 16;
                case 210: case 218: case 227: return 1;
                case 214: return 1024;
                case 216: return 500;
                case 225: return 300;
                default: return 0;
            }
        }

        private static byte[] Filled(int theLength, byte theValue)
        {
            byte[] bytes = new byte[theLength];
            for (int i = 0; i < theLength; i++)
            {
                bytes[i] = theValue;
            }
            return bytes;
        }

        #endregion
    }
}
