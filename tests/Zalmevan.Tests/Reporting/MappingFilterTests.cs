using Xunit;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;

namespace Zalmevan.Tests.Reporting
{
    public class MappingFilterTests
    {
        // A precomputed source is used only when the report's filters match the ones it was built with: a "like"
        // filter on another text that merely shares its letters does not match.
        [Fact]
        public void LikeFilterOnAnotherTextIsNotTheSameFilter()
        {
            var stored = new Filter("department", "like", "%sales%");
            Assert.False(stored.Equals(new Filter("department", "like", "%ales%")));
            Assert.True(stored.Equals(new Filter("department", "like", "%sales%")));
        }
    }
}
