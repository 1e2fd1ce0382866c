using System;
using Xunit;
using Zalmevan.ActiveDirectory.AD.PersistentObject;

namespace Zalmevan.Tests.ActiveDirectory
{
    public class ADObjectTransformerTests
    {
        [Fact]
        public void UserEntryValuesAreTransformed()
        {
            // operatingSystemVersion of a computer entry.
            Assert.Equal("10", ADObjectTransformer.splitOsVersion("10.0 (19045)"));

            // accountExpires as the directory stores it (file time); a date ahead is marked 1.
            DateTime accountExpires = DateTime.FromFileTimeUtc(DateTime.UtcNow.AddDays(30).ToFileTimeUtc());
            var status = ADObjectTransformer.enumPropertyUpdate(accountExpires, "AccountExpires");
            Assert.Equal(("AccountExpiresStatus", 1), (status.modPropertyName, status.valueToUpdate));
            Assert.Equal(3, ADObjectTransformer.enumPropertyUpdate(null, "AccountExpires").valueToUpdate);

            // whenCreated ten days ago: the count goes onto the entity as <name>InDaysCount.
            var user = new ADUsers();
            Assert.Equal(0, ADObjectTransformer.findNoOfDays(DateTime.Now.AddDays(-10), "WhenCreated", user));
            Assert.Equal(10, user.WhenCreatedInDaysCount);
        }
    }
}
