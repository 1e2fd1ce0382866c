using System.Collections.Generic;
using Xunit;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

namespace Zalmevan.Tests
{
    /// <summary>
    /// Mapped table and column names come from StringUtil; the hand-written SQL of views, patches
    /// and jobs names the same tables and columns, so both must agree.
    /// </summary>
    public class StringUtilTests
    {
        // Named like the entity whose table the presence patches update by name.
        private class UserPresenceEntry { }

        [Fact]
        public void ReportTableNameMatchesTheNameInTheSql()
        {
            Assert.Equal("office365_reports_user_presence_entry", ReportsAPI.GetTableName(typeof(UserPresenceEntry)));
        }

        [Theory]
        [InlineData("MFAStatus", "mfa_status")] // user views select mfa_status
        [InlineData("oauth2AllowImplicitFlow", "oauth2allow_implicit_flow")] // application views
        [InlineData("spod_analyticsDriveItemVersion", "spod_analytics_drive_item_version")]
        public void CamelCaseToUnderscroreCaseGivesTheColumnNamesOfTheSql(string name, string column)
        {
            Assert.Equal(column, StringUtil.CamelCaseToUnderscroreCase(name));
        }

        [Fact]
        public void UnderscoreNameRoundTripsToThePropertyName()
        {
            Assert.Equal("tenantId", "tenant_id".UnderscoreToCamelCase());
            Assert.Equal("tenant_id", StringUtil.UnderscoreToCamelCase("tenant_id").CamelCaseToUnderscroreCase());
        }

        [Fact]
        public void SpaceSeparatedNamesBecomeEnumNamesAndBack()
        {
            Assert.Equal("AzureActiveDirectory", StringUtil.SpaceSeparatedToCamelCase("Azure Active Directory"));
            Assert.Equal("left Outer Join", StringUtil.CamelCaseToSpaceSeparated("leftOuterJoin"));
        }

        [Fact]
        public void TryParseStringListTakesOnlyJsonArrays()
        {
            List<string> list = null;
            Assert.False(StringUtil.TryParseStringList("plain text", ref list));
            Assert.Null(list);
            Assert.True(StringUtil.TryParseStringList("[\"a\",\"b\"]", ref list));
            Assert.Equal(new List<string> { "a", "b" }, list);
        }

        [Fact]
        public void CombineValuesAfterPrefixMergesOrderClauses()
        {
            Assert.Equal("ORDER BY a DESC, b", StringUtil.CombineValuesAfterPrefix("ORDER BY", new List<string> { "ORDER BY a DESC", null, "order by b" }));
            Assert.Null(StringUtil.CombineValuesAfterPrefix("ORDER BY", new List<string> { null, null }));
        }

        // A bit-array filter value of whole 63-bit chunks (63, 126 bits) becomes its Int64 CSV and back.
        [Fact]
        public void BitStringOfWholeChunksConvertsToInt64Csv()
        {
            Assert.Equal(long.MaxValue.ToString(), new string('1', 63).BitStringToInt64String());
            var bits = new string('0', 62) + "1" + new string('0', 63);
            Assert.Equal("1,0", bits.BitStringToInt64String());
            Assert.Equal(bits, "1,0".Int64StringToBitString(126));
        }
    }
}
