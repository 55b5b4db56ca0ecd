using XTRemote.Core;
using Xunit;

namespace XTRemote.Tests
{
    public class CoreTypesTests
    {
        [Fact]
        public void MacParsesEachFormAndNamesTheXmppUserByItsComplement()
        {
            // Dashes, colons and bare digits all parse, and upper or lower case hex gives the same
            // value.
            Assert.True(MAC.TryParse("0A:1B:2C:3D:4E:5F", out MAC colons));
            Assert.True(MAC.TryParse("0a-1b-2c-3d-4e-5f", out MAC dashes));
            Assert.True(MAC.TryParse("0A1B2C3D4E5F", out MAC digits));
            Assert.True(colons == dashes && dashes == digits);
            Assert.Equal("0A:1B:2C:3D:4E:5F", digits.ToString());
            // The complement reverses the twelve hex digits: "0A1B2C3D4E5F" read backwards is
            // "F5E4D3C2B1A0".
            Assert.Equal("F5:E4:D3:C2:B1:A0", colons.ToComplement().ToString());
            // Separators may not be mixed within one address.
            Assert.False(MAC.TryParse("0A:1B-2C:3D:4E:5F", out _));
            Assert.False(MAC.TryParse("0A:1B:2C:3D:4E:5G", out _));
            // A failed parse leaves the out value empty, so IsEmpty can tell it apart.
            Assert.False(MAC.TryParse(null, out MAC none));
            Assert.True(MAC.IsEmpty(none));
        }

        [Fact]
        public void FirmwareVersionParsesBothFormsAndRefusesOthers()
        {
            Assert.Equal("0.12.3.beta", DeviceFirmwareVersion.Parse("0.12.3.beta").ToString());
            Assert.Equal(1, DeviceFirmwareVersion.Parse("1.2.1").Major);
            Assert.True(DeviceFirmwareVersion.Empty.IsEmpty);
            Assert.True(DeviceFirmwareVersion.Parse("1.2.1") == (DeviceFirmwareVersion)DeviceFirmwareVersion.Parse("1.2.1").Clone());
            Assert.False(DeviceFirmwareVersion.TryParse("0..1.x", out _));
            // Fewer than three numeric parts is refused, and so is a dash in the trailing tag.
            Assert.False(DeviceFirmwareVersion.TryParse("1.2", out _));
            Assert.False(DeviceFirmwareVersion.TryParse("1.2.3.be-ta", out _));
        }
    }
}
