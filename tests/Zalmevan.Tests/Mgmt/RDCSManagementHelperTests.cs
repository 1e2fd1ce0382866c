using System;
using System.DirectoryServices;
using System.Text;
using Xunit;
using Zalmevan.ActiveDirectory.Mgmt.Utils;

namespace Zalmevan.Tests.Mgmt
{
    public class RDCSManagementHelperTests
    {
        private const string Domain = "DC=corp,DC=example,DC=local";

        /// <summary>
        /// A user of the domain stand-in whose userParameters holds only its 48-character header: setting the remote
        /// host service adds CtxCfgFlags1 with its flag digit "1", and clearing it again turns that digit back to "0".
        /// </summary>
        [Fact]
        public void ClearingTheRemoteHostServiceClearsItsFlag()
        {
            var name = "rds" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var ou = new DirectoryEntry("LDAP://corp.example.local/OU=Sales," + Domain, "Administrator", "Zalmevan#Admin1"))
            using (var created = ou.Children.Add("CN=" + name, "user"))
            {
                created.Properties["sAMAccountName"].Value = name;
                created.Properties["userParameters"].Value = new string(' ', 48);
                created.CommitChanges();
            }
            string Flags()
            {
                using var entry = new DirectoryEntry("LDAP://corp.example.local/CN=" + name + ",OU=Sales," + Domain, "Administrator", "Zalmevan#Admin1");
                var bytes = Encoding.Unicode.GetBytes(entry.Properties["userParameters"][0].ToString());
                return Encoding.ASCII.GetString(bytes, bytes.Length - 8, 8);
            }
            void Set(bool isEnable)
            {
                using var entry = new DirectoryEntry("LDAP://corp.example.local/CN=" + name + ",OU=Sales," + Domain, "Administrator", "Zalmevan#Admin1");
                RDCSManagementHelper.SetRDSHostServices(entry, isEnable);
                entry.CommitChanges();
            }

            Set(true);
            Assert.Equal("00000100", Flags());
            Set(false);
            Assert.Equal("00000000", Flags());
        }
    }
}
