/*
 * When disposed, signals a machine-wide named event for the given endpoint, releasing any process
 * waiting on it.
 */
using System;
using System.Threading;
using System.Security.AccessControl;

namespace Evritra.Vantage.AddinHost
{
  internal class InterProcessSyncEventHelper : IDisposable
  {
    private readonly string _endpoint;

    public InterProcessSyncEventHelper(string endpoint)
    {
      this._endpoint = endpoint;
    }

    public void Dispose()
    {
      // The event must already exist, or OpenExisting throws and Dispose fails; Modify rights are
      // enough to call Set.
      EventWaitHandle ewh = EventWaitHandle.OpenExisting("Global\\Evritra.Vantage.AddinHost:" + this._endpoint, EventWaitHandleRights.Modify);
      ewh.Set();
      ewh.Close();
    }
  }
}
