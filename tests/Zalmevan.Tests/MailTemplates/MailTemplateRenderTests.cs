using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.MailTemplates
{
    [Collection("Product start")]
    public class MailTemplateRenderTests
    {
        public MailTemplateRenderTests(ProductStart start) { }

        // Macros sit between two '\a' separators; a "|filter" after the name runs through DotLiquid, an
        // object's member is read as "object.member", and a value the mail doesn't carry shows as "-".
        [Fact]
        public void MacrosTakeTheMailValuesTheirFiltersAndADashWhenMissing()
        {
            var values = new Dictionary<string, dynamic>
            {
                { "userName", "ann" },
                { "sender", new { email = "reports@example.com" } }
            };

            var body = EmailTemplateHandler.DynamicContentChange(
                "<p>Hi \auserName|capitalize\a, from \asender.email\a about \apolicyName\a</p>", values);

            Assert.Equal("<p>Hi Ann, from reports@example.com about -</p>", body);
        }
    }
}
