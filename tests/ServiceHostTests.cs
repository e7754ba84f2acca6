using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.SaltMaster.Tests
{
    // Runs SaltMaster through the stand-in host, each run in its own process group that the test ends.
    public class ServiceHostTests
    {
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private const string Started = "SaltMaster service started";

        private static string InstallFolder(string saltMaster = null, string saltApi = null, bool conf = true)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "conf", "master.d"));
            File.WriteAllText(Path.Combine(dir, "salt-master.bat"), saltMaster ?? File.ReadAllText(Path.Combine(Stubs, "salt", "salt-master.bat")));
            File.WriteAllText(Path.Combine(dir, "salt-api.bat"), saltApi ?? File.ReadAllText(Path.Combine(Stubs, "salt", "salt-api.bat")));
            if (conf)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                File.WriteAllText(Path.Combine(dir, "conf", "master.d", "nisysmgmt.conf"), $"ret_port: {((IPEndPoint)listener.LocalEndpoint).Port}\n");
                listener.Stop();
            }
            else
            {
                Directory.Delete(Path.Combine(dir, "conf"), true);
            }
            return dir;
        }

        private sealed class Host : IDisposable
        {
            private readonly Process _process;
            public readonly StringBuilder Output = new StringBuilder();
            public readonly StringBuilder Errors = new StringBuilder();

            public Host(string arguments, string path = null)
            {
                var info = new ProcessStartInfo("setsid", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                if (path != null)
                {
                    info.EnvironmentVariables["PATH"] = path;
                    info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                }
                _process = new Process { StartInfo = info };
                _process.OutputDataReceived += (o, e) => { lock (Output) Output.AppendLine(e.Data); };
                _process.ErrorDataReceived += (o, e) => { lock (Errors) Errors.AppendLine(e.Data); };
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public bool WaitFor(string line, int seconds)
            {
                for (int i = 0; i < seconds * 10 && !Output.ToString().Contains(line); i++)
                {
                    Thread.Sleep(100);
                }
                return Output.ToString().Contains(line);
            }

            // Ends the group once the host has exited or the time is up, so that its output is read to the end.
            public int? WaitForExit(int seconds)
            {
                bool exited = _process.WaitForExit(seconds * 1000);
                Dispose();
                _process.WaitForExit();
                return exited ? _process.ExitCode : (int?)null;
            }

            public void Dispose()
            {
                Process.Start("kill", $"-KILL -- -{_process.Id}").WaitForExit();
            }
        }

        [Fact]
        public void StartLaunchesSaltAndStartsTheService()
        {
            using (var host = new Host($"\"{Stubs}/start\" \"{InstallFolder()}\""))
            {
                Assert.True(host.WaitFor(Started, 30), host.Output + "" + host.Errors);
                Assert.Contains("salt-api started", host.Output.ToString());
                Assert.DoesNotContain("Error", host.Errors.ToString());
            }
        }

        [Fact]
        public void SaltMasterThatNeverAnswersOnTheDefaultPortSignalsShutdown()
        {
            using (var host = new Host($"\"{Stubs}/start\" \"{InstallFolder(saltMaster: "exec sleep 600\n", conf: false)}\""))
            {
                Assert.Equal(0, host.WaitForExit(200));
                Assert.Contains("Cannot establish a connection to salt-master Request Server Port (4506)", host.Errors.ToString());
                Assert.Contains("salt-api started", host.Output.ToString());
                Assert.Contains(Started, host.Output.ToString());
            }
        }

        [Fact]
        public void ChildThatEndsEndsTheServiceWithItsExitCode()
        {
            using (var host = new Host($"\"{Stubs}/start\" \"{InstallFolder(saltApi: "exit 3\n")}\""))
            {
                Assert.Equal(3, host.WaitForExit(60));
            }
        }

        [Fact]
        public void ChildThatCannotBeLaunchedEndsTheServiceWithInitializationError()
        {
            using (var host = new Host($"mono \"{Stubs}/ServiceHost/bin/Debug/net48/ServiceHost.exe\" -sm", "/usr/bin:/bin"))
            {
                Assert.Equal(1, host.WaitForExit(60));
                Assert.Contains("Error", host.Errors.ToString());
            }
        }
    }
}
