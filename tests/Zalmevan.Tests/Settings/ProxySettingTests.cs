using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Settings
{
    [Collection("Product start")]
    public class ProxySettingTests
    {
        private readonly RealStart start;

        public ProxySettingTests(RealStart start) => this.start = start;

        // The super admin sets the proxy through api/product/settings/proxy/set: proxy/get answers the stored setting
        // (without a password) and WinHTTP has it (the netsh stand-in's state); an enabled proxy without its server is
        // refused. The server set is the stand-in's proxy under another name, so the started server keeps reaching it.
        [Fact]
        public void SetStoresTheProxyThatGetAnswersAndWinHttpTakes()
        {
            var other = start.Env["HTTPS_PROXY"].Replace("localhost", "127.0.0.1");
            try
            {
                Assert.Equal("true", Set(other));
                var stored = JObject.Parse(start.Client.GetStringAsync("/api/product/settings/proxy/get").Result);
                Assert.True((bool)stored["isEnabled"]);
                Assert.Equal(other, (string)stored["server"]);
                Assert.Null((string)stored["password"]);
                Assert.Contains("proxy-server=" + other + "\n", File.ReadAllText(start.Env["NETSH_STATE"]));
                Assert.Equal("false", Set(""));
            }
            finally
            {
                Assert.Equal("true", Set(start.Env["HTTPS_PROXY"]));
            }
        }

        private string Set(string server) => start.Client.PostAsync("/api/product/settings/proxy/set", new StringContent(
            new JObject { ["isEnabled"] = true, ["server"] = server }.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
    }
}
