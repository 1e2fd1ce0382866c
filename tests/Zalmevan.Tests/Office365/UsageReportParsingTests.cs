using System;
using System.Collections.Generic;
using Xunit;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;

namespace Zalmevan.Tests.Office365
{
    public class UsageReportParsingTests
    {
        [Fact]
        public void AppUserCountsReportBecomesOneRowPerDayWithTheOuterRefreshDateAndPeriod()
        {
            // The "value" array of a Graph getM365AppUserCounts reply, as the Graph client hands it to the parser.
            var graphValue = @"[{""reportRefreshDate"":""2026-12-10"",""reportPeriod"":""7"",""userCounts"":[
                {""reportDate"":""2026-12-10"",""outlook"":10,""word"":5,""excel"":3,""powerPoint"":2,""oneNote"":1,""teams"":8},
                {""reportDate"":""2026-12-09"",""outlook"":7,""word"":4,""excel"":0,""powerPoint"":0,""oneNote"":0,""teams"":6}]}]";
            var response = graphValue.DeserializeFromJson<List<M365AppUserCounts>>();

            var rows = (List<M365AppUserCounts>)M365AppUserCounts.ParsingHandler(response);

            Assert.Equal(2, rows.Count);
            Assert.All(rows, r => Assert.Equal(new DateTime(2026, 12, 10), r.reportRefreshDate));
            Assert.All(rows, r => Assert.Equal("7", r.reportPeriod));
            Assert.Equal(new DateTime(2026, 12, 9), rows[1].reportDate);
            Assert.Equal(10, rows[0].outlook);
            Assert.Equal(2, rows[0].powerpoint);
            Assert.Equal(6, rows[1].teams);
        }
    }
}
