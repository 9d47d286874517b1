/*
 * Tests the VIN decoder. A valid VIN typed in lower case with a hyphen decodes into eight position
 * rows, while a wrong length or a letter I, O or Q yields no rows and an error text.
 */
using System.Linq;
using Welvetro;
using Xunit;

namespace Tests
{
    public class VinDecoderTests
    {
        [Fact]
        public void DecodesAValidVinIntoItsRows()
        {
            string error;
            // The lower-case letters and the hyphen must not stop decoding: the error stays null
            // and the serial row reads 850111.
            var rows = VinDecoder.Decode("yv2-rt40c1ka850111", out error);
            Assert.Null(error);
            Assert.Equal(new[] { "1-3", "4", "5-7", "8", "9", "10", "11", "12-17" }, rows.Select(r => r.Position));
            Assert.Equal("Sweden / Belgium", rows[0].Meaning);
            Assert.Equal("valid", rows[4].Meaning);
            Assert.Equal("850111", rows[7].Code);
        }

        [Fact]
        public void RefusesAWrongLengthOrALetterIOQ()
        {
            string error;
            Assert.Empty(VinDecoder.Decode("VP420227", out error));
            // For eight characters the error must state the length and show the input split as "VP
            // 420227".
            Assert.Contains("17 characters - this one has 8.", error);
            Assert.Contains("VP 420227", error);
            Assert.Empty(VinDecoder.Decode("YV2RT40C1KA85011O", out error));
            Assert.Equal("A VIN never contains I, O or Q - check the number.", error);
        }
    }
}
