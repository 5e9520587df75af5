/*
 * Writes each event as a JSON file holding the event name, app name, version, app id, UTC time and
 * the given info. LogEvent does its work on a thread-pool task whose result is true once the file
 * is written. A failure is logged as a warning and gives false instead of a faulted task. Files
 * are named <event>_<postfix>.json, and a null postfix takes a new 32-digit GUID, so a repeated
 * event and postfix overwrite the earlier file.
 */
namespace Evritra.VantageService.Utilities.TelemetryClient
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Evritra.VantageService.Utilities.LogUtil;
    using Newtonsoft.Json;

    // Events wait in the telemetry folder until ActivateUploading moves them to its upload folder,
    // from where the service's uploader sends them.
    public class TelemetryLogger
    {
        private static readonly string PendingFolder = Path.Combine(Path.GetTempPath(), "Evritra", "Vantage", "Telemetry");
        private readonly string _appName;
        private readonly string _version;
        private readonly string _appId;

        public TelemetryLogger(string appName, string version, string appId)
        {
            this._appName = appName;
            this._version = version;
            this._appId = appId;
        }

        public Task<bool> LogEvent(string @event, object eventInfo, string postfixGuid)
        {
            return Task.Run(() =>
            {
                try
                {
                    var json = JsonConvert.SerializeObject(new
                    {
                        name = @event,
                        app = this._appName,
                        version = this._version,
                        app_id = this._appId,
                        time = DateTime.UtcNow,
                        info = eventInfo,
                    });
                    Directory.CreateDirectory(PendingFolder);
                    File.WriteAllText(Path.Combine(PendingFolder, $"{@event}_{postfixGuid ?? Guid.NewGuid().ToString("N")}.json"), json);
                    return true;
                }
                catch (Exception exc)
                {
                    Logger.Warn("Telemetry event not written: " + exc.Message);
                    return false;
                }
            });
        }

        public void ActivateUploading()
        {
            // GetFiles reads only the top folder, so files already moved are not taken again; a
            // name already present in upload makes File.Move throw and stops the rest.
            var upload = Directory.CreateDirectory(Path.Combine(PendingFolder, "upload"));
            foreach (var file in Directory.GetFiles(PendingFolder, "*.json"))
            {
                File.Move(file, Path.Combine(upload.FullName, Path.GetFileName(file)));
            }
        }
    }
}
