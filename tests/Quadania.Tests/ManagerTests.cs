using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.Infrastructure.CommandHandlers;
using Quadania.Client.Infrastructure.Commands;
using Quadania.Client.Infrastructure.Services;
using Quadania.Client.Manager;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common;
using Quadania.Common.DataContract;
using Xunit;
using static Quadania.Tests.TestReflection;

namespace Quadania.Tests
{
    /// <summary>
    /// The manager's jobs through the Worker as ManagerModule builds it, against the server stand-in. The worker's steps
    /// are private, so they are called as its main loop calls them.
    /// </summary>
    public class ManagerTests
    {
        internal static readonly Guid ComputerId = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        internal static readonly Guid OrganizationId = new Guid("5e0c8e3a-8a4b-4a53-9d9f-6a0f2b7d1c11");
        // One folder a test run, so nothing an earlier run left there is seen.
        private static readonly string SystemRoot = Path.Combine(Path.GetTempPath(), "quadania-systemroot-" + Guid.NewGuid().ToString("N"));

        public ManagerTests()
        {
            // The cmd stand-in runs the command tasks; Mono's variable names are case-sensitive, the code writes %comspec%.
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding stubs/cmd. If none is found,
            // GetDirectoryName reaches null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(stubs, "stubs", "cmd")))
                stubs = Path.GetDirectoryName(stubs);
            Environment.SetEnvironmentVariable("comspec", Path.Combine(stubs, "stubs", "cmd"));
            // Points at the per-run folder; the command task echoes %SYSTEMROOT% to show the
            // variable is expanded.
            Environment.SetEnvironmentVariable("SYSTEMROOT", SystemRoot);
        }

        internal static IWorker NewWorker(TestServer server, bool registered = true)
        {
            TestRegistry.Reset(server.Endpoint);
            if (registered)
            {
                TestRegistry.SetSetting("ComputerId", ComputerId.ToString());
                TestRegistry.SetSetting("OrganizationId", OrganizationId.ToString());
            }
            var worker = new StandardKernel(new ManagerModule()).Get<IWorker>();
            // Loads the ids just written into the worker; an unregistered worker gets them only
            // through Start.
            if (registered)
                Call(worker, "GetStoredSettings");
            return worker;
        }

        internal static string Setting(string name)
        {
            return new RegistryLocalRepository(new Log4NetLoggerFactory().GetLogger(typeof(ManagerTests))).GetSetting(name);
        }

        /// <summary>
        /// Up to 200 checks 50 ms apart, about 10 seconds. The condition is checked once more for
        /// the assert, so it must have no side effects.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        internal static TaskData Task(string name, FunctionType function, SchemaType schema, bool instant = false, string command = "", string parameter = "")
        {
            return new TaskData
            {
                Id = Guid.NewGuid(), Name = name, SequenceNumber = 1, Instant = instant, FunctionType = (int)function,
                ClientCommand = command, ClientParameter = parameter, SchemaTypeValue = schema,
                SchemaStartDate = DateTime.Now.AddHours(-1), SchemaEndDate = DateTime.Now.AddDays(30), DaysOfWeek = 0x7F, DaysOfMonth = 1
            };
        }

        internal static object Work(params TaskData[] tasks)
        {
            // 3 is below the floor; the polling test expects the worker to keep 10 instead.
            return new { UpdateFrequency = 3, OnPremises = true, Tasks = tasks };
        }

        internal static JObject Body(JObject request)
        {
            // The recorded request keeps its body as a JSON string, parsed here a second time.
            return JObject.Parse((string)request["body"]);
        }

        internal static List<string> LoggedMessages(TestServer server)
        {
            return server.Requests("Log").Select(r => (string)Body(r)["message"]).ToList();
        }

        [Fact]
        public void StartRegistersTheComputerAndSavesItsIdAndOrganization()
        {
            var answers = new Dictionary<string, object>
            {
                ["GetComputerId"] = ComputerId,
                ["GetSettings2"] = new { OrganizationId, ApplyWsus = false, Status = (int)StatusType.Ready },
                ["GetUltraVncSettings"] = null,
            };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server, registered: false);
                // Set after NewWorker so the registry reset there does not clear it.
                TestRegistry.SetSetting("StartupTimeout", 0);
                var thread = new Thread(worker.Start);
                thread.Start();
                try
                {
                    // GetUltraVncSettings answered null ends the start-up step without an error.
                    WaitFor(() => server.Requests("GetUltraVncSettings").Count == 1);
                }
                finally
                {
                    // Stop and Join in finally, so the loop has ended before requests are read,
                    // even when the wait fails.
                    worker.Stop();
                    thread.Join();
                }

                var register = Assert.Single(server.Requests("GetComputerId"));
                Assert.Equal(Environment.MachineName, (string)register["query"]["computerName"]);
                Assert.Equal(ComputerId.ToString(), (string)Assert.Single(server.Requests("GetSettings2"))["query"]["computerId"]);
                Assert.Equal((ComputerId.ToString(), OrganizationId.ToString()), (Setting("ComputerId"), Setting("OrganizationId")));
                Assert.Equal((string)register["query"]["uuid"], Setting("UUID"));
                Assert.Empty(LoggedMessages(server));
            }
        }

        [Fact]
        public void PollingSendsTheStatusKeepsTheFrequencyFloorAndSurvivesAFailingServer()
        {
            using (var server = new TestServer(new Dictionary<string, object> { ["GetWork"] = Work(), ["Log"] = null }))
            {
                var worker = NewWorker(server);
                Assert.True((bool)Call(worker, "GetWork"));
                var status = Body(Assert.Single(server.Requests("GetWork")));
                Assert.Equal((ComputerId, OrganizationId, false), ((Guid)status["Id"], (Guid)status["OrganizationId"], (bool)status["InstallingApplication"]));
                Assert.True(IPAddress.TryParse((string)status["IPAddress"], out _));
                Assert.Equal(10, (int)Field(worker, "_updateFrequency"));

                // The running loop: GetWork and GetPlatform fail; both are logged and the loop goes on.
                server.SetAnswers(new Dictionary<string, object> { ["GetSettings2"] = new { OrganizationId, Status = (int)StatusType.Ready }, ["GetUltraVncSettings"] = null });
                TestRegistry.SetSetting("StartupTimeout", 0);
                var log = new log4net.Appender.MemoryAppender();
                // Captures the worker's log in memory; the configuration is reset in finally so
                // later tests are not caught in it.
                log4net.Config.BasicConfigurator.Configure(log);
                var thread = new Thread(worker.Start);
                thread.Start();
                try
                {
                    WaitFor(() => log.GetEvents().Any(e => e.RenderedMessage.StartsWith("MainLoop() Unhandled exception")));
                    // The thread still runs after the unhandled exception, so the loop went on.
                    Assert.True(thread.IsAlive);
                }
                finally
                {
                    worker.Stop();
                    thread.Join();
                    log4net.LogManager.ResetConfiguration();
                }
                // One request from the direct call above and one from the running loop.
                Assert.Equal(2, server.Requests("GetWork").Count);
                Assert.Contains(log.GetEvents(), e => e.RenderedMessage.StartsWith("GetWork() Problem contacting server"));
            }
        }

        [Fact]
        public void StartupFlagsAreReadAndDeleted()
        {
            using (var server = new TestServer(new Dictionary<string, object> { ["ResetComputerApplications"] = null, ["GetWork"] = Work() }))
            {
                var worker = NewWorker(server);
                var flags = new[] { "ResetComputerApplications", "Cleanup", "InventoryStartupTask" };
                foreach (var flag in flags)
                    TestRegistry.Set("", flag, "1");
                var download = Quadania.Client.Settings.GetDownloadPath();
                // The Cleanup flag should empty the download folder, so a leftover file is put
                // there.
                File.WriteAllText(Path.Combine(download, "old.wim"), "old");
                var local = new RegistryLocalRepository(new Log4NetLoggerFactory().GetLogger(typeof(ManagerTests)));
                local.Save("LastEndpoint", "");

                Call(worker, "StartupOptions");
                local.Save("LastEndpoint", server.Endpoint);

                Assert.Equal(ComputerId, (Guid)Body(Assert.Single(server.Requests("ResetComputerApplications")))["computerId"]);
                Assert.Empty(Directory.GetFiles(download));
                // Deleted for the repository too, which keeps the key open and saves to it (as the service does).
                Assert.All(flags, f => Assert.Null(local.GetProperty(f)));
                // The inventory flag adds an instant inventory task to the next work.
                Call(worker, "GetWork");
                var tasks = (List<TaskData>)Field(worker, "_tasks");
                var inventory = Assert.Single(tasks);
                Assert.Equal(((int)FunctionType.Inventory, true), (inventory.FunctionType, inventory.Instant));
            }
        }

        [Fact]
        public void ServerTasksAreStoredRunAndReportedAndThoseTheServerDropsAreRemoved()
        {
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var command = Task("Write marker", FunctionType.Command, SchemaType.Now, true, "echo ran on %SYSTEMROOT% > " + marker + "; exit 3");
            // One stored task for every schedule this client knows (TaskUtils refuses Once and SpecifiedTimeEveryDay).
            var scheduled = Enum.GetValues(typeof(SchemaType)).Cast<SchemaType>().Distinct().Except(new[] { SchemaType.Once, SchemaType.SpecifiedTimeEveryDay })
                .Select(s => Task("Scheduled " + (int)s, FunctionType.Command, s, command: "true")).ToList();
            // Starting in an hour keeps the scheduled tasks from running in this pass; only the
            // instant command runs and reports.
            scheduled.ForEach(t => t.SchemaStartDate = DateTime.Now.AddHours(1));
            var answers = new Dictionary<string, object> { ["GetWork"] = Work(new[] { command }.Concat(scheduled).ToArray()), ["Log"] = null, ["InstantTaskReport"] = null };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server);
                Assert.True((bool)Call(worker, "GetWork"));
                var stored = new RegistryLocalRepository(new Log4NetLoggerFactory().GetLogger(typeof(ManagerTests))).GetTasks();
                // The instant command is not stored; only the scheduled tasks reach the registry.
                Assert.Equal(scheduled.Select(t => t.Id).OrderBy(i => i), stored.Select(t => t.Id).OrderBy(i => i));

                Call(worker, "ExecuteTasks");
                WaitFor(() => server.Requests("InstantTaskReport").Count == 1);
                // StartsWith, because echo also writes the space before the redirect and a line
                // end.
                Assert.StartsWith("ran on " + Environment.GetEnvironmentVariable("SYSTEMROOT"), File.ReadAllText(marker));
                File.Delete(marker);
                var report = Body(server.Requests("InstantTaskReport")[0]);
                // The command exits with 3 and is still reported as a success; the exit code shows
                // up only in the log message.
                Assert.Equal((ComputerId, command.Id, true), ((Guid)report["computerId"], (Guid)report["taskId"], (bool)report["success"]));
                Assert.Contains("Command in task: Write marker executed with errorcode: 3.", LoggedMessages(server));

                // A task the server no longer sends is removed from the registry.
                server.SetAnswers(new Dictionary<string, object> { ["GetWork"] = Work(command) });
                Call(worker, "GetWork");
                Assert.Empty(new RegistryLocalRepository(new Log4NetLoggerFactory().GetLogger(typeof(ManagerTests))).GetTasks());
            }
        }

        [Fact]
        public void WakeOnLanTaskSendsTheMagicPacketToTheTargetsSubnet()
        {
            // Port 0 lets the system pick a free port, which is handed to the worker as the
            // target's WOL port.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                var target = Guid.NewGuid();
                var wol = Task("Wake PC-17", FunctionType.WOL, SchemaType.Now, true, parameter: target.ToString());
                var answers = new Dictionary<string, object>
                {
                    ["GetWork"] = Work(wol), ["InstantTaskReport"] = null,
                    ["GetClientWolSettings"] = new { Id = target, MACAddress = "00-1A-2B-3C-4D-5E", Name = "PC-17", IPAddress = "127.0.0.1", Subnet = "255.255.255.255", Port = port }
                };
                using (var server = new TestServer(answers))
                {
                    var worker = NewWorker(server);
                    Call(worker, "GetWork");
                    Call(worker, "ExecuteTasks");
                    // The bound socket queues the datagram, so starting to receive after
                    // ExecuteTasks still gets a packet sent before.
                    var received = listener.ReceiveAsync();
                    Assert.True(received.Wait(10000));
                    // A magic packet is 6 bytes of 0xFF followed by the MAC address 16 times: 6 +
                    // 16 × 6 = 102 bytes, so bytes 96 to 101 hold the last copy of the MAC.
                    Assert.Equal(102, received.Result.Buffer.Length);
                    Assert.Equal(new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, received.Result.Buffer.Skip(96).ToArray());

                    WaitFor(() => server.Requests("InstantTaskReport").Count == 1);
                    Assert.Equal(target.ToString(), (string)Assert.Single(server.Requests("GetClientWolSettings"))["query"]["computerId"]);
                    var report = Body(server.Requests("InstantTaskReport")[0]);
                    Assert.True((bool)report["success"]);
                    Assert.Contains("PC-17", (string)report["message"]);

                    // A send that fails (no MAC address) or settings the server does not have are reported as failures.
                    foreach (var settings in new object[] { new { Id = target, MACAddress = "", Name = "PC-17", IPAddress = "127.0.0.1", Subnet = "255.255.255.255", Port = port }, null })
                    {
                        // Task gives every pass a new task with a new Id.
                        answers["GetWork"] = Work(Task("Wake PC-17", FunctionType.WOL, SchemaType.Now, true, parameter: target.ToString()));
                        answers["GetClientWolSettings"] = settings;
                        server.SetAnswers(answers);
                        // Counted before, so the wait is for exactly one more report.
                        var reports = server.Requests("InstantTaskReport").Count;
                        Call(worker, "GetWork");
                        Call(worker, "ExecuteTasks");
                        WaitFor(() => server.Requests("InstantTaskReport").Count == reports + 1);
                        Assert.False((bool)Body(server.Requests("InstantTaskReport").Last())["success"]);
                    }
                }
            }
        }

        [Fact]
        public void PoliciesBlockInstallsAndRestartsAndCancelReportsNoInstallation()
        {
            var doNotInstall = Task("No installs", FunctionType.DoNotInstall, SchemaType.Policy);
            var doNotRestart = Task("No restarts", FunctionType.DoNotRestart, SchemaType.UpdateWindow);
            // The UpdateWindow runs from midnight to 23:59:59 today, so it covers the current
            // time.
            doNotRestart.SchemaStartDate = DateTime.Today;
            doNotRestart.SchemaEndDate = DateTime.Today.AddDays(1).AddSeconds(-1);
            var cancel = Task("Cancel", FunctionType.CancelTask, SchemaType.Now, true);
            var restart = Task("Restart", FunctionType.Restart, SchemaType.Now, true);
            var application = new { Id = Guid.NewGuid(), Name = "Editor", Action = ApplicationAction.Install, PackageId = Guid.NewGuid(), Reboot = 0 };
            var answers = new Dictionary<string, object>
            {
                ["GetWork"] = new { Tasks = new[] { doNotInstall, doNotRestart, cancel, restart }, Application = application },
                ["Log"] = null, ["InstantTaskReport"] = null
            };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server);
                Assert.True((bool)Call(worker, "GetWork"));
                Assert.Equal(new[] { "HandleApplication() Unable to install application: 'Editor' due to policy DoNotInstall." }, LoggedMessages(server));

                // The cancel request is answered at once and ends the pass; the restart runs on the next one.
                Call(worker, "ExecuteTasks");
                Assert.Equal("No installation in progress.", (string)Body(Assert.Single(server.Requests("InstantTaskReport")))["message"]);
                Call(worker, "ExecuteTasks");
                WaitFor(() => server.Requests("InstantTaskReport").Count == 3);
                Assert.Contains("Client restart/shutdown is prevented by rule.", LoggedMessages(server));

                // DoNotRestart alone blocks an application that reboots.
                server.SetAnswers(new Dictionary<string, object> { ["GetWork"] = new { Tasks = new[] { doNotRestart }, Application = new { application.Id, application.Name, application.Action, application.PackageId, Reboot = 2 } }, ["Log"] = null });
                // A new worker holds only the DoNotRestart policy from this answer, so the block
                // comes from that policy alone.
                Call(NewWorker(server), "GetWork");
                Assert.Contains("HandleApplication() Unable to install application: 'Editor' due to policy DoNotRestart.", LoggedMessages(server));
            }
        }

        [Fact]
        public void TeamViewerIdAndUltraVncStatusAreReported()
        {
            var vnc = Path.Combine(Path.GetTempPath(), "quadania-vnc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(vnc);
            File.WriteAllText(Path.Combine(vnc, "winvnc.exe"), "");
            var answers = new Dictionary<string, object>
            {
                ["SetExtraInformation"] = null, ["SetUltraVncEnabled"] = null,
                ["GetUltraVncSettings"] = new { IniFileData = "[Permissions]\r\nAllowLoopback=1\r\n", UltraVncExecutablePath = "\"" + Path.Combine(vnc, "winvnc.exe") + "\"" }
            };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server);
                using (var teamViewer = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TeamViewer\"))
                    teamViewer.SetValue("ClientID", 987654321);

                Call(worker, "GetTeamViewerId");
                Call(worker, "UpdateUltraVncStatus", ComputerId);

                Assert.Equal("987654321", (string)Body(Assert.Single(server.Requests("SetExtraInformation")))["teamViewerId"]);
                Assert.True((bool)Body(Assert.Single(server.Requests("SetUltraVncEnabled")))["IsEnabled"]);
                Assert.Equal("[Permissions]\r\nAllowLoopback=1\r\n", File.ReadAllText(Path.Combine(vnc, "UltraVNC.ini")));
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TeamViewer\");
                Directory.Delete(vnc, true);
            }
        }

        [Fact]
        public void InstantVncStartReachesTheUsersSubscriberWhichStartsTheServersSession()
        {
            var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A unique user name so the subscriber answers only this test's request.
            var user = "alice-" + Guid.NewGuid().ToString("N");
            var vncStart = Task("Remote assistance", FunctionType.VncStart, SchemaType.Now, true, parameter: user);
            var answers = new Dictionary<string, object>
            {
                ["GetWork"] = Work(vncStart), ["InstantTaskReport"] = null,
                ["GetUltraVncSession"] = new { ComputerId, UserName = user, ConnectCommand = "sh", ConnectParameters = "-c \"echo connect >> " + marker + "\"" }
            };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server);

                // The tray's side, bound as its Bootstrapper binds it.
                var tray = new StandardKernel();
                tray.Bind<ILocalRepository>().To<RegistryLocalRepository>().InTransientScope();
                // The tray's server repository is read-only, as its Bootstrapper binds it.
                tray.Bind<IServerRepository>().To<RestServerRepository>().InTransientScope().WithPropertyValue("ReadOnly", true);
                tray.Bind<ISubscriberService>().To<SubscriberService>().InSingletonScope();
                tray.Bind<ICommandHandler<StartUltraVncCommand>>().To<StartUltraVncCommandHandler>().InSingletonScope();
                var stop = new CancellationTokenSource();
                // SubscribeUser runs until the token is cancelled, so it is started on its own
                // task.
                var subscriber = System.Threading.Tasks.Task.Run(() => tray.Get<ISubscriberService>().SubscribeUser(ComputerId, user, stop.Token));
                try
                {
                    Call(worker, "GetWork");
                    Call(worker, "ExecuteTasks");
                    // Both the connect command's output and the task report must have arrived
                    // before the subscriber is stopped.
                    WaitFor(() => File.Exists(marker) && server.Requests("InstantTaskReport").Count == 1);
                }
                finally
                {
                    // Cancelled in finally so the subscriber ends even when the wait fails; Wait
                    // then checks that it stopped within 5 seconds.
                    stop.Cancel();
                    Assert.True(subscriber.Wait(5000));
                }

                // The command appends, so a single "connect" line shows the session was started
                // once.
                Assert.Equal("connect\n", File.ReadAllText(marker));
                File.Delete(marker);
                Assert.Equal(user, (string)Assert.Single(server.Requests("GetUltraVncSession"))["query"]["username"]);
                Assert.True((bool)Body(server.Requests("InstantTaskReport")[0])["success"]);
            }
        }
    }
}
