/*
 * Checks that Firmware reads a version from either a 2-byte or a 3-byte array, and which features
 * (templates, scene to KNX map) that version enables.
 */
using Dalie64.DcaApp;
using Xunit;

namespace Dalie64Dca.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void TwoByteFormHolds5_5_6Bits()
        {
            Firmware theFirmware = new Firmware();
            // The same Firmware object is rebuilt with a second array, so buildFromArray must
            // reset the flags instead of keeping those of the earlier version.
            theFirmware.buildFromArray(new byte[] { 0x18, 0x40 }); // 3.1.0
            Assert.True(theFirmware.IsValid);
            Assert.True(theFirmware.HasTemplates);
            Assert.True(theFirmware.HasSceneKnxMap);

            theFirmware.buildFromArray(new byte[] { 0x0B, 0x00 }); // 1.3.0
            Assert.True(theFirmware.HasTemplates);
            Assert.False(theFirmware.HasSceneKnxMap);
        }

        [Fact]
        public void ThreeByteFormHoldsOneBytePerPart()
        {
            Firmware theFirmware = new Firmware();
            theFirmware.buildFromArray(new byte[] { 1, 2, 9 });
            Assert.True(theFirmware.IsValid);
            Assert.False(theFirmware.HasTemplates);

            // A version that is all zeros counts as invalid, and an invalid firmware reports no
            // templates.
            theFirmware.buildFromArray(new byte[] { 0, 0, 0 });
            Assert.False(theFirmware.IsValid);
            Assert.False(theFirmware.HasTemplates);
        }
    }
}
