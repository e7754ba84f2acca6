/*
 * Runs salt-master and salt-api as child processes of a managed service. The constructor launches
 * salt-master, reads its request server port from a YAML configuration file (falling back to
 * 4506), and polls that port on localhost. If the port never accepts a connection, the shutdown
 * event is signalled, but salt-api is still launched afterwards. If either child exits, this whole
 * process exits with the child's exit code. Dispose releases both Process objects.
 */
using Microsoft.Win32;
using NationalInstruments.Skyline.SkylineUtilities;
using System.IO;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using YamlDotNet.Serialization;
using System;

namespace NationalInstruments.Skyline.SaltMaster
{
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", SaltMasterService.Name)]
    [ExportMetadata("Option", "-sm")]
    public class SaltMasterService : ManagedServiceBase
    {
        public const string Name = "SaltMaster";

        /// <summary>
        /// The "Path" and "CommonAppDataPath" values under this key locate the install and
        /// configuration folders. When a value is absent, GetValue yields null and the matching
        /// default path below is used.
        /// </summary>
        private const string SaltCommonRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\Salt\Master\CurrentVersion";
        private const string DefaultSaltMasterInstallPath = @"C:\Program Files\National Instruments\Shared\salt-master\";
        private const string DefaultSaltMasterAppDataInstallPath = @"C:\ProgramData\National Instruments\salt\";
        private const string SaltMasterExecutableFileName = "salt-master.bat";
        private const string SaltApiExecutableFileName = "salt-api.bat";

        private readonly string SaltMasterPath;
        private readonly string SaltApiPath;

        private Process _saltMasterProcess;
        private Process _saltApiProcess;

        private bool _disposed;

        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name) { NoConfigurationRequest = true };
        }

        /// <summary>
        /// Used whenever the configuration file cannot be read or lacks a usable ret_port.
        /// </summary>
        private readonly int DefaultSaltMasterPort = 4506;
        /// <summary>
        /// With a 2 second sleep between attempts, 60 retries wait about two minutes before giving
        /// up.
        /// </summary>
        private readonly int MaxNumberOfRetries = 60;

        [ImportingConstructor]
        public SaltMasterService(
            [Import] ManualResetEvent shutdownEvent) : base(GetServiceBuilder(), shutdownEvent)
        {
            string saltMasterInstallPath = (string)(Registry.GetValue(SaltCommonRegistryKey, "Path", null) ?? DefaultSaltMasterInstallPath);
            SaltMasterPath = Path.Combine(saltMasterInstallPath, SaltMasterExecutableFileName);
            SaltApiPath = Path.Combine(saltMasterInstallPath, SaltApiExecutableFileName);

            _saltMasterProcess = new Process();
            _saltApiProcess = new Process();

            // salt-master must be started before its port is probed, since the probe only succeeds
            // once it is listening.
            Launch(_saltMasterProcess, SaltMasterPath);
            int saltMasterRetPort = GetSaltMasterRetPort();
            bool isSaltMasterUp = TryConnectToSaltMaster(saltMasterRetPort);
            if (!isSaltMasterUp)
            {
                TraceLogger.Error("Cannot establish a connection to salt-master Request Server Port ({0})", saltMasterRetPort);
                // Setting the event only signals shutdown; construction continues, so salt-api is
                // still launched and Initialize still runs.
                shutdownEvent.Set();
            }

            Launch(_saltApiProcess, SaltApiPath);

            Initialize();
        }

        private bool TryConnectToSaltMaster(int port)
        {
            // salt-master can takes time until it starts publishing messages
            for (int retry = 0; retry < MaxNumberOfRetries; retry++)
            {
                // The first successful connection ends the loop at once.
                if (IsSaltMasterUp(port))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(2000);
            }
            return false;
        }

        private int GetSaltMasterRetPort()
        {
            try
            {
                // With the default folder this resolves to C:\ProgramData\National
                // Instruments\salt\conf\master.d\nisysmgmt.conf.
                string saltConfigurationPath = Path.Combine(
                    (string)Registry.GetValue(SaltCommonRegistryKey, "CommonAppDataPath", null) ?? DefaultSaltMasterAppDataInstallPath,
                    "conf",
                    "master.d",
                    "nisysmgmt.conf");
                var deserializer = new DeserializerBuilder().Build();
                var masterConfiguration = deserializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(saltConfigurationPath));
                // The value is cast to string before parsing, so a YAML line such as "ret_port:
                // 4506" yields 4506.
                return int.Parse((string)masterConfiguration["ret_port"]);
            }
            catch (SystemException ex) when (ex is KeyNotFoundException || ex is InvalidCastException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is ArgumentNullException)
            {
                // Intentionally failing silently, in the case of a exception, try connecting to the default port.
            }
            // Reached only after one of the listed exceptions has been caught.
            return DefaultSaltMasterPort;
        }

        private bool IsSaltMasterUp(int port)
        {
            try
            {
                // The connection is opened and closed at once; success only shows that something
                // accepts TCP connections on that port.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect("localhost", port);
                }
            }
            catch (SocketException)
            {
                return false;
            }
            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We are tracing the exception to a log")]
        private void Launch(Process process, string path)
        {
            process.EnableRaisingEvents = true;
            // The batch file runs through cmd /c, and the quotes keep paths with spaces, such as
            // the default under Program Files, as one argument.
            process.StartInfo = new ProcessStartInfo("cmd.exe", $"/c \"{path}\"");
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.ErrorDialog = false;
            // This handler fires only because EnableRaisingEvents is set above. It ties the
            // service's lifetime to each child process.
            process.Exited += (object o, EventArgs e) =>
            {
                System.Environment.Exit(process.ExitCode);
            };

            try
            {
                process.Start();
                ProcessMonitor.Instance.AddProcess(process.Handle);
            }
            catch (System.Exception ex)
            {
                TraceLogger.Error(ex.Message);
                // Any start failure ends the service with exit code 1 instead of continuing
                // without the child.
                System.Environment.Exit((int)SaltMasterServiceExitCode.InitializationError);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The flag stops the child Process objects from being disposed twice, while the base
            // class is always given the call.
            if (disposing && !_disposed)
            {
                _saltMasterProcess?.Dispose();
                _saltApiProcess?.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }

    public enum SaltMasterServiceExitCode
    {
        Success = 0,
        InitializationError = 1,
    }
}
