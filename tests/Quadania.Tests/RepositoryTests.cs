using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Ninject;
using Quadania.Client.Data;
using Quadania.Client.Repository;
using Quadania.Common;
using Quadania.Common.DataContract;
using Xunit;

namespace Quadania.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// A new kernel for each call, so no test shares resolved repositories with another through
        /// the container.
        /// </summary>
        private static T Get<T>()
        {
            var kernel = new StandardKernel();
            kernel.Bind<ILocalRepository>().To<RegistryLocalRepository>();
            kernel.Bind<ILocalDbRepository>().To<DbLocalRepository>();
            kernel.Bind<IServerRepository>().To<RestServerRepository>();
            return kernel.Get<T>();
        }

        [Fact]
        public void RegistryKeepsSettingsAndTasksAndReadsThePolicyFirst()
        {
            // The test registry is reset first so that values left by another test cannot satisfy
            // the asserts below.
            TestRegistry.Reset();
            var local = Get<ILocalRepository>();
            local.SaveSetting("OrganizationId", "plain");
            local.SaveSetting("UpdateFrequency", 15);
            // The policy value is written after the plain one, so the asserts show read order and
            // not write order. With true the policy value wins; without it, the plain value still
            // comes back.
            using (var policy = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\quadaNia\Client\Settings\"))
                policy.SetValue("OrganizationId", "policy");
            Assert.Equal("policy", local.GetSetting("OrganizationId", true));
            Assert.Equal("plain", local.GetSetting("OrganizationId"));
            // The default 0 makes this an int read, and the saved 15 comes back as a number rather
            // than a string.
            Assert.Equal(15, local.GetSetting("UpdateFrequency", 0));

            // The dates carry seconds so that the asserts below show they come back exact to the
            // second.
            var task = new TaskData { Id = Guid.NewGuid(), Name = "Restart", SequenceNumber = 2, SchemaStartDate = new DateTime(2026, 1, 2, 3, 4, 5), DaysOfWeek = 6 };
            local.SaveTask(task);
            // Next and last run are set by task Id after the save and must appear on the task read
            // back.
            local.SetTaskNextRun(task.Id, new DateTime(2027, 1, 1, 12, 0, 0));
            local.SetTaskLastRun(task.Id, new DateTime(2026, 12, 31, 23, 59, 58));
            var stored = Assert.Single(local.GetTasks());
            Assert.Equal((task.Id, "Restart", 2, task.SchemaStartDate, 6), (stored.Id, stored.Name, stored.SequenceNumber, stored.SchemaStartDate, stored.DaysOfWeek));
            Assert.Equal((new DateTime(2027, 1, 1, 12, 0, 0), new DateTime(2026, 12, 31, 23, 59, 58)), (stored.NextRun, stored.LastRun));
            local.DeleteTask(task.Id);
            Assert.Empty(local.GetTasks());
        }

        [Fact]
        public void SqliteKeepsInventoryAndUsageAndCreatesTheSchemaOnce()
        {
            var db = Get<ILocalDbRepository>();
            // The database is removed before InitDb so the schema is built from nothing. The
            // second InitDb runs against the existing file and must keep the rows written here.
            db.RemoveLocalDatabase();
            db.InitDb();
            var app = new ApplicationInformation { Id = 11, FullPath = "/opt/app.exe", Filename = "app.exe", Size = 1000, CompanyName = "C", FileVersion = "1.0", IsInventoried = true };
            db.SaveApplications(new List<ApplicationInformation> { app });
            // The same record is changed and passed to UpdateApplications. Reading back "D" shows
            // the stored row was replaced, not added to.
            app.CompanyName = "D";
            db.UpdateApplications(new List<ApplicationInformation> { app });
            // Ended = EmptyDate marks the usage as open. SetApplicationUsageEnd closes it by
            // process id alone.
            db.SetApplicationUsageStart(new ApplicationUsage { Id = 11, Filename = "app.exe", Username = "bob", Pid = 100, Started = DateTime.Now.AddMinutes(-5), Ended = Globals.EmptyDate });
            db.SetApplicationUsageEnd(100);
            db.MarkApplicationsAsReported(new List<ApplicationInformation> { app });

            // A separate instance reads the data back, so nothing can come from state held in
            // memory.
            var again = new DbLocalRepository();
            again.InitDb();
            var stored = again.GetApplication(11);
            Assert.Equal(("/opt/app.exe", "D", true), (stored.FullPath, stored.CompanyName, stored.Reported > Globals.EmptyDate));
            var usage = Assert.Single(again.GetApplicationUsage());
            Assert.Equal((11, "bob", 100), (usage.Id, usage.Username, usage.Pid));
            var sessions = again.GetClientUsage();
            // Two sessions are expected after the two InitDb runs. Only the earlier one has an end
            // time.
            Assert.Equal(2, sessions.Count);
            Assert.True(sessions[0].Ended > Globals.EmptyDate);
            Assert.Equal(Globals.EmptyDate, sessions[1].Ended);
            again.RemoveLocalDatabase();
        }

        [Fact]
        public void SqliteReadsEveryColumnBackAndReturnsEachApplicationAndUsageOnce()
        {
            var db = new DbLocalRepository();
            db.RemoveLocalDatabase();
            // The same program at two paths shares its Id; a process id used again by a later process.
            var app = new ApplicationInformation { Id = 21, FullPath = "/opt/a/tool.exe", Filename = "tool.exe", FileVersion = "2.0", IsInventoried = false };
            var copy = new ApplicationInformation { Id = 21, FullPath = "/opt/b/tool.exe", Filename = "tool.exe", FileVersion = "2.0", IsInventoried = false };
            // Both rows share Id 21. Every read below must still give one application.
            db.SaveApplications(new List<ApplicationInformation> { app, copy });
            var started = new DateTime(2026, 12, 1, 9, 0, 0);
            db.SetApplicationUsageStart(new ApplicationUsage { Id = 21, Filename = "tool.exe", Pid = 7, Started = started, Ended = started.AddMinutes(30) });
            // Pid 7 is used again while the first usage already has an end time. Ending pid 7 must
            // leave that first end at 09:30, as the assert on usage[0] shows.
            db.SetApplicationUsageStart(new ApplicationUsage { Id = 21, Filename = "tool.exe", Pid = 7, Started = started.AddHours(1), Ended = Globals.EmptyDate });
            db.SetApplicationUsageEnd(7);

            Assert.Single(db.GetNewApplications(true));
            // Each read goes through its own query, and each must map Id, path and IsInventoried
            // the same way.
            foreach (var read in new[] { db.GetApplicationByName("tool.exe"), db.GetApplication(21), db.GetAllApplications()[0], Assert.Single(db.GetUsedApplicationsNotReported()), Assert.Single(db.GetUsedApplicationInformation()) })
                Assert.Equal((21, true, false), (read.Id, read.FullPath.EndsWith("/tool.exe"), read.IsInventoried));
            db.MarkApplicationsAsReported(new List<ApplicationInformation> { app });
            var usage = db.GetApplicationUsage();
            Assert.Equal(2, usage.Count);
            Assert.Equal(started.AddMinutes(30), usage[0].Ended);
            // After MarkApplicationAsDeleted, the record appears once among the removed
            // applications and keeps IsInventoried false.
            db.MarkApplicationAsDeleted(app);
            Assert.False(Assert.Single(db.GetRemovedApplications()).IsInventoried);
            db.RemoveLocalDatabase();
        }

        [Fact]
        public void EqualRecordsAreOneInAHashSet()
        {
            // A rebuilt program: same path and version, another size (the inventory keys its records by hash).
            var app = new ApplicationInformation { FullPath = "/opt/app.exe", FileVersion = "1.0", Size = 1000 };
            var rebuilt = new ApplicationInformation { FullPath = "/opt/app.exe", FileVersion = "1.0", Size = 2000 };
            // Set membership is compared with Equals rather than asserted either way. The test
            // holds whichever fields Equals uses, as long as GetHashCode agrees with it.
            Assert.Equal(new HashSet<ApplicationInformation> { app }.Contains(rebuilt), app.Equals(rebuilt));
            var software = new InventorySoftwareData { ProductId = "P-1", Name = "Editor", Version = "2.1" };
            // Two records built separately with equal fields must collapse to one.
            Assert.Single(new HashSet<InventorySoftwareData> { software, new InventorySoftwareData { ProductId = "P-1", Name = "Editor", Version = "2.1" } });
            Assert.Single(new HashSet<InventoryUpdateData> { new InventoryUpdateData { HotFixId = "KB1", Type = "Update" }, new InventoryUpdateData { HotFixId = "KB1", Type = "Update" } });
        }

        [Fact]
        public void GetWorkPostsTheStatusWithTheHeadersAndReturnsTheWork()
        {
            var computerId = Guid.NewGuid();
            var uuid = Guid.NewGuid();
            var taskId = Guid.NewGuid();
            // Shaped like the server's work reply. Reboot comes back as a byte, hence the (byte)2
            // below.
            var work = new { Application = new { Name = "Editor", Reboot = 2 }, Tasks = new[] { new { Id = taskId } }, UpdateFrequency = 15, ServerTime = new DateTime(2026, 12, 13, 10, 0, 0) };
            using (var server = new TestServer(new { GetWork = work }))
            {
                TestRegistry.Reset(server.Endpoint);
                TestRegistry.SetSetting("ComputerId", computerId.ToString());
                TestRegistry.SetSetting("UUID", uuid.ToString());

                var result = Get<IServerRepository>().GetWork(new ClientStatusData { Id = computerId, LastLoggedInUser = "bob", PendingReboot = true });

                Assert.Equal(("Editor", (byte)2, taskId, 15, work.ServerTime), (result.Application.Name, result.Application.Reboot, Assert.Single(result.Tasks).Id, result.UpdateFrequency, result.ServerTime));
                var request = Assert.Single(server.Requests("GetWork"));
                // GetWork is a POST whose computerId and uuId headers come from the registry
                // settings, not from the body.
                Assert.Equal(("POST", computerId.ToString(), uuid.ToString()), ((string)request["httpMethod"], (string)request["computerId"], (string)request["uuId"]));
                var body = JObject.Parse((string)request["body"]);
                Assert.Equal((computerId, "bob", true), ((Guid)body["Id"], (string)body["LastLoggedInUser"], (bool)body["PendingReboot"]));
            }
        }
    }
}
