using System;
using System.IO;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Services;
using Xunit;

namespace Quadania.Tests
{
    public class SystemServiceTests
    {
        private static SystemService CreateService() => new SystemService(new Log4NetLoggerFactory().GetLogger(typeof(SystemService)));

        [Fact]
        public void RunApplicationSplitsAWholeCommandLineExpandsVariablesAndReturnsTheExitCode()
        {
            Environment.SetEnvironmentVariable("QUADANIA_TEST_EXIT", "3");
            var service = CreateService();

            // A whole command line with empty arguments is split into program and arguments, and
            // %QUADANIA_TEST_EXIT% is expanded from the variable set above, so sh exits with 3.
            Assert.Equal(3, service.RunApplication("sh -c \"exit %QUADANIA_TEST_EXIT%\"", "", null, true, true, 10000));
            Assert.Equal(4, service.RunApplication("\"sh\"", "-c \"exit 4\"", "", false, true, 10000));
        }

        [Fact]
        public void RunApplicationKillsTheProcessOnTimeoutAndReturnsNonZero()
        {
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            int exitCode = CreateService().RunApplication("sh", $"-c \"sleep 1; touch {marker}\"", null, false, true, 200);

            // This waits past the script's one-second sleep. Had the process outlived the 200 ms
            // timeout, the marker would exist by now.
            Thread.Sleep(1500);
            Assert.NotEqual(0, exitCode);
            Assert.False(File.Exists(marker));
        }
    }
}
