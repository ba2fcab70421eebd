/*
 * Checks that the device row structs keep the exact byte layout the device uses. Each struct's
 * Marshal size must equal the element size that DeviceConnection.ByteCount gives for its property.
 * Commands and rows are then serialized and parsed through ToByteArray, ToStructure and ToObject,
 * and the bytes are compared with hex strings built by ColorTests.Bytes and Hex.
 */
using System;
using System.Runtime.InteropServices;
using Dalie64.DcaApp;
using Xunit;
using static Dalie64.DcaApp.DeviceConnection;

namespace Dalie64Dca.Tests
{
    public class DeviceBytesTests
    {
        // Each row struct must be as long as the element size the add-in reads and writes (DEVICE.md).
        [Theory]
        [InlineData(PropertyType.PropertyTypeEVG_Prop, typeof(ETSParameters.EcgProp), 4)]
        [InlineData(PropertyType.PropertyTypeEVG_Static, typeof(ETSParameters.EcgStaticProp), 8)]
        [InlineData(PropertyType.PropertyTypeEVG_Status, typeof(ETSParameters.EcgStatusProp), 5)]
        [InlineData(PropertyType.PropertyTypeGroup_Status, typeof(ETSParameters.GroupStatus), 8)]
        [InlineData(PropertyType.PropertyTypeScene_ItemValue, typeof(ETSParameters.SceneItemValue), 8)]
        [InlineData(PropertyType.PropertyTypeEFX_Step, typeof(ETSParameters.EffectStepProp), 10)]
        [InlineData(PropertyType.PropertyTypeCommand, typeof(ETSParameters.CommandProp), 3)]
        [InlineData(PropertyType.PropertyTypeConverterStatus, typeof(ETSParameters.ConvStatusProp), 5)]
        [InlineData(PropertyType.PropertyTypeComissionSync, typeof(ETSParameters.CommissionSync), 2)]
        [InlineData(PropertyType.PropertyTypeColourC_Event, typeof(ETSParameters.TemplateProp), 10)]
        [InlineData(PropertyType.PropertyTypeExtCommand, typeof(ETSParameters.CommandExtProp), 8)]
        public void RowStructsHaveTheElementSize(PropertyType theProperty, Type theStruct, int theSize)
        {
            // Both sizes must match. If a field were added or the packing changed, reads and
            // writes would shift across row boundaries.
            Assert.Equal(theSize, ByteCount(theProperty));
            Assert.Equal(theSize, Marshal.SizeOf(theStruct));
        }

        [Fact]
        public void CommandsSerializeInDeviceByteOrder()
        {
            ETSParameters.CommandProp theCommand = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.RemoveShortAdr, Param1 = 5, Param2 = 0 };
            // The command code comes first, then Param1 and Param2, one byte each, and parsing the
            // same bytes gives the code back.
            Assert.Equal("1C0500", ColorTests.Hex(theCommand.ToByteArray()));
            Assert.Equal(ETSParameters.DeviceCommand.RemoveShortAdr, ColorTests.Bytes("1C0500").ToStructure<ETSParameters.CommandProp>().Cmd);

            ETSParameters.CommandExtProp theExt = new ETSParameters.CommandExtProp { CmdFunc = ETSParameters.DeviceExtCommand.ColorXY, Target = ETSParameters.TargetMode.Group, Index = 3 };
            theExt.ColorVal.XY.X = 0x500D;
            theExt.ColorVal.XY.Y = 0x5439;
            // X = 0x500D is written as 0D 50 and Y = 0x5439 as 39 54, so these words are
            // little-endian. They come after the function byte and are followed by the target and
            // index bytes.
            Assert.Equal("050D503954020300", ColorTests.Hex(theExt.ToByteArray()));
        }

        [Fact]
        public void EcgStaticRowHasBigEndianAddressAndLittleEndianTc()
        {
            // The address 0x123456 is stored as 12 34 56, most significant byte first. A0 0F is
            // 0x0FA0 = 4000 and 40 1F is 0x1F40 = 8000, least significant byte first. The row must
            // then write back byte for byte.
            byte[] theRow = ColorTests.Bytes("12345680A00F401F");
            ETSParameters.EcgStaticProp theStatic = theRow.ToObject<ETSParameters.EcgStaticProp>();
            Assert.Equal(0x123456, theStatic.LongAdr);
            Assert.Equal(0x80, theStatic.MinValue);
            Assert.Equal(4000, theStatic.MinColorTemp);
            Assert.Equal(8000, theStatic.MaxColorTemp);
            Assert.Equal(theRow, theStatic.ToByteArray());

            theStatic.LongAdr = 0xABCDEF;
            Assert.Equal("ABCDEF", ColorTests.Hex(theStatic.ToByteArray()).Substring(0, 6));
            // A 2-byte buffer is too short for the 8-byte row, and ToStructure must throw the
            // plain Exception type, since Assert.Throws matches the exact type.
            Assert.Throws<Exception>(() => ColorTests.Bytes("1234").ToStructure<ETSParameters.EcgStaticProp>());
        }

        [Fact]
        public void TemplateTimeBitsKeepHourMinuteAndModeApart()
        {
            // Hour, Minute and Mode share the two bytes HM and MM. Setting all three at their
            // largest values (23, 59, 3) and reading them back shows that no setter overwrites
            // another's bits. The expected raw bytes are 0xF7 and 0xC3.
            ETSParameters.TemplateProp theTemplate = new ETSParameters.TemplateProp();
            theTemplate.Mode = 3;
            theTemplate.Minute = 59;
            theTemplate.Hour = 23;
            Assert.Equal(23, theTemplate.Hour);
            Assert.Equal(59, theTemplate.Minute);
            Assert.Equal(3, theTemplate.Mode);
            Assert.Equal(0xF7, theTemplate.HM);
            Assert.Equal(0xC3, theTemplate.MM);
        }
    }
}
