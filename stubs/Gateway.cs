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
        private const byte PidTestResult = 221;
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
            byte[] result = Filled(theCount * size, Blank(thePropertyId));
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
                        byte[] grown = Filled(size, Blank(thePropertyId));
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
                case 0x02: // PostInstallation: commissioned slots (group code 0..16) keep their rows
                    Table ecgProps = GetTable(theObjectIndex, PidEcgProp);
                    Table ecgStatics = GetTable(theObjectIndex, PidEcgStatic);
                    List<Ballast> unplaced = new List<Ballast>(mBallasts);
                    bool[] kept = new bool[Slots];
                    for (int slot = 0; theCommand[0] == 0x02 && slot < Slots; slot++)
                    {
                        byte[] prop;
                        byte[] stat;
                        if (ecgProps.Rows.TryGetValue(slot + 1, out prop) && prop.Length >= 3 && prop[2] <= 16
                            && ecgStatics.Rows.TryGetValue(slot + 1, out stat) && stat.Length >= 3)
                        {
                            kept[slot] = true;
                            uint address = (uint)((stat[0] << 16) | (stat[1] << 8) | stat[2]);
                            unplaced.RemoveAll(theBallast => theBallast.LongAddress == address);
                        }
                    }
                    int next = 0;
                    for (int slot = 0; slot < Slots; slot++)
                    {
                        if (kept[slot])
                        {
                            continue;
                        }
                        Ballast ballast = next < unplaced.Count ? unplaced[next++] : null;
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

                case 0x14: // ConverterTest
                case 0x15: // duration tests
                case 0x16:
                case 0x17: // BatteryTest: the slot's 221 row (value, type, failure bits, -, h, m, s, day, month, year-2000)
                    if (theCommand.Length > 1 && theCommand[1] < Slots)
                    {
                        DateTime now = DateTime.Now;
                        byte type = (byte)(theCommand[0] == 0x14 ? 1 : theCommand[0] == 0x17 ? 4 : 2);
                        SetRow(theObjectIndex, PidTestResult, theCommand[1] + 1, new byte[]
                        {
                            0, type, 0, 0, (byte)now.Hour, (byte)now.Minute, (byte)now.Second, (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000)
                        });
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
                case 202: case 203: case 204: case 205: case 219: case 221: case 224: return Slots;
                case 206: return 80;
                case 207: case 208: case 209: case 211: case 213: case 217: case 226: case 228: return 16;
                case 210: case 218: case 227: return 1;
                case 214: return 1024;
                case 216: return 500;
                case 225: return 300;
                default: return 0;
            }
        }

        /// <summary>What a fresh gateway holds in a row never written: 0xFF in the slot tables and the 0xFF-ended lists.</summary>
        private static byte Blank(byte thePropertyId)
        {
            switch (thePropertyId)
            {
                case 203: case 204: case 214: case 216: case 225: return 0xFF;
                default: return 0x00;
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
