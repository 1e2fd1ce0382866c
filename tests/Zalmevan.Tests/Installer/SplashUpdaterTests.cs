using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using Xunit;

namespace Zalmevan.Tests.Installer
{
    public class SplashUpdaterTests
    {
        /// <summary>
        /// Reads the pipe "AdInstlSplash" as the splash (005) does: one reader for the whole
        /// connection, one status a line, "endprocess" closing the window.
        /// </summary>
        [Fact]
        public void SplashReadsEachStatusAndTheEndMessageAsSent()
        {
            using var server = new NamedPipeServerStream("AdInstlSplash", PipeDirection.InOut, 5, PipeTransmissionMode.Byte);

            SplashUpdater.UpdateStatus("Verifying Files...");
            SplashUpdater.UpdateStatus("Saving Configuration Settings..");
            SplashUpdater.CloseSplash();

            server.WaitForConnection();
            var lines = new List<string>();
            using (var reader = new StreamReader(server))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            Assert.Equal("Verifying Files...|Saving Configuration Settings..|endprocess", string.Join("|", lines));
        }
    }
}
