using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.Controllers;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ReportChart;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ReportPipelineTests
    {
        public ReportPipelineTests(ProductStart start) { }

        // The report query that api/reports/default runs (ReportHelper.GetReport: the report's model, its
        // filter rules, one page), then the dashboard's group-by data view (dashboard/dataView/getGroupByData)
        // on the same rows. With no licence every column of a report row shows masked.
        [Fact]
        public void ReportPagesTheFilteredRowsAndTheDataViewCountsThem()
        {
            AdminAuditReport.Define();
            var target = "report-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                for (var i = 0; i < 5; i++)
                    Assert.True(DBService.Insert(new AccountAudit
                    {
                        actionName = i % 2 == 0 ? "Enable" : "Disable", targetName = target, whatTime = DateTime.UtcNow.AddMinutes(-i)
                    }));

                long pageSize = 2;
                var page = (PagedList<AccountAudit>)ReportHelper.GetReport(0, ref pageSize, AdminAuditReport.ReportId, null, 0,
                    new ReportDetails
                    {
                        easyFilterForServer = new List<ReportRule>
                        {
                            ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target),
                            ReportRule.Create<AccountAudit>("actionName", ComparisonOperator.EQ, "Enable")
                        }
                    },
                    new ResultFormatSettings { returnPagedListAlone = true, transform = true },
                    new ResultCountSettings { getCount = true, sendCountInResponse = true });

                Assert.Equal(3, pageSize);
                Assert.Equal(2, page.CompactItems.Count);
                Assert.Equal(2, page.TotalPages);
                Assert.True(page.HasNextPage);
                Assert.All(page.CompactItems, row => Assert.Equal("******", row[AdminAuditReport.TargetName]));

                var view = (ChartAPIResponseToClient)new DashboardDataViewController().GetGroupByData(new GroupByAggregationRequestBodyFormat
                {
                    reportDetails = new ReportDetails
                    {
                        reportId = AdminAuditReport.ReportId,
                        easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                    },
                    groupByAggregation = new CustomGroupByAggregationObject
                    {
                        groupByColumns = new List<GroupByAggregationAttrObject> { new GroupByAggregationAttrObject { attributeId = AdminAuditReport.ActionName, aggregationType = "groupBy" } },
                        aggregateColumns = new List<GroupByAggregationAttrObject> { new GroupByAggregationAttrObject { attributeId = AdminAuditReport.WhatTime, aggregationType = "count" } },
                        limit = 10
                    }
                }, AdminAuditReport.ReportId, 0);
                var counts = ((IEnumerable<Dictionary<string, object>>)view.data).ToDictionary(
                    row => (string)((Dictionary<string, object>)row[AdminAuditReport.ActionName.ToString()])["Key"],
                    row => Convert.ToInt32(row[$"count({AdminAuditReport.WhatTime})"]));
                Assert.Equal(new Dictionary<string, int> { { "Disable", 2 }, { "Enable", 3 } }, counts);
            }
        }

        // A not-start-with rule (and its case-insensitive twin) on the report's target drops the row whose target
        // starts with the text and keeps the row that holds the text further on.
        [Fact]
        public void NotStartWithKeepsTheRowsThatOnlyContainTheText()
        {
            AdminAuditReport.Define();
            var text = Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Enable", targetName = text + "-first", whatTime = DateTime.UtcNow }));
                Assert.True(DBService.Insert(new AccountAudit { actionName = "Enable", targetName = "inside-" + text, whatTime = DateTime.UtcNow }));
                foreach (var notStartWith in new[] { ComparisonOperator.NOT_START_WITH, ComparisonOperator.NOT_START_WITH_IC })
                    Assert.Equal(1L, ReportHelper.GetCount(new ReportDetails
                    {
                        reportId = AdminAuditReport.ReportId,
                        easyFilterForServer = new List<ReportRule>
                        {
                            ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.CONTAIN, text),
                            ReportRule.Create<AccountAudit>("targetName", notStartWith, text)
                        }
                    }));
            }
        }

        // A chart's query (ReportChartHelper.GetAggregatedRawData) with the search box's text (searchStr) keeps the rows
        // in which any of the report's search columns holds it, as the report's own search does: here the target's rows,
        // whose action doesn't hold it.
        [Fact]
        public void ChartSearchKeepsRowsThatMatchInAnySearchColumn()
        {
            AdminAuditReport.Define();
            var target = "chart-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                for (var i = 0; i < 3; i++)
                    Assert.True(DBService.Insert(new AccountAudit
                    {
                        actionName = i % 2 == 0 ? "Enable" : "Disable", targetName = target, whatTime = DateTime.UtcNow.AddMinutes(-i)
                    }));

                var report = new ReportConfig
                {
                    reportId = AdminAuditReport.ReportId, persistentModel = AdminAuditReport.Model, searchColumns = new List<string> { "actionName", "targetName" }
                };
                var (rows, timedOut) = ReportChartHelper.GetAggregatedRawData(
                    Projections.ProjectionList().Add(Projections.GroupProperty("actionName")).Add(Projections.RowCount()),
                    report, new ReportDetails { reportId = AdminAuditReport.ReportId, searchStr = target });
                Assert.False(timedOut);
                Assert.Equal(new Dictionary<string, int> { { "Disable", 1 }, { "Enable", 2 } },
                    rows.ToDictionary(row => (string)row[0], row => Convert.ToInt32(row[1])));
            }
        }

        // The chart of an AI report (the question's SQL, kept by IntelligentSqlComposer) takes the question's condition
        // on top of the chart's own filters: after the report's page is read, its chart narrowed to one target, unsorted and
        // sorted by count, counts that target's rows that the question keeps and no other target's.
        [Fact]
        public void AiReportChartKeepsItsOwnFilters()
        {
            AdminAuditReport.Define();
            var target = "aichart-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                foreach (var name in new[] { target, "aichart-" + Guid.NewGuid().ToString("N") })
                    for (var i = 0; i < 3; i++)
                        Assert.True(DBService.Insert(new AccountAudit
                        {
                            actionName = i % 2 == 0 ? "Enable" : "Disable", targetName = name, whatTime = DateTime.UtcNow.AddMinutes(-i)
                        }));

                var question = new CustomReportInfo { Id = Guid.NewGuid(), reportId = AdminAuditReport.ReportId };
                var composer = new IntelligentSqlComposer(0, AdminAuditReport.ReportId, AdminAuditReport.Model, 1,
                    "SELECT * FROM " + PersistentManager.NHibernatePersistentManager.GetTableName(typeof(AccountAudit)) + " WHERE action_name = 'Enable'", 1);
                composer.HandleAliasNames();
                IntelligentSqlComposer.AddToCache(question.Id, composer);
                long pageSize = 10;
                ReportHelper.GetReport(0, ref pageSize, AdminAuditReport.ReportId, null, 0, new ReportDetails { customReportInfo = question },
                    new ResultFormatSettings { returnPagedListAlone = true, transform = true }, new ResultCountSettings());

                foreach (var sort in new[] { null, new Dictionary<string, int> { { "_count", -1 } } })
                {
                    var (rows, timedOut) = ReportChartHelper.GetAggregatedRawData(
                        Projections.ProjectionList().Add(Projections.GroupProperty("actionName")).Add(Projections.RowCount(), "_count"),
                        ReportConfigCache.Get(AdminAuditReport.ReportId), new ReportDetails
                        {
                            reportId = AdminAuditReport.ReportId, customReportInfo = question,
                            easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                        }, sort);
                    Assert.False(timedOut);
                    Assert.Equal(new Dictionary<string, int> { { "Enable", 2 } }, rows.ToDictionary(row => (string)row[0], row => Convert.ToInt32(row[1])));
                }
            }
        }

        // The older GetReport (stored filter id, tab GUID and search text) pages the report's rows under its custom
        // filters and gives back their total count.
        [Fact]
        public void OlderGetReportPagesTheFilteredRows()
        {
            AdminAuditReport.Define();
            var target = "older-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                for (var i = 0; i < 3; i++)
                    Assert.True(DBService.Insert(new AccountAudit { actionName = "Enable", targetName = target, whatTime = DateTime.UtcNow.AddMinutes(-i) }));

                long pageSize = 10;
                var page = ReportHelper.GetReport(AdminAuditReport.ReportId, 0, ref pageSize, null, true,
                    new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }, null, null, null, null, false,
                    returnPagedListAlone: true, getCount: true, sendCountInResponse: true);
                Assert.IsType<PagedList<AccountAudit>>(page);
                Assert.Equal(3, pageSize);
            }
        }

        // A chart whose row count entry comes before its group-by entry still groups by that attribute: the
        // projection counts the target's rows per action.
        [Fact]
        public void ChartProjectionWithRowCountFirstGroupsByTheNextAttribute()
        {
            AdminAuditReport.Define();
            var target = "rowcount-" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                for (var i = 0; i < 3; i++)
                    Assert.True(DBService.Insert(new AccountAudit
                    {
                        actionName = i % 2 == 0 ? "Enable" : "Disable", targetName = target, whatTime = DateTime.UtcNow.AddMinutes(-i)
                    }));

                var report = ReportConfigCache.Get(AdminAuditReport.ReportId);
                var projection = ReportChartHelper.GetCustomChartProjection(AdminAuditReport.ReportId, report,
                    new List<ChartAttribute> { new ChartAttribute("count", "rowsCount"), new ChartAttribute("groupBy", "actionName") }, out var attributes, out _);
                Assert.Equal("actionName", Assert.Single(attributes).attributeName);
                var (rows, timedOut) = ReportChartHelper.GetAggregatedRawData(projection, report, new ReportDetails
                {
                    reportId = AdminAuditReport.ReportId,
                    easyFilterForServer = new List<ReportRule> { ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, target) }
                });
                Assert.False(timedOut);
                Assert.Equal(new Dictionary<string, int> { { "Disable", 1 }, { "Enable", 2 } },
                    rows.ToDictionary(row => (string)row[1], row => Convert.ToInt32(row[0])));
            }
        }

        // A storage value that a chart card is given in kilobytes (ChartValueTransformer.TransformValue with the
        // source unit "KB") shows as that many kilobytes: 2 KB is 2,048 bytes, not 2 bytes.
        [Fact]
        public void StorageValueInKilobytesShowsAsKilobytes()
        {
            var size = new Attributes { attributeId = 880301, persistentModel = "Zalmevan.Tests.StorageModel", attributeName = "usedSize", inputType = "storage-input", clientTransformer = "MemoryUnitTransformer_fromByteToKbMbGb" };
            AttributesCache.AddAttribute(size.persistentModel, size);
            using (DelegationContext.App)
                Assert.Equal("2 KB", ChartValueTransformer.TransformValue(2, AdminAuditReport.ReportId, new ReportDetails(), size, "KB"));
        }

        // A rule list whose second rule holds a date that can't be read (CustomFilterHelper.GetRestriction) fails
        // instead of giving back the first rule alone, which would match the rows that the second one leaves out.
        [Fact]
        public void RestrictionWithAnUnreadableLaterRuleFails()
        {
            AdminAuditReport.Define();
            using (DelegationContext.App)
                Assert.ThrowsAny<Exception>(() => CustomFilterHelper.GetRestriction<AccountAudit>(new List<ReportRule>
                {
                    ReportRule.Create<AccountAudit>("targetName", ComparisonOperator.EQ, "restriction-target"),
                    ReportRule.Create<AccountAudit>("whatTime", ComparisonOperator.GT, "not a date")
                }));
        }

        // A bit-mask column held in a 256-bit wrapper lists one chart value for each set bit, keyed by the bit's
        // index from the high end, as a 128-bit one does.
        [Fact]
        public void BitMaskIn256BitWrapperListsEachSetBit()
        {
            var bits = new BitArray256();
            bits.Set(255, true);
            bits.Set(250, true);
            using (DelegationContext.App)
            {
                var values = ChartValueTransformer.TransformMultiValue(AdminAuditReport.ReportId, bits,
                    new Attributes { attributeId = 880199, inputType = "bit-mask-bitarray", clientTransformer = "MaskTransformer_Role" });
                Assert.Equal(new[] { "5", "0" }, values.Select(value => (string)value.Key));
            }
        }
    }
}
