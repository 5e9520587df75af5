/*
 * Loads one add-in assembly and runs each RPC request through it on a worker task, while the
 * calling thread relays progress and heartbeats to the client. LoadAddin indexes every DLL beside
 * the add-in two ways: by full name, and by the name with its version blanked out. It hooks both
 * assembly-resolve events to that index, then creates the first exported AddinBase subclass.
 * HandleRequest starts TryHandleRequest through Task.Run and pumps a shared queue: the add-in
 * enqueues progress, and a null marks its end. A named event per request carries cancellation from
 * the pumping side to the add-in side, which checks it at each progress report.
 */
namespace Evritra.Vantage.AddinHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Vantage.RpcServer;
    using Evritra.VantageService.Utilities.CollectionUtil;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;
    using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;
    using RpcCommon;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.Contract;

    public class AddinInstance
    {
        /// <summary>
        /// Matches four number groups joined by single characters, which is the Version part of an
        /// assembly full name such as 2.1.0.0.
        /// </summary>
        private const string VersionPattern = "\\d+(.\\d+){3}";
        /// <summary>
        /// Maps an exact assembly full name to its file path, for each DLL in the add-in folder
        /// whose name and version could be read.
        /// </summary>
        private readonly Dictionary<string, string> _assemblyFullName2PathMap = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _assemblyMaxVerMap = new Dictionary<string, string>();

        /// <summary>
        /// Returned when the add-in is stopped through the cancel event; 499 is also the reply code
        /// from RpcServer that sets that event.
        /// </summary>
        private static readonly Response CancelResponse = new Response
        {
            ErrorCode = 499,
            ErrorDesc = "the task was canceled",
            Type = ResponseType.Default,
        };

        private AddinInstance()
        {
        }

        /// <summary>
        /// Single shared object: Program loads the add-in into it and MessageDispatcher sends every
        /// permitted request to it.
        /// </summary>
        public static AddinInstance Instance { get; } = new AddinInstance();

        /// <summary>
        /// Set only by LoadAddin; HandleRequest calls through it, so LoadAddin must have succeeded
        /// first.
        /// </summary>
        private AddinBase AddinImp { get; set; }

        /// <summary>
        /// Order matters here. The maps must be built before the resolvers are hooked, and both
        /// must be in place before LoadFrom so that add-in dependencies resolve from its own
        /// folder. Only the first matching exported type is used, and CreateInstance by name needs
        /// a public parameterless constructor. Throws EntryPointNotFoundException when no AddinBase
        /// subclass is exported.
        /// </summary>
        public void LoadAddin(string addinPath)
        {
            this.GenerateAddinAssemblyMap(addinPath);
            AppDomain.CurrentDomain.AssemblyResolve += this.CurrentDomainOnAssemblyResolve;
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += this.CurrentDomain_ReflectionOnlyAssemblyResolve;
            var assembly = Assembly.LoadFrom(addinPath);
            foreach (var item in assembly.GetExportedTypes())
            {
                if (item.IsSubclassOf(typeof(AddinBase)))
                {
                    var name = item.FullName ?? throw new EntryPointNotFoundException("Not able to locate the AddinEntry");
                    this.AddinImp = (AddinBase)assembly.CreateInstance(name);
                    break;
                }
            }

            if (this.AddinImp == null)
            {
                throw new EntryPointNotFoundException("Not able to locate the AddinEntry");
            }
        }

        /// <summary>
        /// Blocks until the add-in's task ends, pumping progress meanwhile. If the pumping loop
        /// throws, its exception is turned into the response.
        /// </summary>
        public Response HandleRequest(Request req)
        {
            using (var progressQueue = new EventDrivenQueue<Response>())
            {
                // Named after req.Id, so it is the same kernel event as any other handle opened
                // with that name; manual reset keeps it signaled once set.
                using (var cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset, req.Id))
                {
                    Response result = null;

                    var forwardTask = Task.Run(() =>
                    {
                        return ForwardRequestToAddinThread(req, cancelEvent, progressQueue);
                    });

                    try
                    {
                        ProcessQueueTillGetResult(progressQueue, cancelEvent, ref result);
                    }
                    catch (Exception exc)
                    {
                        LogUtil.Logger.Warn(exc.Message);

                        result = new Response
                        {
                            ErrorCode = exc.HResult,
                            ErrorDesc = exc.InnerException == null ? exc.Message : exc.InnerException.Message,
                            Payload = null,
                            Type = ResponseType.Default,
                        };
                    }

                    // The worker is always awaited, so it finishes before the queue and event are
                    // disposed by the using blocks.
                    forwardTask.Wait();
                    // result stays null unless the catch above filled it, so normally the add-in's
                    // own response is returned.
                    result = result ?? forwardTask.Result;
                    return result;
                }
            }
        }

        /// <summary>
        /// Sends one progress item to the client. A 499 reply or any send failure sets cancelEvent,
        /// and the add-in then stops at its next progress call.
        /// </summary>
        private static void SendProgressResponse(Response response, EventWaitHandle cancelEvent)
        {
            try
            {
                if (RpcServer.ReportProgress(response.ToJson()) == 499)
                {
                    cancelEvent.Set();
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Warn("Client might exit, error:" + exc.Message);
                cancelEvent.Set();
            }
        }

        private void GenerateAddinAssemblyMap(string addinPath)
        {
            try
            {
                var di = new FileInfo(addinPath).Directory;
                var files = di?.GetFiles("*.dll");

                if (files != null)
                {
                    foreach (var file in files)
                    {
                        try
                        {
                            var fullName = AssemblyName.GetAssemblyName(file.FullName).FullName;
                            var trimVerFullName = this.TrimVersionInfo(fullName);
                            var version = this.ExtractVersionFromString(fullName);

                            this._assemblyFullName2PathMap[fullName] = file.FullName;
                            // Seeds the entry for a new key so the comparison below always has a
                            // value to read.
                            if (!this._assemblyMaxVerMap.ContainsKey(trimVerFullName))
                            {
                                this._assemblyMaxVerMap[trimVerFullName] = fullName;
                            }

                            if (this.ExtractVersionFromString(this._assemblyMaxVerMap[trimVerFullName]) < version)
                            {
                                this._assemblyMaxVerMap[trimVerFullName] = fullName;
                            }
                        }
                        catch
                        {
                            // ignored. Since some dependent assemblies maybe not exist when querying assembly info.
                        }
                    }
                }
            }
            catch
            {
                // ignored.
            }
        }

        /// <summary>
        /// Uses the first match in the name; an empty match makes the Version constructor throw.
        /// </summary>
        private Version ExtractVersionFromString(string fullName)
        {
            var verStr = Regex.Match(fullName, VersionPattern).Value;
            return new Version(verStr);
        }

        /// <summary>
        /// Blanks the version so that names differing only in version share one key.
        /// </summary>
        private string TrimVersionInfo(string fullName)
        {
            return Regex.Replace(fullName, VersionPattern, "#VER#");
        }

        private Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var fullName = args.Name;
                var path = string.Empty;
                if (this._assemblyFullName2PathMap.TryGetValue(fullName, out path))
                {
                    return Assembly.LoadFrom(path);
                }

                var trimVerFullName = this.TrimVersionInfo(fullName);
                if (this._assemblyMaxVerMap.TryGetValue(trimVerFullName, out var maxVerFullName) &&
                    this._assemblyFullName2PathMap.TryGetValue(maxVerFullName, out path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Warn(exc.Message);
            }

            return null;
        }

        /// <summary>
        /// Uses the same lookup order as the regular resolver but loads for reflection only. Names
        /// not found in the folder fall back to ReflectionOnlyLoad of the name after binding policy
        /// is applied.
        /// </summary>
        private Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var fullName = args.Name;
                var path = string.Empty;
                if (this._assemblyFullName2PathMap.TryGetValue(fullName, out path))
                {
                    return Assembly.ReflectionOnlyLoadFrom(path);
                }

                var trimVerFullName = this.TrimVersionInfo(fullName);
                if (this._assemblyMaxVerMap.TryGetValue(trimVerFullName, out var maxVerFullName) &&
                    this._assemblyFullName2PathMap.TryGetValue(maxVerFullName, out path))
                {
                    return Assembly.ReflectionOnlyLoadFrom(path);
                }

                return Assembly.ReflectionOnlyLoad(AppDomain.CurrentDomain.ApplyPolicy(args.Name));
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Warn(exc.Message);
            }

            return null;
        }

        /// <summary>
        /// Runs on the calling thread, sending each non-null item to the client as progress. The
        /// item callback returns false on the null end marker. The other callback sends a heartbeat
        /// and always returns true, and 3000 is passed to TryDequeue as its wait.
        /// </summary>
        private void ProcessQueueTillGetResult(EventDrivenQueue<Response> responseQueue, EventWaitHandle cancelEvent, ref Response result)
        {
            while (responseQueue.TryDequeue(
                (progress) =>
                {
                    if (progress == null)
                    {
                        // This is the finishing relay event
                        return false;
                    }

                    SendProgressResponse(progress, cancelEvent);
                    return true;
                },
                () =>
                {
                    return this.MakeHeartbeat(cancelEvent);
                },
                3000))
            {
                if (result != null)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Pings the client; a 499 reply or an exception sets the cancel event, but the pumping
        /// loop keeps going until the add-in finishes.
        /// </summary>
        private bool MakeHeartbeat(EventWaitHandle cancelEvent)
        {
            try
            {
                if (RpcServer.MakeHeartBeat() == 499)
                {
                    cancelEvent.Set();
                }
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Warn("Client might exited, canceling requests message:" + exc.Message);
                cancelEvent.Set();
            }

            // Always wait
            return true;
        }

        /// <summary>
        /// Catches anything escaping TryHandleRequest on the worker task and turns it into an error
        /// response with the outer HResult and, when present, the inner message.
        /// </summary>
        private Response ForwardRequestToAddinThread(Request request, EventWaitHandle cancel, EventDrivenQueue<Response> queue)
        {
            try
            {
                return this.TryHandleRequest(request, queue, cancel);
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Warn(exc.Message);
                return new Response
                {
                    ErrorCode = exc.HResult,
                    ErrorDesc = exc.InnerException == null ? exc.Message : exc.InnerException.Message,
                    Payload = null,
                    Type = ResponseType.Default,
                };
            }
        }

        /// <summary>
        /// The cancel event is checked after each progress item is enqueued, so a cancel takes
        /// effect at the add-in's next progress report. It is checked again after HandleContract
        /// returns, so a response completed after cancellation is still replaced by CancelResponse.
        /// </summary>
        private Response TryHandleRequest(Request req, EventDrivenQueue<Response> progressQueue, EventWaitHandle cancelEvent)
        {
            try
            {
                // The null enqueue runs on leaving this block, on success or exception, and ends
                // the pumping loop in HandleRequest.
                using (new DisposeAction(() => progressQueue.Enqueue(null)))
                {
                    LogUtil.Logger.Trace()?.Invoke($"Request Received {req.Id}: {SerializeUtil.JsonUtil.Prettify(req.ToJson())}");
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    var resp = this.AddinImp.HandleContract(
                        (progress) =>
                        {
                            progressQueue.Enqueue(progress);
                            ThrowIfCancelEventSignaled(cancelEvent);
                        },
                        req);
                    stopwatch.Stop();
                    // Records the add-in's elapsed milliseconds under the key addin;
                    // MessageDispatcher adds the total under addinhost.
                    resp.SetPerformanceData("addin", stopwatch.ElapsedMilliseconds.ToString());
                    ThrowIfCancelEventSignaled(cancelEvent);
                    return resp;
                }
            }
            catch (OperationCanceledException)
            {
                return CancelResponse;
            }
            catch (Exception exc)
            {
                // Unlike ForwardRequestToAddinThread, this takes the inner HResult when there is
                // one but keeps the outer message.
                return new Response
                {
                    ErrorCode = exc.InnerException?.HResult ?? exc.HResult,
                    ErrorDesc = exc.Message,
                    Type = ResponseType.Default,
                };
            }
        }

        /// <summary>
        /// WaitOne(0) tests the event without blocking.
        /// </summary>
        private void ThrowIfCancelEventSignaled(EventWaitHandle cancelEvent)
        {
            var canceled = cancelEvent.WaitOne(0);
            if (canceled)
            {
                throw new OperationCanceledException("request was canceled!");
            }
        }
    }
}
