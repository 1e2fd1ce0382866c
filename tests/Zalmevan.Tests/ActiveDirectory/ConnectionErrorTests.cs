using Xunit;
using Zalmevan.ActiveDirectory.Helpers;

namespace Zalmevan.Tests.ActiveDirectory
{
    public class ConnectionErrorTests
    {
        [Fact]
        public void AddingADomainNamesTheFailure()
        {
            // The directory's text arrives with its line break; it is read as a DNS failure.
            Assert.Equal("Domain connection failed due to an invalid or unreachable DNS. Error code: '8007203A'",
                ADConnectionErrorHandler.ErrorDisplayINfo("The server is not operational.\r\n", "8007203A"));
            Assert.Equal("Your Domain is already Present", ADConnectionErrorHandler.ErrorDisplayINfo("Domain present"));
            Assert.Equal("The user name or password is incorrect. Error code: 8007052E",
                ADConnectionErrorHandler.ErrorDisplayINfo("The user name or password is incorrect.", "8007052E"));
        }
    }
}
