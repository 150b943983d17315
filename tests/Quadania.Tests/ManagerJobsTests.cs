using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common;
using Quadania.Common.DataContract;
using Xunit;
using static Quadania.Tests.ManagerTests;
using static Quadania.Tests.TestReflection;

namespace Quadania.Tests
{
    /// <summary>
    /// The manager's application, offsite image, metering, inventory, WSUS and BitLocker jobs through the Worker as
    /// ManagerModule builds it, against the server stand-in and its distribution point.
    /// </summary>
    public class ManagerJobsTests
    {
        public ManagerJobsTests()
        {
            // The same environment (cmd stand-in as %comspec%, SYSTEMROOT) as the manager's other tests.
            new ManagerTests();
            // The install worker takes its folder from the entry assembly, which xunit's app domain lacks: a program of
            // the build that only prints its usage (the server stand-in) becomes it.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(QuadaniaServer.Server).Assembly.Location);
        }

        private static string Property(string name)
        {
            // A new repository for each read, so the value is what the registry holds now and not
            // a cached copy.
            return new RegistryLocalRepository(new Log4NetLoggerFactory().GetLogger(typeof(ManagerJobsTests))).GetProperty(name);
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quadania-dp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static byte[] Image(string path, int size)
        {
            var bytes = new byte[size];
            // Seeded with the size, so two images of the same size have the same bytes, and a
            // rerun writes the same bytes again.
            new Random(size).NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        private static ApplicationData App(string name, int action, long size = 1, string command = "", byte reboot = 0)
        {
            return new ApplicationData
            {
                Id = Guid.NewGuid(), OrganizationId = OrganizationId, Name = name, Version = "2.1", PackageId = Guid.NewGuid(),
                PackageSize = size, Action = action, Command = command, Reboot = reboot
            };
        }

        private static string DistributionPoint(TestServer server)
        {
            return server.Endpoint.Substring(0, server.Endpoint.Length - "api".Length) + "dp/";
        }

        private static List<JObject> Downloads(TestServer server)
        {
            return server.Requests().Where(r => ((string)r["path"]).StartsWith("/dp/")).ToList();
        }

        /// <summary>Hands the application to the worker as GetWork does and waits until its install worker is done.</summary>
        private static void HandleWork(IWorker worker, TestServer server, ApplicationData application, params object[] distributionPoints)
        {
            // Each call replaces every answer. Without distribution points the params array is
            // empty, so the worker finds none.
            server.SetAnswers(new Dictionary<string, object>
            {
                ["GetWork"] = new { UpdateFrequency = 10, Application = application }, ["ListAvailableDistibutionPoints"] = distributionPoints,
                ["ValidateApplicationImage"] = true, ["ApplicationReport"] = true, ["Log"] = null, ["GetDistributionPointOneDriveAccessToken"] = "token-2"
            });
            // GetWork only starts the install on another thread; the asserts must wait until
            // _installingApplication is cleared.
            Assert.True((bool)Call(worker, "GetWork"));
            WaitFor(() => !(bool)Field(worker, "_installingApplication"));
        }

        [Fact]
        public void InstallResumesTheDownloadWithCredentialsAndValidatesItUninstallRunsItsCommandAndIsReported()
        {
            var dp = NewFolder();
            using (var server = new TestServer(new { }, dp))
            {
                var worker = NewWorker(server);
                var install = App("Editor", ApplicationAction.Install, 40000);
                var image = Image(Path.Combine(dp, OrganizationId.ToString(), install.PackageId + ".wim"), 40000);
                var local = Path.Combine(Quadania.Client.Settings.GetDownloadPath(), install.PackageId + ".wim");
                // The first 15000 of the 40000 bytes are already local, so the download must
                // resume with "bytes=15000-".
                File.WriteAllBytes(local, image.Take(15000).ToArray());
                var http = new { Name = "dp1", URL = DistributionPoint(server) };

                HandleWork(worker, server, install, http);

                var download = Assert.Single(Downloads(server));
                Assert.Equal("bytes=15000-", (string)download["headers"]["Range"]);
                // The distribution point gets Basic credentials built from
                // ComputerId:OrganizationId.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ComputerId + ":" + OrganizationId)), (string)download["headers"]["Authorization"]);
                var validate = Body(Assert.Single(server.Requests("ValidateApplicationImage")));
                Assert.Equal((install.Id, Crc32.GetFileCRC(Path.Combine(dp, OrganizationId.ToString(), install.PackageId + ".wim"))), ((Guid)validate["ApplicationId"], (string)validate["Checksum"]));
                // Mounting the WIM is Windows-only (wimgapi.dll): the install ends in the worker's error, the image is removed.
                Assert.False(File.Exists(local));
                // The install failed after validation, so nothing is reported and the Action
                // property is left empty.
                Assert.Empty(server.Requests("ApplicationReport"));
                Assert.Equal("", Property("Action"));

                // A failing download is reported to the server, a work item the worker refuses (no package) ends in its
                // error, and the next work still runs.
                HandleWork(worker, server, App("Broken", ApplicationAction.Install, 10), http);
                Assert.Contains("Exception caught when downloading Broken from " + http.URL, LoggedMessages(server));
                var noPackage = App("NoPackage", ApplicationAction.Install);
                // An empty PackageId makes the worker refuse the work item; the uninstall below
                // must still run.
                noPackage.PackageId = Guid.Empty;
                HandleWork(worker, server, noPackage, http);
                var marker = Path.Combine(NewFolder(), "setup.log");
                var uninstall = App("Editor", ApplicationAction.Uninstall, command: "echo");
                uninstall.Parameters = "removed >> " + marker + "; exit 3";
                HandleWork(worker, server, uninstall);

                // The echo output ends in "\n" only, with no "\r\n".
                Assert.Equal("removed\n", File.ReadAllText(marker));
                var report = Body(Assert.Single(server.Requests("ApplicationReport")));
                Assert.Equal((uninstall.Id, ApplicationAction.Uninstall, 3), ((Guid)report["ApplicationId"], (int)report["Action"], (int)report["ExitCode"]));
                Assert.Contains("Starting uninstallation of application", LoggedMessages(server));
            }
        }

        [Fact]
        public void OneDriveImageIsFoundAndDownloadedThroughGraphWithAFreshToken()
        {
            var dp = NewFolder();
            using (var server = new TestServer(new { }, dp))
            {
                var worker = NewWorker(server);
                var install = App("Viewer", ApplicationAction.Install, 3000);
                // The stand-in's distribution point answers the two Graph calls from files.
                var graph = Path.Combine(dp, "graph", "me", "drive");
                Directory.CreateDirectory(Path.Combine(graph, "root"));
                // The file name is the Graph search path, so that search answers with the item id
                // item-7.
                File.WriteAllText(Path.Combine(graph, "root", "search(q='" + install.PackageId + ".wim')"), "{\"value\": [{\"id\": \"item-7\"}]}");
                Image(Path.Combine(graph, "items", "item-7", "content"), 3000);
                // The Graph stand-in's base address (appSetting GraphBaseUrl), set in Mono's loaded configuration.
                SetAppSetting("GraphBaseUrl", DistributionPoint(server) + "graph");
                try
                {
                    // The stored token is two hours old, so the worker fetches token-2 and uses
                    // it. token-1 must never reach Graph.
                    HandleWork(worker, server, install, new { Id = Guid.NewGuid(), Name = "cloud", AzureAccessToken = "token-1", AzureAccessTokenGeneratedAt = DateTime.Now.AddHours(-2) });
                }
                finally
                {
                    // Reset in finally so that a failure here leaves no Graph address for the
                    // other tests.
                    SetAppSetting("GraphBaseUrl", null);
                }

                Assert.Single(server.Requests("GetDistributionPointOneDriveAccessToken"));
                Assert.Equal(new[] { "/dp/graph/me/drive/root/search(q='" + install.PackageId + ".wim')", "/dp/graph/me/drive/items/item-7/content" },
                    Downloads(server).Select(r => (string)r["path"]));
                Assert.All(Downloads(server), r => Assert.Equal("bearer token-2", (string)r["headers"]["Authorization"]));
                Assert.Equal(Crc32.GetFileCRC(Path.Combine(graph, "items", "item-7", "content")), (string)Body(Assert.Single(server.Requests("ValidateApplicationImage")))["Checksum"]);
            }
        }

        [Fact]
        public void PostponeAndProcessesToCloseAreWrittenForTheTrayInsteadOfInstalling()
        {
            using (var server = new TestServer(new { }))
            {
                var worker = NewWorker(server);
                var postponable = App("Office", ApplicationAction.Install);
                postponable.IsPostponable = true;
                HandleWork(worker, server, postponable);
                // A postponable install only writes these properties for the tray, and nothing is
                // installed.
                Assert.Equal((postponable.Id.ToString(), "Office", "1"), (Property("Postpone"), Property("PostponeName"), Property("PostponeAction")));

                // A random name so that no other process on the machine matches the blocking list.
                var blocker = "qdn" + new Random().Next(100000, 999999);
                var sleep = Path.Combine(NewFolder(), blocker);
                File.Copy("/bin/sleep", sleep);
                var blocked = App("Office", ApplicationAction.Install);
                // Listed with ".exe" while the running copy has no extension; the asserts show it
                // still counts as running.
                blocked.ProcessesNotAllowedToRun = blocker + ".exe";
                blocked.RunningProcessesMode = (int)RunningProcessesModes.WaitForUser;
                // Only 5 seconds are waited, so HandleWork returns while sleep still runs for 30.
                blocked.ProcessesTimeout = 5;
                using (var running = Process.Start(sleep, "30"))
                {
                    HandleWork(worker, server, blocked);
                    Assert.Equal((blocked.Id.ToString(), blocker + ".exe"), (Property("ProcessesBlockingApplicationId"), Property("ProcessesToClose")));
                    running.Kill();
                    running.WaitForExit();
                }
                // Once the process is gone the values are cleared and the install goes on (here: no distribution point).
                HandleWork(worker, server, blocked);
                Assert.Equal(("", ""), (Property("ProcessesBlockingApplicationId"), Property("ProcessesToClose")));
                // Only the run after the process ended reaches the distribution point lookup, so
                // there is exactly one such request.
                Assert.Single(server.Requests("ListAvailableDistibutionPoints"));
            }
        }

        [Fact]
        public void RebootModesDecideWhenTheResultIsReportedAndWhetherTheServiceRestarts()
        {
            using (var server = new TestServer(new { }))
            {
                var worker = NewWorker(server);
                // None: reported after the program ran.
                HandleWork(worker, server, App("None", ApplicationAction.Uninstall, command: "exit 5"));
                Assert.Equal(5, (int)Body(Assert.Single(server.Requests("ApplicationReport")))["ExitCode"]);
                // Enforced: the program reboots the computer, so success is reported before it runs, and not again.
                HandleWork(worker, server, App("Enforced", ApplicationAction.Uninstall, command: "exit 5", reboot: (byte)RebootMode.Enforced));
                // Enforced reports 0 before the program runs, and its own exit code 5 is never
                // reported.
                Assert.Equal(new[] { 5, 0 }, server.Requests("ApplicationReport").Select(r => (int)Body(r)["ExitCode"]));
                Assert.False((bool)Field(worker, "_pendingForReboot"));
                // Automatic: reported, then the service restarts the computer and takes no other application meanwhile.
                HandleWork(worker, server, App("Automatic", ApplicationAction.Uninstall, command: "exit 0", reboot: (byte)RebootMode.Automatic));
                Assert.Equal(new[] { 5, 0, 0 }, server.Requests("ApplicationReport").Select(r => (int)Body(r)["ExitCode"]));
                // The pending reboot stays set, and every later application is turned away until
                // the restart.
                Assert.True((bool)Field(worker, "_pendingForReboot"));
                Assert.Contains("Uninstalled application Automatic require reboot. Reboot initiated!", LoggedMessages(server));
                HandleWork(worker, server, App("Next", ApplicationAction.Install));
                Assert.Contains("HandleApplication() Unable to install application: 'Next' the system is waiting for a reboot.", LoggedMessages(server));
            }
        }

        [Fact]
        public void DownloaderKeepsACompleteImageAndBuildsTheImageUrlOfEachLayout()
        {
            var dp = NewFolder();
            using (var server = new TestServer(new Dictionary<string, object> { ["Log"] = null }, dp))
            {
                TestRegistry.Reset(server.Endpoint);
                // The downloader is taken from the module alone, with no worker around it.
                var downloader = new StandardKernel(new ManagerModule()).Get<IDownloader>();
                var app = App("Shared", ApplicationAction.Install, 5000);
                app.IsShared = true;
                // A shared application's image lies under shared/<application id>/.
                var image = Image(Path.Combine(dp, "shared", app.Id.ToString(), app.PackageId + ".wim"), 5000);
                var local = Path.Combine(Quadania.Client.Settings.GetDownloadPath(), app.PackageId + ".wim");

                var info = new ImageInfo { URL = DistributionPoint(server) };
                downloader.Start(app, ComputerId, info, null);
                Assert.Equal(local, info.Path);
                Assert.Equal(image, File.ReadAllBytes(local));
                // A complete local image is taken as it is.
                downloader.Start(app, ComputerId, info, null);
                Assert.Single(Downloads(server));

                // Shared from another application, and a URL that names the image itself.
                app.IsShared = false;
                app.SharedSourceApplicationId = Guid.NewGuid();
                app.PackageId = Guid.NewGuid();
                // With a SharedSourceApplicationId the image is looked for under the source
                // application's folder instead.
                Image(Path.Combine(dp, "shared", app.SharedSourceApplicationId.ToString(), app.PackageId + ".wim"), 5000);
                downloader.Start(app, ComputerId, info, null);
                // A URL that names the image wins over PackageId, which is changed right after.
                // Its backslash must come out as "/" in the request path.
                info.URL = DistributionPoint(server) + @"images\" + app.PackageId + ".wim";
                app.PackageId = Guid.NewGuid();
                Image(Path.Combine(dp, "images", Path.GetFileName(info.URL.Replace('\\', '/'))), 5000);
                downloader.Start(app, ComputerId, info, null);
                // The third download starts with no local file, hence "bytes=0-".
                Assert.Equal("bytes=0-", (string)Downloads(server)[2]["headers"]["Range"]);
                Assert.Equal("/dp/images/" + Path.GetFileName(info.URL.Replace('\\', '/')), (string)Downloads(server)[2]["path"]);
                Assert.Equal(5000, new FileInfo(info.Path).Length);

                // Missing on the distribution point: no image, the failure is logged to the server.
                app.PackageId = Guid.NewGuid();
                app.SharedSourceApplicationId = Guid.Empty;
                info.URL = DistributionPoint(server);
                downloader.Start(app, ComputerId, info, null);
                // A failed download leaves Path null, which callers can test for.
                Assert.Null(info.Path);
                Assert.Equal("/dp/" + OrganizationId + "/" + app.PackageId + ".wim", (string)Downloads(server).Last()["path"]);
                Assert.Contains("Exception caught when downloading Shared from " + info.URL, LoggedMessages(server));

                // A server that ignores the range answers with the whole image: it replaces the partial file.
                var whole = new System.Net.HttpListener();
                // A bare listener that ignores Range and always sends all 5000 bytes.
                whole.Prefixes.Add("http://127.0.0.1:" + QuadaniaServer.Server.FreePort() + "/");
                whole.Start();
                var answer = System.Threading.Tasks.Task.Run(() =>
                {
                    var context = whole.GetContext();
                    context.Response.OutputStream.Write(image, 0, image.Length);
                    context.Response.Close();
                });
                local = Path.Combine(Quadania.Client.Settings.GetDownloadPath(), app.PackageId + ".wim");
                // A 2000 byte partial file; keeping it and appending the whole answer would give a
                // wrong image.
                File.WriteAllBytes(local, image.Take(2000).ToArray());
                downloader.Start(app, ComputerId, new ImageInfo { URL = whole.Prefixes.Single() + "image.wim" }, null);
                // Waits up to 10 seconds for the one request the listener answers.
                Assert.True(answer.Wait(10000));
                whole.Close();
                Assert.Equal(image, File.ReadAllBytes(local));
            }
        }

        [Fact]
        public void OffsiteImageAndFilesAreWrittenAndTheImageDownloadedOnlyWhenItsCrcDiffers()
        {
            var dp = NewFolder();
            var image = Image(Path.Combine(dp, "img", "platform.wim"), 30000);
            var platform = new PlatformData
            {
                Id = Guid.NewGuid(), Name = "Win11", OrganizationId = OrganizationId, Type = 1, SetupCommand = "setup.exe",
                SetupParameters = @"/apply D:\img\platform.wim /index:1", Path = @"\\srv\images", InstallOffline = true,
                ImageSize = image.Length, CRC = Crc32.GetFileCRC(Path.Combine(dp, "img", "platform.wim"))
            };
            var quadania = Quadania.Client.Settings.GetQuadaNiaPath();
            var local = Path.Combine(quadania, "img", "platform.wim");
            // Removed so that the first run has to download the image.
            if (File.Exists(local))
                File.Delete(local);
            using (var server = new TestServer(new { }, dp))
            {
                var answers = new Dictionary<string, object>
                {
                    ["GetPlatform"] = platform, ["GetComputerSettings"] = "<unattend>PC-17</unattend>",
                    ["ListAvailableDistibutionPoints"] = new[] { new { Name = "dp1", URL = DistributionPoint(server) } }
                };
                server.SetAnswers(answers);
                var worker = NewWorker(server);
                Call(worker, "UpdateOffsiteStatus");
                WaitFor(() => !(bool)Field(worker, "_downloadingImage"));

                Assert.Equal(image, File.ReadAllBytes(local));
                Assert.Equal("/dp/img/platform.wim", (string)Assert.Single(Downloads(server))["path"]);
                Assert.Equal("<unattend>PC-17</unattend>", File.ReadAllText(Path.Combine(quadania, "unattend.xml")));
                // The INI text uses "\r\n" line ends and today's date; CRC and UnattendCRC are
                // those of the image and of unattend.xml.
                Assert.Equal("[General]\r\nUpdated=" + DateTime.Now.ToString("yyyy-MM-dd") + "\r\n\r\n[Platform]\r\nCommand=setup.exe\r\n" +
                    "Parameters=/apply D:\\img\\platform.wim /index:1\r\nPath=\\\\srv\\images\r\nCRC=" + platform.CRC + "\r\nUnattend=unattend.xml\r\n" +
                    "UnattendDestination=C:\\Windows\\Panther\r\nUnattendCRC=" + Crc32.GetFileCRC(Path.Combine(quadania, "unattend.xml")) + "\r\n\r\n",
                    File.ReadAllText(Path.Combine(quadania, "offsite.upk")));

                // The next run: same CRC, no download; an image cut short is resumed by the same worker.
                Call(worker, "UpdateOffsiteStatus");
                Assert.Single(Downloads(server));
                // Cut to 10000 bytes so that the next run resumes with "bytes=10000-".
                File.WriteAllBytes(local, image.Take(10000).ToArray());
                // The Autopilot type changes only UnattendDestination to C:\sysprep.
                platform.Type = (int)PlatformTypeEnumData.Autopilot;
                server.SetAnswers(answers);
                Call(worker, "UpdateOffsiteStatus");
                WaitFor(() => !(bool)Field(worker, "_downloadingImage"));
                Assert.Equal("bytes=10000-", (string)Downloads(server)[1]["headers"]["Range"]);
                Assert.Equal(image, File.ReadAllBytes(local));
                Assert.Contains("UnattendDestination=C:\\sysprep", File.ReadAllText(Path.Combine(quadania, "offsite.upk")));

                // An image named in capitals is downloaded as named, and the first point that yields it ends the search.
                File.Copy(Path.Combine(dp, "img", "platform.wim"), Path.Combine(dp, "img", "offsite.WIM"));
                platform.SetupParameters = @"/apply D:\img\offsite.WIM /index:1";
                answers["ListAvailableDistibutionPoints"] = new object[] { new { Name = "dp1", URL = DistributionPoint(server) }, new { Name = "smb", Share = @"\\srv\images" } };
                server.SetAnswers(answers);
                // The completion message only goes to log4net, so a memory appender catches it;
                // ResetConfiguration in finally detaches it again.
                var log = new log4net.Appender.MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(log);
                try
                {
                    Call(worker, "UpdateOffsiteStatus");
                    WaitFor(() => !(bool)Field(worker, "_downloadingImage"));
                }
                finally
                {
                    log4net.LogManager.ResetConfiguration();
                }
                Assert.Equal(image, File.ReadAllBytes(Path.Combine(quadania, "img", "offsite.WIM")));
                Assert.Contains(log.GetEvents(), e => e.RenderedMessage.Contains("completed updating offsite platform image"));

                // Offline install switched off: the files are removed.
                platform.InstallOffline = false;
                server.SetAnswers(answers);
                Call(worker, "UpdateOffsiteStatus");
                // Every offsite file goes, unattend.rsp included.
                Assert.False(new[] { "offsite.upk", "unattend.xml", "unattend.rsp" }.Any(f => File.Exists(Path.Combine(quadania, f))));
            }
        }

        /// <summary>
        /// The four metering reports and Log answer null; every call only has to be accepted.
        /// </summary>
        private static readonly Dictionary<string, object> MeteringAnswers = new Dictionary<string, object>
        {
            ["ReportComputerUsage"] = null, ["ReportNewApplications"] = null, ["ReportRemovedApplications"] = null, ["ReportApplicationUsage"] = null, ["Log"] = null
        };

        private static List<string> Reported(TestServer server, string method)
        {
            // Flattens the applications of every request into file names, in the order they were
            // sent.
            return server.Requests(method).SelectMany(r => Body(r)["applications"]).Select(a => (string)a["Filename"]).ToList();
        }

        private static string ProgramsFolder(params string[] programs)
        {
            // MeteringDirectories are lower-cased by the code, so the temporary folder's path must be lower case.
            var folder = Path.Combine(Path.GetTempPath(), "quadania-apps-" + Guid.NewGuid().ToString("N"));
            // Each file goes under "sub", its size being its name's length. readme.txt is not a
            // program and must not be reported.
            foreach (var program in programs)
                Image(Path.Combine(folder, "sub", program), program.Length);
            return folder;
        }

        [Fact]
        public void UsageMeteringReportsUsageAndTheInventoryAndRunsAgainWhenSwitchedOffAndOn()
        {
            using (var server = new TestServer(MeteringAnswers))
            {
                var worker = NewWorker(server);
                var usage = new StandardKernel(new ManagerModule()).Get<IApplicationUsageService>();
                var db = new DbLocalRepository();
                // No database left over from an earlier test, so the first inventory is a new one.
                db.RemoveLocalDatabase();
                TestRegistry.SetSetting("MeteringEnabled", "True");
                TestRegistry.SetSetting("MeteringDirectories", ProgramsFolder("editor.exe", "tools.exe", "readme.txt"));
                var log = new log4net.Appender.MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(log);
                try
                {
                    // Stopped while it waits for an inventory, the usage service watches no processes once one has ended.
                    usage.Start(null);
                    // Stop is called while the service waits for the inventory; its thread must
                    // still end within 20 seconds and drop the watcher.
                    WaitFor(() => log.GetEvents().Any(e => e.RenderedMessage == "Waiting for inventory to finish"));
                    usage.Stop();
                    worker.UsageMetering();
                    WaitFor(() => db.HasApplicationInventoryEnded());
                    Assert.True(((System.Threading.Thread)Field(usage, "_worker")).Join(20000));
                    Assert.Null(Field(usage, "_watcher"));
                    // The final report when metering stops.
                    var reporter = Field(Field(worker, "_reportService"), "_worker");
                    Call(worker, "StopMetering");
                    // Stopping metering reports DateTime.MaxValue as the shutdown time; switching
                    // it off reports DateTime.MinValue.
                    Assert.Equal(DateTime.MaxValue, (DateTime)Body(server.Requests("ReportComputerUsage")[0])["shutdownTime"]);
                    Assert.Equal(new[] { "editor.exe", "tools.exe" }, Reported(server, "ReportNewApplications").OrderBy(f => f));
                    Assert.Equal("Usage metering activated", Assert.Single(LoggedMessages(server)));
                    // Process watching is WMI: here it logs that no process is watched and the service goes on.
                    usage.Start(null);
                    WaitFor(() => log.GetEvents().Any(e => e.RenderedMessage.StartsWith("WMI process events are only available on Windows")));
                    usage.Stop();

                    // Off: the local database goes and the open usage is closed; on again: a new inventory is reported.
                    TestRegistry.SetSetting("MeteringEnabled", "False");
                    // _nextRun is moved into the past so that UsageMetering acts now instead of
                    // waiting for the next interval.
                    Field(worker, "_nextRun", DateTime.Now.AddMinutes(-1));
                    worker.UsageMetering();
                    Assert.Equal(DateTime.MinValue, (DateTime)Body(server.Requests("ReportComputerUsage").Last())["shutdownTime"]);
                    Assert.Equal("", Property("MeteringStarted"));
                    TestRegistry.SetSetting("MeteringEnabled", "True");
                    Field(worker, "_nextRun", DateTime.Now.AddMinutes(-1));
                    worker.UsageMetering();
                    WaitFor(() => db.HasApplicationInventoryEnded());
                    // The reporting thread runs again.
                    Assert.NotSame(reporter, Field(Field(worker, "_reportService"), "_worker"));
                    Assert.True(((System.Threading.Thread)Field(Field(worker, "_reportService"), "_worker")).IsAlive);
                    Call(worker, "StopMetering");
                    // Four reported: the two programs from each of the two inventories.
                    Assert.Equal(4, Reported(server, "ReportNewApplications").Count);
                    Assert.Equal(new[] { "Usage metering activated", "Usage metering deactivated", "Usage metering activated" }, LoggedMessages(server));
                }
                finally
                {
                    log4net.LogManager.ResetConfiguration();
                }
            }
        }

        [Fact]
        public void InventoryScanIsSkippedWithinTwelveHoursAndThenReportsWhatChangedSinceTheLastScan()
        {
            using (var server = new TestServer(MeteringAnswers))
            {
                TestRegistry.Reset(server.Endpoint);
                var folder = ProgramsFolder("editor.exe", "tools.exe");
                // The folder's sub folder is searched twice; what is found there counts once.
                TestRegistry.SetSetting("MeteringDirectories", folder.ToUpper() + "," + folder + "/missing," + folder + "/sub");
                var kernel = new StandardKernel(new ManagerModule());
                var log = new log4net.Appender.MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(log);
                var db = kernel.Get<ILocalDbRepository>();
                db.RemoveLocalDatabase();
                db.InitDb();
                var reporting = kernel.Get<IReportingService>();
                // There is no worker here, so the client id is set by hand.
                reporting.ClientId = ComputerId;

                kernel.Get<IApplicationInventoryService>().Start(null);
                WaitFor(() => db.HasApplicationInventoryEnded());
                reporting.Stop();

                // A scan within 12 hours of the last one is skipped; an older one finds the changes.
                File.Delete(Path.Combine(folder, "sub", "tools.exe"));
                Image(Path.Combine(folder, "sub", "viewer.exe"), 10);
                kernel.Get<IApplicationInventoryService>().Start(null);
                WaitFor(() => log.GetEvents().Any(e => e.RenderedMessage.StartsWith("Previous ApplicationInventory ended")));
                log4net.LogManager.ResetConfiguration();
                reporting.Stop();
                // Still two: the second scan was skipped, so neither the new nor the deleted file
                // is reported yet.
                Assert.Equal(2, Reported(server, "ReportNewApplications").Count);
                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local.db")))
                using (var command = new System.Data.SQLite.SQLiteCommand("UPDATE status SET app_inventory_end = @end", connection))
                {
                    connection.Open();
                    // The last end is moved 13 hours back, past the 12-hour window, so the next
                    // scan runs.
                    command.Parameters.Add("@end", System.Data.DbType.DateTime).Value = DateTime.Now.AddHours(-13);
                    command.ExecuteNonQuery();
                }
                kernel.Get<IApplicationInventoryService>().Start(null);
                // Waits until a scan newer than an hour has been recorded.
                WaitFor(() => db.GetLatestInventoryEnd() > DateTime.Now.AddHours(-1));
                reporting.Stop();
                Assert.Equal("viewer.exe", Reported(server, "ReportNewApplications").Last());
                Assert.Equal(new[] { "tools.exe" }, Reported(server, "ReportRemovedApplications"));
                db.RemoveLocalDatabase();
            }
        }

        [Fact]
        public void InventoryTaskReportsSoftwareAndTheServersQueriesAndKeepsWmiFailuresInTheirSections()
        {
            var inventory = Task("Inventory", FunctionType.Inventory, SchemaType.Now, true);
            var answers = new Dictionary<string, object>
            {
                ["GetWork"] = Work(inventory), ["InstantTaskReport"] = null, ["Log"] = null, ["ReportSoftwareInventory"] = true, ["ReportHardwareInventory"] = true,
                ["GetInventoryQueriesWithNamespace"] = new[] { new { Class = "Win32_Battery", InventoryProperties = new object[0] } }
            };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server);
                // Windows Update (COM) is not reached here: the setting the code reads switches it off.
                TestRegistry.SetSetting("InventoryMissingUpdates", "disable");
                // "B" gives the braced GUID form of an Uninstall key name; the reported ProductId
                // has the braces trimmed.
                var product = Guid.NewGuid().ToString("B");
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product))
                {
                    key.SetValue("DisplayName", "Editor");
                    key.SetValue("DisplayVersion", "2.1");
                    key.SetValue("Publisher", "Example Ltd");
                    // InstallDate is yyyyMMdd text and is reported as that day.
                    key.SetValue("InstallDate", "20261201");
                }
                // An entry with a ParentKeyName is a child of another product and is not reported,
                // so Editor is the only software entry.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EditorHelp"))
                {
                    key.SetValue("DisplayName", "Editor Help");
                    key.SetValue("ParentKeyName", product);
                }
                try
                {
                    Call(worker, "GetWork");
                    Call(worker, "ExecuteTasks");
                    WaitFor(() => server.Requests("InstantTaskReport").Count == 1);
                }
                finally
                {
                    // Removed in finally so that the next inventory test finds none of these
                    // entries.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\");
                }

                var software = (JArray)Body(Assert.Single(server.Requests("ReportSoftwareInventory")))["inventoryResult"];
                var editor = Assert.Single(software);
                Assert.Equal(("Editor", "2.1", "Example Ltd", product.Trim('{', '}'), new DateTime(2026, 12, 1)),
                    ((string)editor["Name"], (string)editor["Version"], (string)editor["Publisher"], (string)editor["ProductId"], ((DateTime)editor["InstallDate"]).Date));
                // A class with no properties gives an empty hardware result and a message, not a
                // failure.
                Assert.Empty((JArray)Body(Assert.Single(server.Requests("ReportHardwareInventory")))["inventoryResult"]);
                var messages = LoggedMessages(server);
                Assert.Contains("Inventory client hardware namespace 'Win32_Battery' does not have properties specified", messages);
                Assert.Contains(messages, m => m.StartsWith("Inventory client reliability metrics failed with the following error"));
                Assert.Contains(messages, m => m.StartsWith("Inventory client updates (fixes) failed with the following error"));
                // Reliability and update failures stay in their own sections; software and
                // hardware still succeed and are reported.
                Assert.DoesNotContain(messages, m => m.StartsWith("Inventory client software failed") || m.StartsWith("Inventory client hardware failed"));
                Assert.Equal("Client inventory ended", messages.Last());

                // A query that needs WMI fails inside the hardware section.
                answers["GetInventoryQueriesWithNamespace"] = new[] { new { Class = "Win32_BIOS", InventoryProperties = new[] { new { Id = 1, Property = "SerialNumber" } } } };
                // A new immediate inventory task for the second GetWork.
                answers["GetWork"] = Work(Task("Inventory", FunctionType.Inventory, SchemaType.Now, true));
                server.SetAnswers(answers);
                Call(worker, "GetWork");
                Call(worker, "ExecuteTasks");
                WaitFor(() => server.Requests("InstantTaskReport").Count == 2);
                Assert.Contains(LoggedMessages(server), m => m.StartsWith("Inventory client hardware failed with the following error"));
                // The failed hardware section sends no second hardware report.
                Assert.Single(server.Requests("ReportHardwareInventory"));
            }
        }

        [Fact]
        public void WsusCycleEndsReadyWithoutWindowsUpdateAndBitLockerProtectorsAreAddedAfterSos()
        {
            var answers = new Dictionary<string, object>
            {
                ["GetSettings2"] = new { OrganizationId, ApplyWsus = false, Status = (int)StatusType.WaitingForWSUS }, ["SetStatus"] = null, ["Log"] = null
            };
            using (var server = new TestServer(answers))
            {
                var worker = NewWorker(server);
                using (var run = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue("InProgress", "InProgress.exe");
                Call(worker, "GetSettings");
                Assert.True((bool)Call(worker, "HandleWsus"));
                Assert.Equal((int)StatusType.Ready, (int)Body(Assert.Single(server.Requests("SetStatus")))["status"]);
                using (var run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Null(run.GetValue("InProgress"));

                // With WSUS on, a computer restarted for updates more than ten times is set Ready without searching again.
                answers["GetSettings2"] = new { OrganizationId, ApplyWsus = true, Status = (int)StatusType.WaitingForWSUS };
                server.SetAnswers(answers);
                // 11 is above the limit of ten, so no update search is made.
                TestRegistry.SetSetting("WSUSUpdateCounter", 11);
                Call(worker, "GetSettings");
                Assert.True((bool)Call(worker, "HandleWsus"));
                Assert.Equal(new[] { 10, 9, 10 }, server.Requests("SetStatus").Select(r => (int)Body(r)["status"]));
                Assert.Equal(new[] { "Computer applied updates to many times. Proceed without further updating." }, LoggedMessages(server));

                // The SOS leaves the recovery password; BitLocker is WMI, its calls fail in their own handling and the file goes.
                var password = Path.Combine(Quadania.Client.Settings.GetQuadaNiaPath(), "Bitlocker.txt");
                File.WriteAllText(password, "123456-123456-123456-123456-123456-123456-123456-123456");
                var log = new log4net.Appender.MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(log);
                try
                {
                    Call(worker, "HandleRecoveryPasswordAndTPM");
                }
                finally
                {
                    log4net.LogManager.ResetConfiguration();
                }
                Assert.False(File.Exists(password));
                // Each of the three BitLocker calls fails and is logged on its own; the recovery
                // password file is deleted all the same.
                Assert.Equal(3, log.GetEvents().Count(e => e.RenderedMessage.StartsWith("HandleRecoveryPasswordAndTPM(). Error calling ")));
            }
        }
    }
}
