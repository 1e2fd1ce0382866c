using System.Linq;
using System.Xml.Linq;
using Xunit;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.Tests.ActiveDirectory
{
    public class AuditValueTransformerTests
    {
        private static string Data(XDocument evt, string name)
        {
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            return evt.Descendants(ns + "Data").First(d => (string)d.Attribute("Name") == name).Value;
        }

        [Fact]
        public void FailedLogonEventIsDecoded()
        {
            var evt = XDocument.Parse(
                "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>" +
                "<System><EventID>4625</EventID><Keywords>0x8010000000000000</Keywords></System>" +
                "<EventData>" +
                "<Data Name='SubjectLogonId'>0x3e7</Data>" +
                "<Data Name='Status'>0xc000006d</Data>" +
                "<Data Name='SubStatus'>0xc000006a</Data>" +
                "<Data Name='LogonType'>3</Data>" +
                "<Data Name='ImpersonationLevel'>%%1833</Data>" +
                "<Data Name='TargetUserName'>alice</Data>" +
                "<Data Name='TargetDomainName'>CORP</Data>" +
                "</EventData></Event>");

            long? keywords = ActiveDirectoryAuditValueTransformer.HexToLong(evt.Descendants().First(e => e.Name.LocalName == "Keywords").Value);
            Assert.Equal("Audit Failure", ActiveDirectoryAuditValueTransformer.Keywords(keywords));
            Assert.Equal(999L, ActiveDirectoryAuditValueTransformer.HexToLong(Data(evt, "SubjectLogonId")));

            // The status codes are read as 32-bit values and looked up in the fixed "0x" form.
            int? subStatus = ActiveDirectoryAuditValueTransformer.HexToInt(Data(evt, "SubStatus"));
            Assert.True(subStatus < 0);
            string key = "0x" + System.Convert.ToString(subStatus.Value, 16).PadLeft(8, '0').ToUpper();
            Assert.Equal("User logon with misspelled or bad password", ActiveDirectoryAuditValueTransformer.StatusTransformer(key));

            Assert.Equal("Network", ActiveDirectoryAuditValueTransformer.LockoutReason(int.Parse(Data(evt, "LogonType"))));
            Assert.Equal("Impersonation", ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(Data(evt, "ImpersonationLevel")));
            Assert.Equal(("CORP\\alice", "CORP"),
                ActiveDirectoryAuditValueTransformer.UserNameTransformer(Data(evt, "TargetUserName"), Data(evt, "TargetDomainName"), false));
            Assert.Null(ActiveDirectoryAuditValueTransformer.HexToLong("-"));
        }

        [Fact]
        public void AccountChangeEventNamesTheChangedControlBits()
        {
            // Event 4738: the account was disabled (0x15) and is enabled with its password made
            // required (0x10).
            Assert.Equal("Account Enabled, 'Password Not Required' - Disabled",
                ActiveDirectoryAuditValueTransformer.UacTransformer("0x15", "0x10"));
            Assert.Equal("Account Disabled, 'Don't Expire Password' - Enabled",
                ActiveDirectoryAuditValueTransformer.UserAccountControlTransformer("\r\n\t\t%%2080\r\n\t\t%%2089"));
            Assert.Equal(new[] { "Ann", "corp.com/Sales/East" },
                ActiveDirectoryAuditValueTransformer.SplitObjectDN("CN=Ann,OU=East,OU=Sales,DC=corp,DC=com"));
        }
    }
}
