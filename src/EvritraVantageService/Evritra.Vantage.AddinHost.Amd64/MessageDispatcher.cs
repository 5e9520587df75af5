/*
 * Handles each incoming RPC request once the add-in is loaded. Requests from the process id in
 * TrustPid go to AddinInstance; all others get the 403 response. The reply is returned as JSON
 * with the total time added.
 */
namespace Evritra.Vantage.AddinHost
{
    using System;
    using System.Threading;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.Contract;

    public static class MessageDispatcher
    {
        private static readonly ManualResetEventSlim ActivateEvent = new ManualResetEventSlim(false);

        private static readonly Response DenyResponse = new Response
        {
            ErrorCode = 403,
            ErrorDesc = "Caller process is not trusted.",
            Type = ResponseType.Default,
        };

        public static int TrustPid { get; set; }

        public static bool HandleRequest(string requestbody, out string response, uint clientPid)
        {
            // Blocks until Activate, which Program calls after LoadAddin, so requests arriving
            // between rpcServer.Start and loading wait here.
            ActivateEvent.Wait();
            // Each request restarts the idle countdown set up by IdleTimer.Init in Program.
            Evritra.VantageService.Utilities.IdleTimer.Reset();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Parsed outside the try, so a malformed body throws to the caller instead of becoming
            // an error response.
            var req = Request.FromJson(requestbody);
            Response resp;
            try
            {
                resp = clientPid == TrustPid ? AddinInstance.Instance.HandleRequest(req) : DenyResponse;
            }
            catch (Exception exc)
            {
                resp = new Response
                {
                    ErrorCode = exc.HResult,
                    ErrorDesc = exc.InnerException == null ? exc.Message : exc.InnerException.Message,
                    Payload = null,
                    Type = ResponseType.Default,
                };
                LogUtil.Logger.Error("HandleRequestForAddinHost: " + exc.Message);
            }

            stopwatch.Stop();
            resp.SetPerformanceData("addinhost", stopwatch.ElapsedMilliseconds.ToString());
            response = resp.ToJson();
            // Always true; failures are reported inside the response JSON.
            return true;
        }

        public static void Activate()
        {
            ActivateEvent.Set();
        }
    }
}
