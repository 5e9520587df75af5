/*
 * Host process for one add-in, started with at least five arguments: product name for logging,
 * add-in path, RPC endpoint, a global mutex name and idle exit seconds. Main runs Start on an STA
 * worker thread while the main thread blocks in GetMessage. Start checks the parent process and
 * starts the RPC server, signalling readiness through a global event. It then loads the add-in,
 * opens MessageDispatcher, and waits on the mutex. When that wait ends, it stops the server and
 * kills its own process. Unhandled exceptions are sent as telemetry with an encrypted stack trace
 * before the process is killed.
 */
namespace Evritra.Vantage.AddinHost
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using Evritra.VantageService.Utilities;
    using DeviceInformation = Evritra.VantageService.Utilities.DeviceInformation;
    using Evritra.VantageService.Utilities.ExceptionUtil;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.TelemetryClient;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.CryptographyUtil;
    using Vantage.Utilities.CVHelper;
    using Vantage.Utilities.CVHelper.Validation;
    using Vantage.RpcServer;
    using RpcCommon;

    internal static class Program
    {
        /// <summary>
        /// RSA public key in XML form, used only to encrypt stack traces in unhandled-exception
        /// telemetry, with RsaHelper called for a 3072-bit size.
        /// </summary>
        private const string StackTracePublicKey =
            "<RSAKeyValue>\r\n  <Exponent>AQAB</Exponent>\r\n  <Modulus>" +
            "sF2mGWvEgu4eTDi0Aj8XdJceJnSuKN2XiU7qwx2Pvq2nzCi4leNFKqJWv4l5KVjKSPvbBjFA4BgdOpzSRmPdvQAGuDL5uLw53vKpBo7r" +
            "Ls82ObFcb5F+LZZ3ZIaDsjDFcE7med+Hdd/a7yJ0STrpEMxEeFmnZs81hF5meTFHlV0bZmcMb7SCHONZT7VqACR4AerIt+iWnTkksWz4" +
            "3odBcvU1lUfsAzWrHQJLH5MhBka2YSvy9QGb/SilgZZDFxLgYaHvEyk4oQ3pGKDCYiRKEjVby19C6TSBNyGequK5n32PZuMyvfggTwC0Q" +
            "Kmmqgy6sCr0WHhWiUy+HrcJF6pRchIcAmpMmsWc4SzB6h2NvvErTUNX00Ej+AvJYYD8wMp074+pJ/BszQ6E7LtVtLDCW8lHXL2dLSgLgY" +
            "pwZ1CIb3vjeVSq/HuU2Q4SoKjEyBQ4zZo8mA1k5E9KzfXgYZk7wKkkgGiizvNQIGuz1lNsKPAyEezqbLCZBOufnVE1AeqV</Modulus>\r\n</RSAKeyValue>";

        /// <summary>
        /// Filled in Start and read by the unhandled-exception handler, so they are empty for
        /// failures before that point.
        /// </summary>
        private static string _productionName = string.Empty;
        private static string _productionVersion = string.Empty;

        static Program()
        {
            // Runs before anything else in the class, so assemblies loaded from here on are
            // recorded.
            AssemblyLocator.Init();
            TelemetryLogger =
                new TelemetryLogger(
                    "EvritraVantageAddinHost",
                    GetVantageSvcVersion(),
                    "<TELEMETRY_APP_ID>");
        }

        private static TelemetryLogger TelemetryLogger { get; }

        private static void Main(string[] args)
        {
            // With fewer than five arguments the process returns without doing anything.
            if (args.Length < 5)
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var thread = new Thread(Start)
            {
                Name = "Main Worker Thread",
            };

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(args);
            // A window handle of -1 makes GetMessage take only thread messages, so the main thread
            // sleeps until one is posted to it.
            NativeMethods.GetMessage(out var _, new IntPtr(-1));
            thread.Join();
        }

        private static void Start(object startup)
        {
            if (!(startup is string[] info))
            {
                return;
            }

            RpcServer rpcServer = null;
            GCHandle? handle = null;
            try
            {
                // Positional arguments: index 0 names the product for logs and telemetry, and
                // index 4 is the idle timeout in seconds, parsed below.
                var commandlineArguments = info[0];
                var addinPath = info[1];
                var endpoint = info[2];
                var productionMutexName = info[3];
                var idleExitIntervalSec = info[4];
                // OpenExisting throws WaitHandleCannotBeOpenedException when the named mutex or
                // event does not exist; that is caught below and leads to shutdown.
                using (var parentMutex = Mutex.OpenExisting(@"Global\" + productionMutexName, MutexRights.Synchronize))
                {
                    using (var ipcwaitHandle = EventWaitHandle.OpenExisting(@"Global\VantageAddin" + endpoint, EventWaitHandleRights.Modify))
                    {
                        if (parentMutex != null)
                        {
                            parentMutex.WaitOne(0);
                        }

                        // First setup the logger
                        _productionName = commandlineArguments;
                        _productionVersion = GetProductionVersion(addinPath);
                        LogUtil.Logger.Setup(commandlineArguments);
                        LogUtil.Logger.Trace($"Commandline: {commandlineArguments}, {addinPath}, {endpoint}, {productionMutexName} {idleExitIntervalSec}");
                        CvHelper.SetBypassCv(CvHelper.ShouldBypassCv());
                        bool IsTrusted() => Process.GetCurrentProcess().IsParentProcessTrusted();
                        // On failure the event is still set, so whoever waits on it is released,
                        // and the process kills itself.
                        if (!IsTrusted())
                        {
                            LogUtil.Logger.Trace("Parent process is not trusted, AddinHost will exit right now.");
                            ipcwaitHandle?.Set();
                            Process.GetCurrentProcess().Kill();
                            return;
                        }

                        // The parent's pid is the only one MessageDispatcher passes on to the
                        // add-in.
                        int parentPid = Process.GetCurrentProcess().ParentProcessId();
                        rpcServer = new RpcServer(endpoint);
                        MessageDispatcher.TrustPid = parentPid;
                        rpcServer.Start(MessageDispatcher.HandleRequest);
                        // Set right after the server starts and before the add-in is loaded;
                        // requests arriving meanwhile wait in MessageDispatcher until Activate.
                        ipcwaitHandle?.Set();
                        // int.Parse throws on a non-numeric argument; only the two exceptions
                        // caught below are handled in Start, so anything else reaches
                        // CurrentDomain_UnhandledException.
                        IdleTimer.Init(int.Parse(idleExitIntervalSec));
                        AddinInstance.Instance.LoadAddin(addinPath);
                        MessageDispatcher.Activate();
                        LogUtil.Logger.Info("rpc server running, endpoint: " + endpoint);
                        // Pins the server object so it stays reachable while this thread blocks on
                        // the mutex.
                        handle = GCHandle.Alloc(rpcServer);

                        // sleep until parent process exits
                        if (parentMutex != null)
                        {
                            // Blocks on the mutex; if its owner exits without releasing it,
                            // AbandonedMutexException is raised and handled below.
                            parentMutex.WaitOne();
                        }
                    }
                }
            }
            catch (AbandonedMutexException exc)
            {
                LogUtil.Logger.Fatal("Service process exited: " + exc.Message);
            }
            catch (WaitHandleCannotBeOpenedException exc)
            {
                LogUtil.Logger.Fatal("Service process exited: " + exc.Message);
            }

            // Stop gets at most 3 seconds before the process is killed regardless.
            Task.Run(() => { rpcServer?.Stop(); }).Wait(3000);

            // We need to keep the handle alive until the task of rpcServer?.Stop() is complete
            GC.KeepAlive(handle);
            handle?.Free();
            Process.GetCurrentProcess().Kill();
        }

        private static string GetProductionVersion(string path)
        {
            try
            {
                var matches = Regex.Matches(path, @"\\(?<version>\d+.\d+.\d+.\d+)\\");
                if (matches.Count > 0)
                {
                    var groups = matches[0].Groups;
                    if (groups.Count > 0)
                    {
                        return groups["version"].Value;
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Warn("Get addin version error: " + exc.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Reports the exception's type and an id built from processor and process architecture
        /// plus the en-US message. It also sends the stack trace encrypted with
        /// StackTracePublicKey. It blocks on the send result and starts uploading only when sending
        /// succeeded. The process is then killed unless CvHelper.IsInternalHost returns true.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                var sendSucceedTask = TelemetryLogger.LogEvent(
                    @event: "UnhandledException",
                    eventInfo: new
                    {
                        exc_type = exception.GetType().FullName,
                        exc_id = $"{DeviceInformation.Device.Processor.ProcessorArchitecture}:{ProcessInfo.ProcessArchitecture}:{exception.GetTranslatedExceptionMessage("en-US")}",
                        exc_info = RsaHelper.Encrypt(exception.GetStackTrace(), StackTracePublicKey, 3072),
                        exc_process = _productionName,
                        exc_version = _productionVersion,
                    },
                    postfixGuid: null);
                if (sendSucceedTask.Result)
                {
                    TelemetryLogger?.ActivateUploading();
                }
            }

            // Keep alive if we are in a debug environment.
            if (CvHelper.IsInternalHost())
            {
                return;
            }

            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Tries sources in order. First the file version, when the executable carries an
        /// Authenticode signature (CreateFromSignedFile throws otherwise). Then a version-shaped
        /// parent folder name, then DisplayVersion from the uninstall registry key. Falls back to
        /// an empty string. Called from the static constructor to supply the version given to
        /// TelemetryLogger.
        /// </summary>
        private static string GetVantageSvcVersion()
        {
            var versionInfo = string.Empty;
            var binaryPath = typeof(Program).Assembly.Location;
            try
            {
                using (X509Certificate.CreateFromSignedFile(binaryPath))
                {
                    return FileVersionInfo.GetVersionInfo(binaryPath).FileVersion;
                }
            }
            catch (Exception)
            {
                try
                {
                    var info = new FileInfo(binaryPath);

                    // "{root}\\X86Addin\\{version}\\Evritra.Vantage.AddinHost.X86.exe"
                    // "{root}\\Amd64Addin\\{version}\\Evritra.Vantage.AddinHost.Amd64.exe"
                    if (info.Directory?.Name != null && Regex.IsMatch(info.Directory.Name, @"\d+\.\d+\.\d+\.\d+"))
                    {
                        return info.Directory?.Name;
                    }

                    // RegistryView.Registry32 selects the 32-bit registry view whatever the
                    // bitness of this process.
                    using (var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        using (var key = reg.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1"))
                        {
                            versionInfo = key?.GetValue("DisplayVersion", string.Empty).ToString();
                        }
                    }
                }
                catch (Exception exc)
                {
                    LogUtil.Logger.Info()?.Invoke("Exception while GetVantageSvcVersion. Msg: " + exc.Message);
                }
            }

            return versionInfo;
        }

        /// <summary>
        /// P/Invoke for the blocking GetMessage used by Main, with DLL search limited to System32.
        /// </summary>
        private static class NativeMethods
        {
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetMessage")]
            public static extern int GetMessage(out IntPtr lpMsg, IntPtr hWnd, uint wMsgFilterMin = 0, uint wMsgFilterMax = 0);
        }
    }
}
