/*
 * Streams the active viewport camera to the server's live-view endpoint while running, driven by
 * RhinoApp.Idle, and posts a heartbeat with the document name at most once a second. Start builds
 * both endpoints from the document's server URL and project id, and keeps the document's runtime
 * serial so each idle tick looks the document up again. Stop detaches the handler and clears the
 * endpoints. Shared fields are read and written under Gate; posts run on the thread pool, and
 * _busy and _heartbeatBusy keep at most one of each kind in flight. A camera post is tried at most
 * every 120 ms, and only when the view's signature differs from the last one the server accepted.
 */
using System.Globalization;
using System.Text.Json;
using Rhino;

namespace ZenmeNo;

internal static class ZenmeNoNativeLive
{
    private static readonly object Gate = new();
    private static bool _running;
    private static bool _busy;
    /// <summary>
    /// FromRuntimeSerialNumber returns null once the document is closed, and then idle ticks post
    /// no camera.
    /// </summary>
    private static uint _docSerial;
    private static string _endpoint = string.Empty;
    /// <summary>
    /// Set only after a post succeeds, so a failed view is retried on later ticks even if the
    /// camera has not moved. Start resets it to null so the first tick always sends.
    /// </summary>
    private static string? _lastSignature;
    private static DateTime _lastAttempt = DateTime.MinValue;
    private static DateTime _lastHeartbeat = DateTime.MinValue;
    private static string _heartbeatEndpoint = string.Empty;
    private static bool _heartbeatBusy;
    /// <summary>
    /// Consecutive failed camera posts, reset to 0 by a success.
    /// </summary>
    private static int _failures;
    // Counts live sessions, so a post still in flight from an earlier session leaves this one's
    // state alone.
    private static int _session;

    internal static bool IsRunning { get { lock (Gate) return _running; } }

    internal static bool Start(RhinoDoc doc)
    {
        lock (Gate)
        {
            if (_running) return true;
            var projectId = ZenmeNoState.ProjectId(doc);
            if (string.IsNullOrWhiteSpace(projectId)) return false;
            _docSerial = doc.RuntimeSerialNumber;
            var projectEndpoint = $"{ZenmeNoState.ServerUrl(doc)}/api/projects/{Uri.EscapeDataString(projectId)}";
            _endpoint = $"{projectEndpoint}/live-view";
            _heartbeatEndpoint = $"{projectEndpoint}/rhino-heartbeat";
            _lastSignature = null;
            _lastAttempt = DateTime.MinValue;
            _lastHeartbeat = DateTime.MinValue;
            _failures = 0;
            _busy = false;
            _heartbeatBusy = false;
            _session++;
            RhinoApp.Idle += OnIdle;
            _running = true;
        }
        ZenmeNoSession.LiveRequested = true;
        RhinoApp.WriteLine("AIR · LIVE ON · native");
        return true;
    }

    internal static bool Stop()
    {
        lock (Gate)
        {
            if (!_running)
            {
                ZenmeNoSession.LiveRequested = false;
                return true;
            }
            RhinoApp.Idle -= OnIdle;
            _running = false;
            _busy = false;
            _docSerial = 0;
            _endpoint = string.Empty;
            _heartbeatEndpoint = string.Empty;
            _heartbeatBusy = false;
        }
        ZenmeNoSession.LiveRequested = false;
        RhinoApp.WriteLine("AIR · LIVE OFF");
        return true;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        RhinoDoc? doc;
        string endpoint;
        string heartbeatEndpoint;
        bool sendHeartbeat;
        int session;
        var now = DateTime.UtcNow;
        lock (Gate)
        {
            if (!_running) return;
            doc = RhinoDoc.FromRuntimeSerialNumber(_docSerial);
            endpoint = _endpoint;
            heartbeatEndpoint = _heartbeatEndpoint;
            // A heartbeat is due when none is in flight and at least 1 s has passed. The slot is
            // claimed here, by stamping the time and setting busy, before the post starts.
            sendHeartbeat = !_heartbeatBusy && now - _lastHeartbeat >= TimeSpan.FromSeconds(1);
            if (sendHeartbeat)
            {
                _lastHeartbeat = now;
                _heartbeatBusy = true;
            }
            // Throttle: camera sending is skipped while a post is in flight or within 120 ms of
            // the last attempt, but a due heartbeat still goes out. For example, after an attempt
            // at 0 ms, a tick at 100 ms sends no camera and a tick at 130 ms may.
            if (_busy || now - _lastAttempt < TimeSpan.FromMilliseconds(120))
            {
                if (sendHeartbeat && doc is not null) SendHeartbeat(doc, heartbeatEndpoint);
                return;
            }
            // Stamped before the payload is built, so unchanged or failing attempts also count
            // toward the throttle.
            _lastAttempt = now;
        }
        if (doc is null)
        {
            // No document means no heartbeat was sent, so the claimed heartbeat slot is released
            // here.
            lock (Gate) _heartbeatBusy = false;
            return;
        }
        if (sendHeartbeat) SendHeartbeat(doc, heartbeatEndpoint);
        try
        {
            var payload = ZenmeNoNative.CurrentViewPayload(doc);
            var json = JsonSerializer.Serialize(payload);
            var signature = Signature(payload);
            lock (Gate)
            {
                // An unchanged view posts nothing and leaves _busy false.
                if (!_running || signature == _lastSignature) return;
                _busy = true;
                session = _session;
            }
            // Fire and forget; the captured session makes a completion that arrives after a
            // restart leave the new session's fields alone.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ZenmeNoNative.PostJsonAsync(endpoint, json).ConfigureAwait(false);
                    lock (Gate)
                    {
                        if (session != _session) return;
                        _lastSignature = signature;
                        _failures = 0;
                    }
                }
                catch (Exception ex)
                {
                    bool shouldLog;
                    lock (Gate)
                    {
                        if (session != _session) return;
                        _failures++;
                        // Only the 1st and 10th consecutive failures are logged. The message is
                        // marshalled to the UI thread because this runs on a pool thread.
                        shouldLog = _failures == 1 || _failures == 10;
                    }
                    if (shouldLog)
                    {
                        RhinoApp.InvokeOnUiThread(() =>
                            RhinoApp.WriteLine("AIR · LIVE send error · " + ex.Message));
                    }
                }
                finally
                {
                    lock (Gate) if (session == _session) _busy = false;
                }
            });
        }
        catch (Exception ex)
        {
            // Building or serializing the payload failed. _busy is cleared, and the message is
            // printed only when no send failures are counted.
            bool quiet;
            lock (Gate)
            {
                _busy = false;
                quiet = _failures == 0;
            }
            if (quiet) RhinoApp.WriteLine("AIR · LIVE camera error · " + ex.Message);
        }
    }

    /// <summary>
    /// Fire-and-forget status post; whoever claimed _heartbeatBusy relies on this method to release
    /// it on every path, unless a later live session has reset it already.
    /// </summary>
    private static void SendHeartbeat(RhinoDoc doc, string heartbeatEndpoint)
    {
        // A blank endpoint, as left by Stop, releases the claim without posting.
        if (string.IsNullOrWhiteSpace(heartbeatEndpoint))
        {
            lock (Gate) _heartbeatBusy = false;
            return;
        }
        int session;
        lock (Gate) session = _session;
        // Uses the file name of the saved path, otherwise the document name, otherwise "Untitled".
        var name = string.IsNullOrWhiteSpace(doc.Path)
            ? doc.Name ?? "Untitled"
            : Path.GetFileName(doc.Path);
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["connected"] = true,
            ["live"] = true,
            ["document"] = name,
        });
        _ = Task.Run(async () =>
        {
            try
            {
                await ZenmeNoNative.PostJsonAsync(heartbeatEndpoint, json).ConfigureAwait(false);
            }
            catch
            {
                // Heartbeats are status-only; camera sending can recover independently.
            }
            finally
            {
                lock (Gate) if (session == _session) _heartbeatBusy = false;
            }
        });
    }

    /// <summary>
    /// Joins the projection and the vector components with "|". Vector components are rounded to 5
    /// decimals and the aspect to 4, so float jitter does not trigger resends. For example, camera
    /// [1.0000001, 2, 3] becomes "1|2|3". Keys whose value is not a double[] are skipped. With no
    /// "view" dictionary, the whole payload's JSON is used.
    /// </summary>
    private static string Signature(Dictionary<string, object?> payload)
    {
        if (payload.TryGetValue("view", out var viewValue)
            && viewValue is Dictionary<string, object?> view)
        {
            var parts = new List<string> { view.TryGetValue("projection", out var p) ? p?.ToString() ?? "" : "" };
            foreach (var key in new[] { "camera_enu_m", "target_enu_m", "direction_enu", "up_enu" })
            {
                if (view.TryGetValue(key, out var value) && value is double[] vector)
                    parts.AddRange(vector.Select(v => Math.Round(v, 5).ToString("R", CultureInfo.InvariantCulture)));
            }
            if (view.TryGetValue("screen_aspect", out var aspect) && aspect is double d)
                parts.Add(Math.Round(d, 4).ToString("R", CultureInfo.InvariantCulture));
            return string.Join("|", parts);
        }
        return JsonSerializer.Serialize(payload);
    }
}
