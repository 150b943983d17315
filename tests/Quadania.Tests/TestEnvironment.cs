using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share one registry (MONO_REGISTRY_PATH) and start servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quadania.Tests
{
    /// <summary>A server stand-in on a free port with answers and a request log in a temporary folder.</summary>
    public sealed class TestServer : IDisposable
    {
        private readonly QuadaniaServer.Server _server;

        public TestServer(object answers, string distributionPoint = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "quadania-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            SetAnswers(answers);
            _server = new QuadaniaServer.Server(QuadaniaServer.Server.FreePort(), AnswersFile, LogFile, distributionPoint);
            _server.Start();
        }

        public string Folder { get; }
        public string AnswersFile => Path.Combine(Folder, "answers.json");
        public string LogFile => Path.Combine(Folder, "requests.jsonl");
        public string Endpoint => _server.BaseAddress + "api";

        public void SetAnswers(object answers)
        {
            File.WriteAllText(AnswersFile, JsonConvert.SerializeObject(answers));
        }

        /// <summary>The logged requests, optionally only those to one method.</summary>
        public List<JObject> Requests(string method = null)
        {
            if (!File.Exists(LogFile))
                return new List<JObject>();
            // Read while the server may append (a shared read does not make its append fail); a line not yet ended is left out.
            string[] lines;
            using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                lines = reader.ReadToEnd().Split('\n');
            return lines.Take(lines.Length - 1).Select(JObject.Parse)
                .Where(r => method == null || (string)r["method"] == method).ToList();
        }

        public void Dispose()
        {
            _server.Dispose();
            // The client keeps idle connections per host and port: a later server on the same port must not get them.
            System.Net.ServicePointManager.FindServicePoint(new Uri(_server.BaseAddress)).CloseConnectionGroup(null);
        }
    }

    public static class TestRegistry
    {
        // Mono's registry caches keys by the path text, so these are written as RegistryLocalRepository names them.
        public const string Client = @"SOFTWARE\quadaNia\Client\";

        /// <summary>Removes every value the client keeps, then points the endpoints at the given URLs.</summary>
        public static void Reset(params string[] endpoints)
        {
            // The repository leaves its written keys open; only deleting them under its own path forms drops those cached
            // handles, which would otherwise keep their old values and fail to save once the folders are gone.
            Registry.LocalMachine.DeleteSubKeyTree(Client + @"Settings\", false);
            Registry.LocalMachine.DeleteSubKeyTree(Client, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\quadaNia", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\quadaNia", false);
            for (int i = 0; i < endpoints.Length; i++)
                Set(@"Endpoints\", "endpoint" + i, endpoints[i]);
        }

        /// <summary>Sets a value below the client's key, e.g. Set(@"Settings\", "ComputerId", id).</summary>
        public static void Set(string subKey, string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Client + subKey))
                key.SetValue(name, value);
        }

        public static void SetSetting(string name, object value)
        {
            Set(@"Settings\", name, value);
        }
    }

    public static class TestProcess
    {
        /// <summary>Runs a program of the build under Mono and returns its exit code and output.</summary>
        public static (int, string) Run(string exe, string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }

    /// <summary>The programs' private steps and state, reached as their own code reaches them.</summary>
    public static class TestReflection
    {
        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Returns a private field's value, after setting it when a value is given.</summary>
        public static object Field(object target, string name, object value = null)
        {
            var field = target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (value != null)
                field.SetValue(target, value);
            return field.GetValue(target);
        }

        /// <summary>Sets an appSetting in Mono's loaded configuration of the test run; null removes it.</summary>
        public static void SetAppSetting(string key, string value)
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var settings = ((Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings;
            settings.Remove(key);
            if (value != null)
                settings.Add(key, value);
        }
    }
}
