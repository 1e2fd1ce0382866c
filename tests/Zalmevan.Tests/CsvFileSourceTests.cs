using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Http;
using Xunit;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources;

namespace Zalmevan.Tests
{
    /// <summary>
    /// The checks that EtlTestController.ValidateCsv makes on an uploaded workflow CSV rest on what
    /// CsvFileSource reports: the header, duplicate columns, and the rows it could not take.
    /// </summary>
    public class CsvFileSourceTests
    {
        private static CsvFileSource Upload(string csv)
        {
            var bytes = Encoding.UTF8.GetBytes(csv);
            IFormFile file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "users.csv");
            return new CsvFileSource(file, new Dictionary<string, object>());
        }

        [Fact]
        public void RowsWithMissingOrExtraValuesAreLeftOutAndNamedByRowNumber()
        {
            var source = Upload("Display Name,Mail\nAda,ada@example.org\nBob\nCy,cy@example.org,extra\n\"Lee, Dee\",dee@example.org\n");

            var rows = source.GetData().ToList();

            Assert.Equal(new List<string> { "Display Name", "Mail" }, source.propertyNames);
            Assert.Equal(new[] { "Ada", "Lee, Dee" }, rows.Select(row => row["Display Name"]));
            Assert.Equal(new List<long> { 3 }, source.unableToProcessRowNos["lessColsPresentInRow"]);
            Assert.Equal(new List<long> { 4 }, source.unableToProcessRowNos["moreColsPresentInRow"]);
            Assert.False(source.hasDuplicateHeaderColumns);
        }

        [Fact]
        public void AHeaderNamedTwiceIsReported()
        {
            var source = Upload("Mail,mail\na@example.org,b@example.org\n");

            Assert.Single(source.GetData());
            Assert.True(source.hasDuplicateHeaderColumns);
            Assert.Empty(source.unableToProcessRowNos);
        }

        [Fact]
        public void AValueThatDoesNotConvertComesBackAsTheErrorForTheRow()
        {
            // DataCollectionManager.GetToBeUpdatedRecords records such a value against the row.
            Assert.Equal(42, BaseSource.ConvertStringToParticularType(" 42 ", typeof(int)));
            Assert.IsAssignableFrom<Exception>(BaseSource.ConvertStringToParticularType("forty-two", typeof(int)));
        }
    }
}
