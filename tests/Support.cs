using System.Diagnostics;
using System.Text.Json.Nodes;
using Rhino;
using Xunit;

// The plug-in and the Rhino stand-in keep static state (active document, events, live view).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeNo.Tests;

/// <summary>
/// A document opened in the Rhino stand-in's host with the plug-in loaded as Rhino loads it;
/// prompts are answered from the given lines. The plug-in is shut down on dispose.
/// </summary>
internal sealed class Session : IDisposable
{
    internal const string Tracked = "a1000000-0000-0000-0000-000000000001";
    internal const string Untracked = "a1000000-0000-0000-0000-000000000002";

    /// <summary>Linked to project p1, anchor (1000, 2000, 0), true north along +X, Tracked as the model.</summary>
    internal const string Linked = $$"""
        { "project_id": "p1", "anchor_x": "1000", "anchor_y": "2000", "anchor_z": "0", "north_x": "1", "north_y": "0",
          "north_z": "0.0", "model_object_ids": "{{Tracked}}", "model_dirty": "0" }
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("zenmeno").FullName;
    private readonly StringWriter _output = new();

    /// <summary>
    /// Millimetres; with the Linked frame the Street camera sits at ENU (5, 0, 1.5) m and the
    /// Aerial camera at (0, 10, 20) m.
    /// </summary>
    internal Session(string strings = "{}", string answers = "")
    {
        var path = Path.Combine(_folder, "doc.json");
        File.WriteAllText(path, $$"""
            { "units": "Millimeters",
              "objects": [
                { "id": "{{Tracked}}", "vertices": [[2000,2000,0],[1000,1000,500],[1000,2000,0]], "faces": [[0,1,2]] },
                { "id": "{{Untracked}}", "vertices": [[0,0,0],[1,0,0],[0,1,0]], "faces": [[0,1,2]] } ],
              "views": [
                { "name": "Street", "camera": [1000,-3000,1500], "target": [1000,2000,1500], "up": [0,0,1],
                  "projection": "perspective", "frustum": [-36,36,-24,24,100,100000], "lens": 50, "aspect": 1.5 },
                { "name": "Aerial", "camera": [11000,2000,20000], "target": [1000,2000,0], "up": [0,0,1],
                  "projection": "parallel", "frustum": [-5000,5000,-3000,3000,100,100000], "lens": 50, "aspect": 1.5 } ],
              "strings": { "V.AIR": {{strings}} } }
            """);
        Host = new RhinoHost(path, new StringReader(answers), _output);
        Host.Load(typeof(ZenmeNoPlugin).Assembly);
    }

    internal RhinoHost Host { get; }
    internal string Output => _output.ToString();

    internal string? Value(string key) => Host.Document.Strings.GetValue("V.AIR", key);

    public void Dispose()
    {
        Host.Shutdown();
        Directory.Delete(_folder, true);
    }

    /// <summary>Repeats step and checks until the condition holds, for up to ten seconds.</summary>
    internal static bool Until(Func<bool> condition, Action? step = null)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(50))
        {
            step?.Invoke();
            if (condition()) return true;
        }
        return false;
    }

    /// <summary>A view payload's camera_enu_m, rounded; null while the file is missing or half written.</summary>
    internal static double[]? Camera(string file)
    {
        try { return Camera(JsonNode.Parse(File.ReadAllText(file))); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return null; }
    }

    internal static double[] Camera(JsonNode? payload)
        => payload!["view"]!["camera_enu_m"]!.AsArray().Select(v => Math.Round((double)v!, 6)).ToArray();
}

/// <summary>The agent stand-in on a temporary data folder, started beside the plug-in and ended by its process id.</summary>
internal sealed class Agent : IDisposable
{
    private readonly Process _process;

    internal Agent(string? projectCache = null)
    {
        if (projectCache is not null) File.WriteAllText(Path.Combine(Data, "projects.json"), projectCache);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZenmeNoAgent.exe")) { UseShellExecute = false };
        start.Environment["ZENMENO_AGENT_DATA"] = Data;
        _process = Process.Start(start)!;
        using var client = new HttpClient();
        Assert.True(Session.Until(() =>
        {
            try { return client.GetAsync("http://127.0.0.1:8787/api/health").Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        }), "the agent did not answer");
        // An agent left running elsewhere would answer in its place while this one failed to bind.
        Assert.False(_process.HasExited, "port 8787 is held by another process");
    }

    internal string Data { get; } = Directory.CreateTempSubdirectory("zenmeno-agent").FullName;

    internal string Project(string file) => Path.Combine(Data, "projects", "p1", file);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Data, true);
    }
}
