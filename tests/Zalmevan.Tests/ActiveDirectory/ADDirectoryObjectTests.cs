using Xunit;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;

namespace Zalmevan.Tests.ActiveDirectory
{
    public class ADDirectoryObjectTests
    {
        /// <summary>
        /// A row of the OU policy links table as a paged report query hands it to its result transformer: the row's id
        /// fills the link's Id.
        /// </summary>
        [Fact]
        public void RowIdFillsTheIdOfAPolicyLink()
        {
            var link = (ADOuGpoLinks)new AliasToCustomClassResultTransformer<ADOuGpoLinks>()
                .TransformTuple(new object[] { 7, "Default Domain Policy" }, new[] { "Id", "displayName" });
            Assert.Equal(7, link.Id);
            Assert.Equal("Default Domain Policy", link.displayName);
        }
    }
}
