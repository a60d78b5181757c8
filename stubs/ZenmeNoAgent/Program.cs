// Stand-in for the ZenmeNo local agent, which can't be had here: serves on 127.0.0.1:8787 exactly
// the endpoints the plug-in's commands call, and keeps what it receives in its data folder
// (ZENMENO_AGENT_DATA, else "data" beside this executable). Prints nothing.
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

var dataFolder = Environment.GetEnvironmentVariable("ZENMENO_AGENT_DATA") is { Length: > 0 } configured
    ? configured
    : Path.Combine(AppContext.BaseDirectory, "data");
var bundleVersion = Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:8787/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    try
    {
        Handle(context.Request, context.Response);
    }
    catch (Exception ex)
    {
        Reply(context.Response, 500, new JsonObject { ["error"] = ex.Message });
    }
    context.Response.Close();
}

void Handle(HttpListenerRequest request, HttpListenerResponse response)
{
    var route = (request.HttpMethod, request.Url!.AbsolutePath.TrimEnd('/'));
    if (route == ("GET", "/api/health"))
    {
        Reply(response, 200, new JsonObject { ["agent_api"] = 4, ["bundle_version"] = bundleVersion });
        return;
    }
    if (route == ("GET", "/api/bridge/projects"))
    {
        // The project-list cache; no file gives an empty list.
        var cache = Path.Combine(dataFolder, "projects.json");
        var projects = File.Exists(cache) ? JsonNode.Parse(File.ReadAllText(cache))?["projects"]?.DeepClone() : null;
        Reply(response, 200, new JsonObject { ["projects"] = projects ?? new JsonArray() });
        return;
    }
    // /api/projects/{id}/{action}: each upload is kept as one file under projects/{id}/.
    var parts = route.Item2.Split('/');
    var file = parts.Length == 5 && parts[1] == "api" && parts[2] == "projects"
        ? (route.HttpMethod, parts[4]) switch
        {
            ("PUT", "views") => "views.json",
            ("PUT", "model.glb") => "model.glb",
            ("POST", "live-view") => "live-view.json",
            ("POST", "rhino-heartbeat") => "heartbeat.json",
            _ => null,
        }
        : null;
    if (file is null)
    {
        Reply(response, 404, new JsonObject { ["error"] = "not found" });
        return;
    }
    using var body = new MemoryStream();
    request.InputStream.CopyTo(body);
    var bytes = body.ToArray();
    if (file == "heartbeat.json")
    {
        var heartbeat = JsonNode.Parse(bytes)!.AsObject();
        heartbeat["received_at"] = DateTime.UtcNow.ToString("O");
        bytes = Encoding.UTF8.GetBytes(heartbeat.ToJsonString());
    }
    var folder = Path.Combine(dataFolder, "projects", Uri.UnescapeDataString(parts[3]));
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(Path.Combine(folder, file), bytes);
    Reply(response, 200, new JsonObject { ["ok"] = true });
}

static void Reply(HttpListenerResponse response, int status, JsonNode body)
{
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.OutputStream.Write(bytes);
}
