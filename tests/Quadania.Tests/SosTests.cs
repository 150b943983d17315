using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Ninject;
using Quadania.Client.Data;
using Quadania.Client.Services;
using Quadania.Common.DataContract;
using Quadania.Sos;
using Quadania.Sos.Exceptions;
using Quadania.Sos.Repository;
using Xunit;
using static Quadania.Tests.TestReflection;

namespace Quadania.Tests
{
    /// <summary>
    /// The SOS tool's jobs, with its forms built by the program's own kernel and driven directly (they need an X
    /// display: .ci/run runs the tests under xvfb-run), the WinPE tools stand-in on PATH and the server stand-in.
    /// </summary>
    public sealed class SosTests : IDisposable
    {
        private static readonly Guid ComputerId = Guid.NewGuid();
        private static readonly Guid OrganizationId = Guid.NewGuid();
        /// <summary>
        /// The working folder and PATH are kept here and restored in Dispose. Each test instance
        /// gets its own temporary folder.
        /// </summary>
        private readonly string _directory = Environment.CurrentDirectory;
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadania-sos-" + Guid.NewGuid().ToString("N"));

        public SosTests()
        {
            Directory.CreateDirectory(_folder);
            // Relative files such as computerinfo.txt and dism.exe land in this test's own folder.
            Environment.CurrentDirectory = _folder;
            var tools = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/WinPE/tools"));
            Environment.SetEnvironmentVariable("PATH", tools + ":" + _path);
            Environment.SetEnvironmentVariable("WINPE_TOOLS_LOG", ToolsLog);
        }

        private string ToolsLog => Path.Combine(_folder, "winpe-tools.log");

        /// <summary>
        /// Lines starting with a space belong to the call above them (the diskpart script, for
        /// example) and are skipped. From the rest, everything up to and including the first space
        /// is dropped. No log file gives no calls.
        /// </summary>
        private string[] ToolCalls => File.Exists(ToolsLog) ? File.ReadAllLines(ToolsLog).Where(l => !l.StartsWith(" ")).Select(l => l.Substring(l.IndexOf(' ') + 1)).ToArray() : new string[0];

        public void Dispose()
        {
            Environment.CurrentDirectory = _directory;
            Environment.SetEnvironmentVariable("PATH", _path);
            File.Delete(Path.Combine(Application.StartupPath, "diskpart.ini")); // written beside the test runner
        }

        /// <summary>The kernel as Program.Main builds it, its repository pointed at the given endpoints.</summary>
        private static IKernel Kernel(string endpoints)
        {
            // Set before CreateKernel so that the repository it builds reads these endpoints.
            SetAppSetting("Endpoints", endpoints);
            // CreateKernel is private and static, so it is reached by reflection to get the same
            // bindings the program uses.
            return (IKernel)typeof(MainForm).Assembly.GetType("Quadania.Sos.Program")
                .GetMethod("CreateKernel", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static object Answers(int assignment, string preCommand = "cmd.exe /C echo pre") => new
        {
            sos_ComputerName_Select_300 = new { Id = ComputerId, Name = "PC-042", OrganizationId },
            GetPreCommand = preCommand,
            GetPostCommand = "cmd.exe /C echo post",
            sos_ComputerAssignment_Select_200 = new { Status = 1, Assignment = assignment },
            sos_Fileserver_Select_330 = new { Share = "", URL = "http://127.0.0.1:1/dp/" },
            sos_Platform_Select_200 = new { SetupCommand = "dism.exe", SetupParameters = "/apply-image /imagefile:z:\\images\\w.wim /index:1" },
            sos_PlatformType_Select_200 = new { PlatformType = 1, ConfigType = 1 },
            sos_Settings_Select_200 = "{\"tenant\":\"example.test\"}",
            sos_DiskConfig_Select_200 = new { Key = "BIOS", Value = "select disk 0" },
            sos_OnlineDrivers_Select_200 = "",
            GetHardwareDrivers = (object)null,
            sos_LogToDB_200 = (object)null,
            sos_ComputerStatus_Update_200 = (object)null,
        };

        /// <summary>The main form with this computer already known, as Init leaves it.</summary>
        private static MainForm KnownComputerForm(TestServer server)
        {
            // These private fields are what Init fills, so Work can run without identifying the
            // hardware.
            var form = Kernel(server.Endpoint).Get<MainForm>();
            Field(form, "_computerInformation", new ComputerData { Id = ComputerId, Name = "PC-042", OrganizationId = OrganizationId });
            Field(form, "_ipConfiguration", new IpConfiguration { IpAddress = "192.0.2.2", SubnetMask = "255.255.255.0", MacAddress = "02-FC-00-00-00-01" });
            return form;
        }

        [Fact]
        public void HardwareIsIdentifiedAndTheKnownComputerIsLookedUpByUuidAndMac()
        {
            using (var server = new TestServer(Answers(0)))
            {
                var kernel = Kernel(server.Endpoint);
                var form = kernel.Get<MainForm>();
                var system = kernel.Get<ISystemService>();

                Call(form, "Init");

                // wpeinit runs before anything else. The trailing space is an empty argument list.
                Assert.Equal("wpeinit.exe ", ToolCalls[0]);
                var query = Assert.Single(server.Requests("sos_ComputerName_Select_300"))["query"];
                // The expected lookup keys come from the kernel's own ISystemService, so they
                // match whatever this machine reports.
                Assert.Equal(system.GetUUID().ToString(), (string)query["uuid"]);
                Assert.Equal(system.GetIPConfiguration().MacAddress, (string)query["macAddress"]);
                var computer = (ComputerData)Field(form, "_computerInformation");
                Assert.Equal((ComputerId, "PC-042", OrganizationId), (computer.Id, computer.Name, computer.OrganizationId));
                Assert.Contains("Name:PC-042", File.ReadAllText("computerinfo.txt"));
            }
        }

        [Fact]
        public void AnUnknownComputerIsIdentifiedInTheDialogAndRegistered()
        {
            // A JObject so that answers can be added and swapped between steps.
            var answers = JObject.FromObject(Answers(0));
            answers["GetOrganizationId"] = OrganizationId;
            answers["GetGroupsByOrganization"] = JArray.FromObject(new[] { new { Id = Guid.NewGuid(), Name = "Classroom" } });
            answers["GetComputersByOrganization"] = new JArray();
            answers["sos_UUIDAndMacAddress_Update_200"] = null;
            using (var server = new TestServer(answers))
            {
                var form = Kernel(server.Endpoint).Get<FormComputer>();
                var uuid = Guid.NewGuid();
                form.Computer = new ComputerData { Uuid = uuid, MACAddress = "02-FC-00-00-00-01" };
                form.IpConfiguration = new IpConfiguration { IpAddress = "192.0.2.2" };
                form.Show();
                var passphrase = (TextBox)Field(form, "textBoxPassphrase");
                var computers = (ComboBox)Field(form, "comboBoxComputers");

                // A group without computers leaves the list empty.
                passphrase.Text = "s";
                Assert.Equal(0, computers.Items.Count);

                // The answers change between keystrokes. The second change of text must query the
                // server again.
                answers["GetComputersByOrganization"] = JArray.FromObject(new[] { new { Id = ComputerId, Name = "PC-042" } });
                server.SetAnswers(answers);
                passphrase.Text = "se";
                Assert.Equal("PC-042", ((ComputerData)computers.SelectedItem).Name);
                var query = server.Requests("GetComputersByOrganization").Last()["query"];
                // The computers are asked for with an empty group id, even though a group exists.
                Assert.Equal((OrganizationId.ToString(), Guid.Empty.ToString()), ((string)query["organizationId"], (string)query["groupId"]));

                // The click handler is called directly with a null sender.
                Call(form, "buttonSetName_Click", null, EventArgs.Empty);

                var update = JObject.Parse((string)Assert.Single(server.Requests("sos_UUIDAndMacAddress_Update_200"))["body"]);
                Assert.Equal((ComputerId, "02-FC-00-00-00-01", uuid), ((Guid)update["computerId"], (string)update["macAddress"], (Guid)update["uuid"]));
                var status = JObject.Parse((string)Assert.Single(server.Requests("sos_ComputerStatus_Update_200"))["body"]);
                Assert.Equal((ComputerId, (int)ComputerStatus.Registered), ((Guid)status["computerId"], (int)status["status"]));
                Assert.Equal((ComputerId, "PC-042", OrganizationId), (form.Computer.Id, form.Computer.Name, form.Computer.OrganizationId));
                // Registering the name closes the dialog.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void OrdersAreReadThePreCommandRunsAndNoActionImportsTheBootStore()
        {
            using (var server = new TestServer(Answers((int)Assignment.NoAction)))
            {
                Call(KnownComputerForm(server), "Work");

                // For NoAction, only the pre-command and the boot store import run, in that order;
                // no disk or image tools.
                Assert.Equal(new[] { "cmd.exe /C echo pre", @"BCDEDIT /import c:\boot\main" }, ToolCalls);
                Assert.Single(server.Requests("GetPostCommand"));
                var messages = server.Requests("sos_LogToDB_200").Select(r => JObject.Parse((string)r["body"])).ToList();
                // Every message is logged for this computer at severity 3.
                Assert.All(messages, m => Assert.Equal((ComputerId, 3), ((Guid)m["computerId"], (int)m["severity"])));
                Assert.Contains(messages, m => (string)m["message"] == "Computer not marked for reinstall. Reboot to main operatingsystem");

                // A pre-command that fails stops the run.
                server.SetAnswers(Answers((int)Assignment.NoAction, "cmd.exe /C exit 7"));
                // A fresh form for each run, since a finished form is disposed.
                var error = Assert.Throws<SosException>(() => Call(KnownComputerForm(server), "Work"));
                Assert.Equal("Failed to execute pre command. Errorcode: 7", error.Message);

                // Without orders from the server the computer starts its main system.
                var answers = JObject.FromObject(Answers((int)Assignment.NoAction));
                answers["sos_ComputerAssignment_Select_200"] = null;
                server.SetAnswers(answers);
                Call(KnownComputerForm(server), "Work");
                Assert.Equal(@"BCDEDIT /import c:\boot\main", ToolCalls.Last());
            }
        }

        [Fact]
        public void TheAssignmentChoosesTheWork()
        {
            using (var server = new TestServer(Answers(0, "")))
            {
                // Both logs are cleared before each run, so ToolCalls and Requests see only that
                // run.
                Func<Assignment, Exception> work = assignment =>
                {
                    File.Delete(ToolsLog);
                    File.Delete(server.LogFile);
                    server.SetAnswers(Answers((int)assignment, ""));
                    return Record.Exception(() => Call(KnownComputerForm(server), "Work"));
                };

                Assert.Null(work(Assignment.FromHDD));
                Assert.Equal(new[] { @"BCDEDIT /import c:\boot\main" }, ToolCalls);

                // Autopilot setup runs no tools and asks for no file server. It writes the
                // settings text plus a newline to the configuration file.
                Assert.Null(work(Assignment.AutopilotSetup));
                Assert.Empty(ToolCalls);
                Assert.Empty(server.Requests("sos_Fileserver_Select_330"));
                Assert.Equal("{\"tenant\":\"example.test\"}" + Environment.NewLine, File.ReadAllText(@"c:\windows\provisioning\autopilot\AutopilotConfigurationFile.json"));

                // Here there are no drive letters, so the disk work ends at the partition check.
                Assert.Equal("Partitions are missing.", work(Assignment.OS).Message);
                // The diskpart script is written beside the test runner, which is why Dispose
                // deletes it. Then C: is formatted.
                Assert.Equal(new[] { "Diskpart.exe /s " + Path.Combine(Application.StartupPath, "diskpart.ini"), "Format C: /fs:ntfs /q /y /v:System" }, ToolCalls);
                // The script's lines follow the diskpart call in the log, indented.
                Assert.Contains("    select disk 0", File.ReadAllLines(ToolsLog));
                Assert.Single(server.Requests("sos_Fileserver_Select_330"));
                Assert.Single(server.Requests("GetHardwareDrivers"));

                // Catching an image formats nothing, asks for no drivers and fails at the same
                // partition check.
                Assert.Equal("Partitions are missing.", work(Assignment.CatchImage).Message);
                Assert.Single(ToolCalls);
                Assert.Empty(server.Requests("GetHardwareDrivers"));
            }
        }

        [Fact]
        public void TheImageIsAppliedFromItsLocalCopy()
        {
            var dp = Path.Combine(_folder, "dp");
            Directory.CreateDirectory(Path.Combine(dp, "img"));
            Directory.CreateDirectory(Path.Combine(dp, "drivers", "pkg"));
            File.WriteAllText(Path.Combine(dp, "img", "w.wim"), "image");
            File.WriteAllText(Path.Combine(dp, "drivers", "pkg", "a.inf"), "inf");
            using (var server = new TestServer(Answers((int)Assignment.OS), dp))
            {
                Func<string, string, Exception> apply = (url, parameters) =>
                {
                    File.Delete(ToolsLog);
                    var form = KnownComputerForm(server);
                    // The fields are set directly so that ApplyMainOS runs alone. A null URL
                    // selects the SMB path.
                    Field(form, "_distributionPointData", new DistributionPointData { URL = url });
                    Field(form, "_dpType", url == null ? "SMB" : "HTTP");
                    Field(form, "_platformTypeData", new PlatformTypeData { Command = "dism.exe", Parameters = parameters, PlatformType = (int)PlatformTypes.Image });
                    Field(form, "_hardwareDrivers", new HardwareDriverData { Path = @"drivers\pkg\", PackageId = Guid.NewGuid() });
                    return Record.Exception(() => Call(form, "ApplyMainOS"));
                };

                // An HTTP distribution point: the image is copied to the SOS partition and applied from there.
                var url = server.Endpoint.Replace("/api", "/dp");
                // Mono looks an image up under its whole path as one name in the working folder, and reads it from folders.
                Action<string> sh = command => Process.Start("sh", "-c \"" + command + "\"").WaitForExit();
                // Single quotes keep the backslashes of the name literal in the file sh writes.
                Action<string> image = path =>
                {
                    sh("echo image > '" + path + "'");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, "image");
                };
                image(@"s:\dp\img\w.wim");
                // The URL in the image parameter becomes the local copy: url + "/img/w.wim" is
                // applied as s:\dp\img\w.wim.
                Assert.Null(apply(url, "/apply-image /imagefile:" + url + "/img/w.wim /index:1"));
                Assert.Contains(@"dism.exe /apply-image /imagefile:s:\dp\img\w.wim /index:1", ToolCalls);
                Assert.Contains(server.Requests(), r => (string)r["path"] == "/dp/drivers/pkg/");

                // An SMB share named in lower case.
                image(@"z:\images\w.wim");
                // The share path and its s: copy both exist. The apply must use the s: one.
                image(@"s:\images\w.wim");
                Assert.Null(apply(null, @"/apply-image /imagefile:z:\images\w.wim /index:1"));
                Assert.Contains(@"dism.exe /apply-image /imagefile:s:\images\w.wim /index:1", ToolCalls);

                // A failed apply stops the run.
                sh(@"printf '#!/bin/sh\nexit 5\n' > dism.exe; chmod +x dism.exe");
                Environment.SetEnvironmentVariable("PATH", _folder + ":" + Environment.GetEnvironmentVariable("PATH"));
                // With ?. a missing exception fails the equality check instead of throwing a
                // NullReferenceException.
                Assert.Equal("Failed to apply image. Errorcode: 5", apply(null, @"/apply-image /imagefile:z:\images\w.wim /index:1")?.Message);
            }
        }

        [Fact]
        public void FinishRunsThePostCommandAndMergesTheLog()
        {
            // A file appender on the root logger gives Finish a log to merge into s:\soslog.txt.
            // Configured = true makes log4net write to it.
            var root = ((Hierarchy)log4net.LogManager.GetRepository()).Root;
            var appender = new FileAppender { File = Path.Combine(_folder, "sos.log"), Layout = new SimpleLayout() };
            appender.ActivateOptions();
            root.AddAppender(appender);
            root.Repository.Configured = true;
            try
            {
                using (var server = new TestServer(Answers(0)))
                {
                    var form = KnownComputerForm(server);
                    Field(form, "_postCommand", "cmd.exe /C echo post");
                    Directory.CreateDirectory("s:"); // the SOS partition, as MONO_IOMAP maps s:\soslog.txt

                    // The null goes inside an array so reflection passes one null argument rather
                    // than no argument list.
                    Call(form, "Finish", new object[] { null });

                    Assert.Equal(new[] { "cmd.exe /C echo post" }, ToolCalls);
                    Assert.Contains("Executed post command with success", File.ReadAllText(@"s:\soslog.txt"));
                    Assert.True(form.IsDisposed);

                    // A failure is shown in red and reported.
                    form = KnownComputerForm(server);
                    Call(form, "HandleFinishWithFailure", "Partitions are missing.");
                    Assert.Equal("Partitions are missing.", ((Label)Field(form, "labelError")).Text);
                    Assert.Contains(server.Requests("sos_LogToDB_200"), r => JObject.Parse((string)r["body"])["message"].ToString() == "Operation failed: Partitions are missing.");
                }
            }
            finally
            {
                // Removed so later tests do not keep writing into this test's folder.
                root.RemoveAppender(appender);
                appender.Close();
            }
        }

        [Fact]
        public void TheDebugSignInRefusesAWrongPassword()
        {
            var form = new FormSignIn();
            form.Show();
            ((MaskedTextBox)Field(form, "maskedTextBoxPassword")).Text = "wrong";

            // A wrong password leaves debug mode off, shows the warning and keeps the form open.
            Call(form, "ValidatePassword");

            Assert.False(form.DebugMode);
            Assert.True(((Label)Field(form, "labelWrongPassword")).Visible);
            Assert.False(form.IsDisposed);
            form.Dispose();
        }

        [Fact]
        public void TheRepositoryTriesHttpBeforeTcpAndFailsOverToTheNextEndpoint()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var dead = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/api";
            listener.Stop();
            var computer = new ComputerData { Id = ComputerId };

            using (var server = new TestServer(Answers(0)))
            {
                // The TCP endpoint is listed first, yet the error names the HTTP one first: HTTP
                // endpoints are tried before TCP.
                var repository = Kernel("net.tcp://127.0.0.1:1/sos, " + dead).Get<IServerRepository>();
                var error = Assert.Throws<Exception>(() => repository.LogToDB(computer, 3, "hello"));
                Assert.True(error.Message.IndexOf(dead) < error.Message.IndexOf("net.tcp://127.0.0.1:1/sos"));
                // When every endpoint fails, this lookup gives null, while LogToDB throws.
                Assert.Null(repository.GetComputerInformation(Guid.NewGuid(), "02-FC-00-00-00-01"));

                repository = Kernel(dead + "," + server.Endpoint).Get<IServerRepository>();
                repository.LogToDB(computer, 3, "hello");
                Assert.Single(server.Requests("sos_LogToDB_200"));
                Assert.Equal("PC-042", repository.GetComputerInformation(Guid.NewGuid(), "02-FC-00-00-00-01").Name);
            }
        }

        [Fact]
        public void AWebDavFolderIsCopiedToLocalFiles()
        {
            var dp = Path.Combine(_folder, "dp");
            Directory.CreateDirectory(Path.Combine(dp, "drivers", "net"));
            // A name with a space has to survive the round trip through the URL.
            File.WriteAllText(Path.Combine(dp, "drivers", "net", "a b.inf"), "inf");
            // A file outside the requested folder must not be copied.
            File.WriteAllText(Path.Combine(dp, "drivers", "other.txt"), "not asked for");
            using (var server = new TestServer(Answers(0), dp))
            {
                var fileHandler = Kernel(server.Endpoint).Get<IFileHandler>();
                var address = server.Endpoint.Replace("/api", "/dp/drivers/net/");

                Assert.True(fileHandler.HttpCopyFolders(address, Path.Combine(_folder, "local"), ComputerId.ToString(), OrganizationId.ToString()));

                Assert.Equal("inf", File.ReadAllText(Path.Combine(_folder, "local", "a b.inf")));
                Assert.Equal(new[] { "a b.inf" }, Directory.GetFiles(Path.Combine(_folder, "local")).Select(Path.GetFileName));

                // A single file is saved inside its destination folder.
                Assert.True(fileHandler.HttpCopyFile(address.Replace("net/", "other.txt"), Path.Combine(_folder, "sources"), ComputerId.ToString(), OrganizationId.ToString()));
                Assert.Equal("not asked for", File.ReadAllText(Path.Combine(_folder, "sources", "other.txt")));
                // Basic authentication from "computerId:organizationId". Every request, the folder
                // listing included, must carry it.
                var authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(ComputerId + ":" + OrganizationId));
                Assert.All(server.Requests(), r => Assert.Equal(authorization, (string)r["headers"]["Authorization"]));
            }
        }
    }
}
