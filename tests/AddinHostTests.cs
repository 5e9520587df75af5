namespace Evritra.Vantage.AddinHost.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using Evritra.Vantage.RpcServer;
    using Newtonsoft.Json.Linq;
    using Xunit;

    // The host run as the service runs it: through the stand-in service and the host's real Main.
    public class AddinHostTests
    {
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string _addinPath;

        public AddinHostTests()
        {
            // The addin stands in a folder of its own, as an installed one does.
            this._addinPath = Path.Combine(Directory.CreateDirectory(Path.Combine(this._folder, "addin")).FullName, "Evritra.Vantage.SampleAddin.dll");
            File.Copy(Path.Combine(BinFolder, "Evritra.Vantage.SampleAddin.dll"), this._addinPath);
        }

        [Fact]
        public void ReturnsAtOnceWithFewerThanFiveArguments()
        {
            // With four arguments the expected output has Main return without the ready event set,
            // so the child's thread prints "host Main returned" and exits with 0, and "host ready"
            // never appears.
            var output = this.Run(this.Args("four").Take(4).ToArray(), true);
            Assert.Equal(new[] { "host Main returned", "host ended, exit code 0" }, output);
        }

        [Fact]
        public void ServesRequestsWithProgressAndErrorResponses()
        {
            // r1 reports running totals 100 and 300 and answers 300. r2's empty payload gets the
            // addin's 400. "x" makes the addin's int.Parse throw a FormatException, whose message
            // comes back with only the host's performance entry.
            var output = this.Run(this.Args("serve"), true, "{\"Id\":\"r1\",\"Payload\":\"100 200\"}", "{\"Id\":\"r2\",\"Payload\":\"\"}", "{\"Id\":\"r3\",\"Payload\":\"x\"}");
            Assert.Equal(
                new[]
                {
                    "host ready",
                    "progress 0 100 []",
                    "progress 0 300 []",
                    "response 0 300 [addin,addinhost]",
                    "response 400 The payload holds no item. [addin,addinhost]",
                    "response -2146233033 Input string was not in a correct format. [addinhost]",
                    "host ended, exit code 137",
                },
                output);
        }

        [Fact]
        public void CancelsWhenTheClientAnswers499ToAProgressOrAHeartbeat()
        {
            // Every progress and heartbeat is answered 499, yet c1 still reports 500 and 1000 and
            // its third item never reports. c2's first item sleeps 3.5 s, long enough for one
            // heartbeat ahead of its progress.
            var output = this.Run(this.Args("cancel"), true, "cancel {\"Id\":\"c1\",\"Payload\":\"500 500 500\"}", "cancel {\"Id\":\"c2\",\"Payload\":\"3500 100\"}");
            Assert.Equal(
                new[]
                {
                    "host ready",
                    "progress 0 500 []",
                    "progress 0 1000 []",
                    "response 499 the task was canceled [addinhost]",
                    "heartbeat",
                    "progress 0 3500 []",
                    "response 499 the task was canceled [addinhost]",
                    "host ended, exit code 137",
                },
                output);
        }

        [Fact]
        public void RefusesACallerThatIsNotTheParent()
        {
            // The bypass is on here, so the 403 rests on the request coming from a process other
            // than the host's parent; the server hands the handler each client's process id.
            var output = this.Run(this.Args("stranger"), true, "stranger {\"Id\":\"s1\",\"Payload\":\"100\"}");
            Assert.Equal(new[] { "host ready", "response 403 Caller process is not trusted. [addinhost]", "host ended, exit code 137" }, output);
        }

        [Fact]
        public void RefusesAnUntrustedParent()
        {
            var output = this.Run(this.Args("untrusted"), false, "{\"Id\":\"u1\",\"Payload\":\"100\"}");

            // The host ends itself at once, so the stand-in may not get to print "host ready" or to send the request.
            Assert.All(output, line => Assert.Matches("^(host ready|error: .*|host ended, exit code 137)$", line));
            Assert.Equal("host ended, exit code 137", output.Last());
            Assert.Contains("Parent process is not trusted, AddinHost will exit right now.", this.Log());
        }

        [Fact]
        public void EndsWhenTheParentEnds()
        {
            var output = this.Run(this.Args("end"), true);
            Assert.Equal(new[] { "host ready", "host ended, exit code 137" }, output);
            Assert.False(File.Exists(Path.Combine(this._folder, "VantageRpc.end")));
        }

        [Fact]
        public void EndsAfterItsIdleTimeWithoutARequest()
        {
            // The second request starts 2.5 s after the first and ends after 5 s: the host outlives its 4 s only if requests mark activity.
            var output = this.Run(this.Args("idle", "4"), true, "{\"Id\":\"i1\",\"Payload\":\"2500\"}", "{\"Id\":\"i2\",\"Payload\":\"2500\"}");
            Assert.Equal(new[] { "host ready", "progress 0 2500 []", "response 0 2500 [addin,addinhost]", "progress 0 2500 []", "response 0 2500 [addin,addinhost]", "host ended, exit code 137" }, output);
            Assert.Contains("No request for 4 s, AddinHost will exit right now.", this.Log());
        }

        [Fact]
        public void LoadsTheAddinAndResolvesItsAssembliesToTheHighestVersion()
        {
            var addinFolder = Path.GetDirectoryName(this._addinPath);
            foreach (var major in new[] { 1, 3 })
            {
                var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Dependency") { Version = new Version(major, 0, 0, 0), }, AssemblyBuilderAccess.Save, addinFolder);
                builder.DefineDynamicModule("Dependency", $"Dependency{major}.dll");
                builder.Save($"Dependency{major}.dll");
            }

            Assert.Throws<EntryPointNotFoundException>(() => AddinInstance.Instance.LoadAddin(typeof(RpcClient).Assembly.Location));
            AddinInstance.Instance.LoadAddin(this._addinPath);
            var dependency = Assembly.Load("Dependency, Version=2.0.0.0, Culture=neutral, PublicKeyToken=null");
            Assert.Equal(Path.Combine(addinFolder, "Dependency3.dll"), dependency.Location);
        }

        [Fact]
        public void ReportsACrashAsEncryptedTelemetryAndEnds()
        {
            // The addin path points at a file that does not exist, and the host is expected to
            // report a FileNotFoundException for it.
            var output = this.Run(this.Args("crash", "60", Path.Combine(this._folder, "Missing.dll")), true);
            Assert.Equal(new[] { "host ready", "host ended, exit code 137" }, output);
            var telemetry = Path.Combine(this._folder, "Evritra", "Vantage", "Telemetry");
            Assert.Empty(Directory.GetFiles(telemetry));
            var info = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(telemetry, "upload"), "UnhandledException_*.json").Single()))["info"];
            Assert.Equal("System.IO.FileNotFoundException", (string)info["exc_type"]);
            // RsaHelper writes one keySize / 8 byte block per chunk of at most keySize / 8 - 42
            // plain bytes, so the decoded text is checked to be whole 384-byte blocks.
            Assert.Equal(0, Convert.FromBase64String((string)info["exc_info"]).Length % 384);
        }

        // "progress: <json>" and "response: <json>" lines read as "<kind> <error code> <error or payload> [<performance data>]".
        private static string Summary(string line)
        {
            if (!line.StartsWith("progress: ") && !line.StartsWith("response: "))
            {
                return line;
            }

            // "progress: " and "response: " are both 10 characters, and Substring(0, 8) keeps the
            // kind. ErrorDesc and Payload are joined with nothing between, so error code 400, that
            // description, a null payload and keys addin and addinhost give "response 400 The
            // payload holds no item. [addin,addinhost]".
            var json = JObject.Parse(line.Substring(10));
            var performance = string.Join(",", ((JObject)json["PerformanceData"]).Properties().Select(data => data.Name));
            return $"{line.Substring(0, 8)} {json["ErrorCode"]} {json["ErrorDesc"]}{json["Payload"]} [{performance}]";
        }

        private string[] Args(string endpoint, string idleSeconds = "60", string addinPath = null)
        {
            return new[] { "Sample", addinPath ?? this._addinPath, endpoint, "VantageSvc", idleSeconds };
        }

        private string Log() => File.ReadAllText(Path.Combine(this._folder, "Evritra", "Vantage", "Logs", "Sample.log"));

        private string[] Run(string[] args, bool trusted, params string[] requests)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(BinFolder, "Evritra.Vantage.ServiceStandIn.exe")}\" \"{string.Join("\" \"", args)}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["TMPDIR"] = this._folder;
            info.EnvironmentVariables["EVRITRA_VANTAGE_BYPASS_CV"] = trusted ? "1" : "0";
            using (var standIn = Process.Start(info))
            {
                var output = standIn.StandardOutput.ReadToEndAsync();
                foreach (var request in requests)
                {
                    standIn.StandardInput.WriteLine(request);
                }

                // The idle test leaves the input open: only the idle timer can end the host.
                if (!args[2].StartsWith("idle"))
                {
                    standIn.StandardInput.Close();
                }

                Assert.True(output.Wait(60000), "The stand-in service did not end.");
                return output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(Summary).ToArray();
            }
        }
    }
}
