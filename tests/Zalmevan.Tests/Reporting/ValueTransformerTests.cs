using Xunit;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ValueTransformerTests
    {
        public ValueTransformerTests(ProductStart start) { }

        // A count column abbreviates 1,005 as "1.005K" and 2,050,000 as "2.050M": the digits after the dot keep
        // their leading zeros.
        [Fact]
        public void AbbreviatedCountKeepsTheLeadingZerosOfItsFraction()
        {
            Assert.Equal("1.005K", ValueTransformer.Count_Representation(1005L));
            Assert.Equal("2.050M", ValueTransformer.Count_Representation(2050000L));
        }
    }
}
