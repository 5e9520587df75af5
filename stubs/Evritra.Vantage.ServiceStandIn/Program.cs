// Stand-in for the Vantage service, which is not part of this project. Mono shares named mutexes and events only
// inside one process, so it starts a child process of its own that creates the service's mutex and ready event and
// runs the host's real Main beside them; it stays the parent and the RPC client. It reads request JSON lines from
// its input ("cancel <json>" answers 499 to each progress or heartbeat, "stranger <json>" sends it from another
// process), prints each progress and response, and at the end of its input lets the child release the mutex.
namespace Evritra.Vantage.ServiceStandIn
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Evritra.Vantage.AddinHost;
    using Evritra.Vantage.RpcServer;

    internal static class Program
    {
        private static readonly string SelfPath = typeof(Program).Assembly.Location;

        // <production name> <addin dll path> <endpoint> <production mutex name> <idle exit seconds>, as the host takes them.
        private static void Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "--child":
                    RunHost(args.Skip(1).ToArray());
                    break;
                case "--call":
                    Console.WriteLine("response: " + RpcClient.Call(args[1], Console.ReadLine(), Answer(false)));
                    break;
                default:
                    RunService(args);
                    break;
            }
        }

        private static void RunHost(string[] args)
        {
            var mutex = new Mutex(true, @"Global\" + args.ElementAtOrDefault(3));
            var ready = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\VantageAddin" + args.ElementAtOrDefault(2));
            new Thread(() =>
            {
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(MessageDispatcher).Assembly.Location, args);
                Console.WriteLine("host Main returned");
                Environment.Exit(0);
            }).Start();
            ready.WaitOne();
            Console.WriteLine("host ready");
            Console.In.ReadToEnd();
            mutex.ReleaseMutex();
            Thread.Sleep(Timeout.Infinite);
        }

        private static void RunService(string[] args)
        {
            var endpoint = args.ElementAtOrDefault(2);
            var child = Start("--child " + string.Join(" ", args.Select(arg => $"\"{arg}\"")));
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                string line;
                while ((line = child.StandardOutput.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                    if (line == "host ready")
                    {
                        ready.Set();
                    }
                }

                child.WaitForExit();
                Console.WriteLine("host ended, exit code " + child.ExitCode);
                Environment.Exit(0);
            }).Start();
            ready.Wait();
            string request;
            while ((request = Console.ReadLine()) != null)
            {
                try
                {
                    Send(endpoint, request);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("error: " + exc.Message);
                }
            }

            child.StandardInput.Close();
            if (!child.WaitForExit(5000))
            {
                Console.WriteLine("host still running 5 s after the mutex was released; ending it");
                child.Kill();
            }

            Thread.Sleep(Timeout.Infinite);
        }

        private static void Send(string endpoint, string request)
        {
            var json = request.Substring(request.IndexOf('{'));
            if (request.StartsWith("stranger "))
            {
                var stranger = Start($"--call \"{endpoint}\"");
                stranger.StandardInput.WriteLine(json);
                stranger.StandardInput.Close();
                Console.Write(stranger.StandardOutput.ReadToEnd());
                return;
            }

            Console.WriteLine("response: " + RpcClient.Call(endpoint, json, Answer(request.StartsWith("cancel "))));
        }

        private static Func<string, int> Answer(bool cancel) => progress =>
        {
            Console.WriteLine(progress == null ? "heartbeat" : "progress: " + progress);
            return cancel ? 499 : 0;
        };

        private static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo("mono", $"\"{SelfPath}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
        }
    }
}
