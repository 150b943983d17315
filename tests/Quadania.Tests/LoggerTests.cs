using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Ninject;
using Quadania.Client.Logger;
using Quadania.Client.Repository;
using Xunit;

namespace Quadania.Tests
{
    public class LoggerTests
    {
        private static void RunLogger(params string[] args)
        {
            typeof(Bindings).Assembly.GetType("Quadania.Client.Logger.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        [Fact]
        public void LoggerSendsTheMessageToTheServer()
        {
            using (var server = new TestServer(new { Log = (object)null }))
            {
                var computerId = Guid.NewGuid();
                var applicationId = Guid.NewGuid();
                TestRegistry.Reset(server.Endpoint);
                TestRegistry.SetSetting("ComputerId", computerId.ToString());

                // The ComputerId set above must reach both the request and the JSON body, and the
                // level and application id must arrive as given.
                RunLogger("-l", "3", "-m", "disk almost full", "-a", applicationId.ToString());

                var request = Assert.Single(server.Requests("Log"));
                Assert.Equal("POST", (string)request["httpMethod"]);
                Assert.Equal(computerId.ToString(), (string)request["computerId"]);
                var body = JObject.Parse((string)request["body"]);
                Assert.Equal(3, (int)body["level"]);
                Assert.Equal("disk almost full", (string)body["message"]);
                Assert.Equal(computerId, (Guid)body["computerId"]);
                Assert.Equal(applicationId, (Guid)body["applicationId"]);
            }
        }

        [Fact]
        public void LoggerWithoutComputerIdSendsNothing()
        {
            using (var server = new TestServer(new { Log = (object)null }))
            {
                TestRegistry.Reset(server.Endpoint);
                // Without a ComputerId the logger only prints "Missing ComputerId", and the server
                // gets no request at all.
                var (_, output) = TestProcess.Run("Quadania.Client.Logger.exe", "-m hello");
                Assert.Contains("Missing ComputerId", output);
                Assert.Empty(server.Requests());
            }
        }

        [Fact]
        public void ArgumentsAreParsedWithDefaultsAndAMissingMessageShowsTheUsage()
        {
            // Only --message is given, so the level defaults to 2 and the application id to
            // Guid.Empty.
            var (level, message, applicationId) = new ArgumentParser().ParseArguments(new[] { "--message=text" });
            Assert.Equal((2, "text", Guid.Empty), (level, message, applicationId));

            // No -m: the exit code is 1 and the printed usage lists the options, --applicationId
            // among them.
            var (exitCode, output) = TestProcess.Run("Quadania.Client.Logger.exe", "-l 4");
            Assert.Equal(1, exitCode);
            Assert.Contains("Missing required option -m=Message", output);
            Assert.Contains("--applicationId", output);
        }
    }
}
