using System;
using System.Collections;
using Xunit;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Tests.Reporting
{
    public class BitArrayEnumTests
    {
        // A bit set through the wrapper's own Set reads back through Get and through the array the wrapper hands
        // on, one bit for each name of the enum, which is also the array that the JSON converter reads.
        [Fact]
        public void BitSetThroughTheWrapperReadsBack()
        {
            var days = new BitArrayEnum<DayOfWeek>();
            days.Set((int)DayOfWeek.Tuesday, true);

            Assert.True(days.Get((int)DayOfWeek.Tuesday));
            BitArray bits = days;
            Assert.Equal(7, bits.Length);
            Assert.True(bits[(int)DayOfWeek.Tuesday]);
            Assert.Same(bits, typeof(BitArrayX).GetProperty("bitArray").GetValue(days));
        }
    }
}
