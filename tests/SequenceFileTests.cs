/*
 * Tests that SequenceFile round-trips masks and hold times, refuses bad files with
 * InvalidDataException and describes masks as text.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Telnolio.DelayLine.Desktop.Tests
{
    public class SequenceFileTests
    {
        [Fact]
        public void WrittenSequenceReadsBackEqual()
        {
            string path = Path.GetTempFileName();
            try
            {
                // 0x7ffff (524287) has all 19 bits set, and 3,600,000 ms is one hour.
                var steps = new List<SequenceStep> { new SequenceStep { Mask = 5, HoldMs = 250 }, new SequenceStep { Mask = 0x7ffff, HoldMs = 3600000 } };
                SequenceFile.Write(path, steps);
                var read = SequenceFile.Read(path);
                Assert.Equal(new[] { "5/250", "524287/3600000" }, read.ConvertAll(s => s.Mask + "/" + s.HoldMs));
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// The cases are cut-off JSON, mask 524288 (bit 20, beyond the 19 bits) and an unknown
        /// Version 2.
        /// </summary>
        [Theory]
        [InlineData("{\"Version\":1,\"Steps\":[{\"Mask\":5,")]
        [InlineData("{\"Version\":1,\"Steps\":[{\"Mask\":524288,\"HoldMs\":1000}]}")]
        [InlineData("{\"Version\":2,\"Steps\":[{\"Mask\":5,\"HoldMs\":1000}]}")]
        public void BrokenOrOutOfRangeFileIsRefused(string json)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, json);
                Assert.Throws<InvalidDataException>(() => SequenceFile.Read(path));
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData(0, "Optical bypass")]
        [InlineData(0x7ffff, "All 19 bits")]
        [InlineData(0x40005, "Bits 1, 3, 19")]
        public void DescribeNamesTheActiveBits(int mask, string text)
        {
            // Bits are numbered from 1, so 0x40005, with bits 0, 2 and 18 set, reads as 1, 3, 19,
            // and zero reads as bypass.
            Assert.Equal(text, SequenceFile.Describe(mask));
        }
    }
}
