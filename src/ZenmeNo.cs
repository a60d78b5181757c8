/*
 * Rhino commands that link a document to a project served by a local agent process, record a site
 * frame, choose model objects, and sync views and models. Each networked command first calls
 * EnsureRunning, which probes the agent's health endpoint, restarts an outdated agent and polls
 * until it answers. AIR is the entry point: it links a project from the cached list, opens the web
 * page, runs site setup once if no frame is stored, then syncs named views and starts live mode.
 * AIRModel only records object ids and marks the model dirty; AIRUpdate is what later publishes
 * the views and that model.
 */
using System.Net.Http;
using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;

namespace ZenmeNo;

internal static class ZenmeNoSiteSetup {
    /// <summary>
    /// Takes two picks, an anchor and then a second point, and uses the horizontal direction
    /// between them as true north. On cancel it returns the picker's own result so callers can pass
    /// it straight through.
    /// </summary>
    internal static Result Run(RhinoDoc doc) {
        using GetPoint anchorGetter = new();
        anchorGetter.SetCommandPrompt("AIR · Pick the Rhino SITE ANCHOR point");
        anchorGetter.Get();
        if (anchorGetter.CommandResult() != Result.Success) return anchorGetter.CommandResult();
        var anchor = anchorGetter.Point();

        using GetPoint northGetter = new();
        northGetter.SetCommandPrompt("AIR · Pick a second point toward TRUE NORTH");
        northGetter.SetBasePoint(anchor, true);
        northGetter.DrawLineFromPoint(anchor, true);
        northGetter.Get();
        if (northGetter.CommandResult() != Result.Success) return northGetter.CommandResult();

        var northPoint = northGetter.Point();
        // Z is zeroed so north stays in the XY plane; for example, anchor (0,0,0) and pick (3,4,5)
        // give (3,4,0), which unitizes to (0.6,0.8,0).
        var north = new Vector3d(northPoint - anchor) { Z = 0 };
        // Unitize fails on a zero-length vector, which happens when the second pick equals the
        // anchor or lies straight above it.
        if (!north.Unitize()) {
            RhinoApp.WriteLine("AIR · TRUE NORTH direction is invalid.");
            return Result.Failure;
        }
        // The frame is stored in the document, so it lasts only once the file is saved, as the
        // message below tells the user.
        ZenmeNoState.SaveSiteFrame(doc, anchor, north);
        RhinoApp.WriteLine($"AIR · SITE READY · anchor ({anchor.X:0.###}, {anchor.Y:0.###}, {anchor.Z:0.###})");
        RhinoApp.WriteLine($"AIR · TRUE NORTH · ({north.X:0.######}, {north.Y:0.######}, 0)");
        RhinoApp.WriteLine("AIR · save the Rhino file to persist this setup.");
        return Result.Success;
    }
}

public class ZenmeNoCommand : Command {
    public override string EnglishName => "AIR";

    /// <summary>
    /// Returns null when the cache can't be read, holds no projects, or the list box is cancelled;
    /// only a read error is printed, and an empty cache stays silent.
    /// </summary>
    private static ZenmeNoProjectRef? SelectCachedAirProject(RhinoDoc doc) {
        if (!ZenmeNoServerClient.TryGetProjects(doc, out var projects, out var error)) {
            if (!string.IsNullOrWhiteSpace(error)) RhinoApp.WriteLine("AIR · AIR project cache unavailable · " + error);
            return null;
        }
        if (projects.Count == 0) return null;

        var labels = projects.Select(project => project.DisplayLabel).ToList();
        var currentId = ZenmeNoState.ProjectId(doc);
        var currentLabel = projects
            .FirstOrDefault(project => string.Equals(project.Id, currentId, StringComparison.OrdinalIgnoreCase))
            ?.DisplayLabel;
        // Preselects the label of the project already linked, otherwise the first entry.
        var selected = Dialogs.ShowListBox("AIR", "이 Rhino 파일에 연결할 AIR 프로젝트를 선택하세요.", labels, currentLabel ?? labels[0]);
        if (selected == null) return null;
        var label = selected.ToString();
        // Maps the chosen label back by exact text, so if two projects share a label, the first
        // one wins.
        return projects.FirstOrDefault(project => string.Equals(project.DisplayLabel, label, StringComparison.Ordinal));
    }

    private static void LinkProject(RhinoDoc doc, ZenmeNoProjectRef project) {
        ZenmeNoState.Set(doc, "project_id", project.Id);
        ZenmeNoState.Set(doc, "project_name", project.Name);
        // Stores the server URL resolved for this document alongside the project id and name.
        ZenmeNoState.Set(doc, "server_url", ZenmeNoState.ServerUrl(doc));
        // Marks the document modified so Rhino asks to save the new link.
        doc.Modified = true;
        RhinoApp.WriteLine("AIR · linked AIR project · " + project.DisplayLabel);
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        if (!ZenmeNoAgentManager.EnsureRunning(out var agentError)) {
            RhinoApp.WriteLine("AIR · local agent unavailable · " + agentError);
            return Result.Failure;
        }

        // With no linked project the user must pick one from the cache; with nothing cached, the
        // web page is opened to sync the list and the command ends with Nothing, so the user has
        // to run it again.
        if (string.IsNullOrWhiteSpace(ZenmeNoState.ProjectId(doc))) {
            if (SelectCachedAirProject(doc) is { } selected) {
                LinkProject(doc, selected);
                ZenmeNoState.OpenWeb(doc);
            } else {
                RhinoApp.WriteLine("AIR · AIR project list is not cached on this PC yet · opening AIRender V-World once to sync it.");
                ZenmeNoState.OpenWeb(doc);
                RhinoApp.WriteLine("AIR · when the AIR project list is visible in the browser, run AIR again.");
                return Result.Nothing;
            }
        } else {
            ZenmeNoState.OpenWeb(doc);
        }

        // Site setup runs only when no frame is stored; cancelling or failing it ends the command
        // before views sync or live mode starts.
        if (!ZenmeNoState.HasSiteFrame(doc)) {
            RhinoApp.WriteLine("AIR · site setup · pick site anchor and true north once.");
            var site = ZenmeNoSiteSetup.Run(doc);
            if (site != Result.Success) return site;
        }

        ZenmeNoNative.SyncViews(doc, true);
        // Live mode is only started here, never stopped; AIRLive is the command that toggles it.
        if (!ZenmeNoNativeLive.IsRunning) ZenmeNoNative.StartLive(doc);
        RhinoApp.WriteLine("AIR · " + ZenmeNoState.Status(doc));
        // A linked project with no model ids only gets a hint, and a dirty model is reported but
        // not published, which is left to AIRUpdate.
        if (ZenmeNoState.ModelIds(doc).Count == 0) {
            RhinoApp.WriteLine("AIR · project linked, but this 3dm has no local model source yet · run AIRModel once.");
        } else if (ZenmeNoState.IsModelDirty(doc)) {
            RhinoApp.WriteLine("AIR · MODEL CHANGED · use AIRUpdate when you want to refresh the web model.");
        }
        return Result.Success;
    }
}

public class ZenmeNoSetSiteCommand : Command {
    public override string EnglishName => "AIRSite";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => ZenmeNoSiteSetup.Run(doc);
}

public class ZenmeNoUpdateCommand : Command {
    public override string EnglishName => "AIRUpdate";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        if (!ZenmeNoAgentManager.EnsureRunning(out var agentError)) {
            RhinoApp.WriteLine("AIR · local agent unavailable · " + agentError);
            return Result.Failure;
        }

        if (string.IsNullOrWhiteSpace(ZenmeNoState.ProjectId(doc))) {
            RhinoApp.WriteLine("AIR · run AIR once to connect this project.");
            return Result.Nothing;
        }

        // Prints the synced count against all named views in the document, e.g. 3/5.
        var syncedViews = ZenmeNoNative.SyncViews(doc, true);
        RhinoApp.WriteLine($"AIR · SHARED VIEWS UPDATED · {syncedViews}/{doc.NamedViews.Count}");

        if (ZenmeNoState.ModelIds(doc).Count == 0) {
            RhinoApp.WriteLine("AIR · views synced · no model source · run AIRModel if you also want to publish a model.");
            RhinoApp.WriteLine("AIR · " + ZenmeNoState.Status(doc));
            return Result.Success;
        }

        RhinoApp.WriteLine("AIR · updating remembered model source · native C# · current selection ignored.");
        // Publishes the remembered object ids, not whatever is selected now.
        var result = ZenmeNoNative.UpdateModel(doc, false);
        RhinoApp.WriteLine("AIR · " + ZenmeNoState.Status(doc));
        return result ? Result.Success : Result.Failure;
    }
}

public class ZenmeNoSetModelCommand : Command {
    public override string EnglishName => "AIRModel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        using GetObject getter = new();
        getter.SetCommandPrompt("Select the objects that make up the AIR design model");
        getter.GeometryFilter = ObjectType.AnyObject;
        getter.SubObjectSelect = false;
        getter.GroupSelect = true;
        getter.EnablePreSelect(true, true);
        // Asks for at least one object with no upper limit, and accepts objects selected before
        // the command ran.
        getter.GetMultiple(1, 0);
        if (getter.CommandResult() != Result.Success) return getter.CommandResult();
        // Empty ids are dropped and duplicates, such as an object reached twice through a group,
        // are collapsed.
        var ids = Enumerable.Range(0, getter.ObjectCount)
            .Select(i => getter.Object(i).ObjectId)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        if (ids.Length == 0) return Result.Nothing;
        // The watcher is suppressed while the ids are saved, so this write isn't seen as a model
        // edit; the dirty flag is set explicitly instead.
        using (ZenmeNoModelWatcher.Suppress()) {
            ZenmeNoState.SaveModelIds(doc, ids, dirty: true);
        }
        doc.Modified = true;
        RhinoApp.WriteLine($"AIR · MODEL SOURCE SET · {ids.Length} objects · MODEL CHANGED");
        RhinoApp.WriteLine("AIR · run AIRUpdate when you want to send this model to the viewer.");
        return Result.Success;
    }
}

public class ZenmeNoStatusCommand : Command {
    public override string EnglishName => "AIRStatus";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        RhinoApp.WriteLine("AIR · " + ZenmeNoState.Status(doc));
        RhinoApp.WriteLine("AIR · server · " + ZenmeNoState.ServerUrl(doc));
        RhinoApp.WriteLine("AIR · site frame · " + (ZenmeNoState.HasSiteFrame(doc) ? "READY" : "NOT SET"));
        RhinoApp.WriteLine("AIR · live · " + (ZenmeNoNativeLive.IsRunning ? "ON · native" : "OFF"));
        return Result.Success;
    }
}

public class ZenmeNoLiveCommand : Command {
    public override string EnglishName => "AIRLive";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        if (!ZenmeNoAgentManager.EnsureRunning(out var agentError)) {
            RhinoApp.WriteLine("AIR · local agent unavailable · " + agentError);
            return Result.Failure;
        }

        // Read before toggling so the message can report the new state: running before means it is
        // now off.
        var wasRunning = ZenmeNoNativeLive.IsRunning;
        if (!ZenmeNoNative.ToggleLive(doc)) return Result.Failure;
        RhinoApp.WriteLine($"AIR · LIVE {(wasRunning ? "OFF" : "ON · native")}");
        return Result.Success;
    }
}

internal static class ZenmeNoAgentManager {
    /// <summary>
    /// A short timeout makes a dead agent fail the health probe quickly, since EnsureRunning can
    /// call it many times in its polling loop.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMilliseconds(700) };

    /// <summary>
    /// Returns true at once if a current agent answers. Otherwise it stops an outdated one,
    /// launches the executable found near the plugin and polls every 200 ms for up to 8 seconds, so
    /// the calling thread can block that long. The error is set only when it returns false.
    /// </summary>
    internal static bool EnsureRunning(out string? error) {
        error = null;
        if (IsHealthy(out var outdated)) return true;
        if (outdated) {
            StopExistingAgent();
            Thread.Sleep(350);
        }
        var executable = FindAgentExecutable();
        if (executable is null) {
            error = "ZenmeNoAgent.exe was not found next to the plugin.";
            return false;
        }
        try {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty,
            });
        } catch (Exception ex) {
            error = "could not start ZenmeNoAgent · " + ex.Message;
            return false;
        }

        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline) {
            Thread.Sleep(200);
            if (IsHealthy(out _)) return true;
        }
        error = "ZenmeNoAgent did not become ready on " + ZenmeNoState.DefaultServer;
        return false;
    }

    /// <summary>
    /// Healthy means a success response whose JSON has agent_api of at least 4 and a bundle_version
    /// equal to this assembly's major.minor.build. Any exception, including a timeout or bad JSON,
    /// gives not healthy and not outdated.
    /// </summary>
    private static bool IsHealthy(out bool outdated) {
        outdated = false;
        try {
            using var response = Client.GetAsync(ZenmeNoState.DefaultServer + "/api/health").GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return false;
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            var agentApi = doc.RootElement.TryGetProperty("agent_api", out var api) && api.TryGetInt32(out var parsedApi) ? parsedApi : 0;
            var bundleVersion = doc.RootElement.TryGetProperty("bundle_version", out var bundle) ? bundle.GetString() ?? string.Empty : string.Empty;
            var expected = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? string.Empty;
            outdated = agentApi < 4 || string.IsNullOrWhiteSpace(bundleVersion) || !string.Equals(bundleVersion, expected, StringComparison.OrdinalIgnoreCase);
            return !outdated;
        } catch {
            return false;
        }
    }

    private static void StopExistingAgent() {
        try {
            // The outer catch swallows a failure to list processes, so a failed stop doesn't
            // prevent the launch.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("ZenmeNoAgent")) {
                using (process) {
                    try {
                        // Kills the whole process tree for every process named ZenmeNoAgent.
                        // Per-process failures are ignored so the remaining ones still get
                        // stopped.
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(1500);
                    } catch {
                    }
                }
            }
        } catch {
        }
    }

    /// <summary>
    /// Checks three paths in order: next to the plugin assembly, then an agent subfolder, then a
    /// ZenmeNoAgent subfolder. The first file that exists is used.
    /// </summary>
    private static string? FindAgentExecutable() {
        var pluginDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // An assembly's Location can be empty, for example when it was loaded from bytes, and then
        // there is no folder to search.
        if (string.IsNullOrWhiteSpace(pluginDir)) return null;
        var candidates = new[] {
            Path.Combine(pluginDir, "ZenmeNoAgent.exe"),
            Path.Combine(pluginDir, "agent", "ZenmeNoAgent.exe"),
            Path.Combine(pluginDir, "ZenmeNoAgent", "ZenmeNoAgent.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }
}
