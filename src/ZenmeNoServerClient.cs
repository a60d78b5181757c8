/*
 * Queries the server's bridge endpoints synchronously through one shared HttpClient and turns the
 * JSON replies into project references. Each Try method returns false only when the request or
 * parsing throws, with the message in error. A well-formed reply lacking the expected fields
 * returns true with no project or an empty list. TryFindMatchingProject uses the project list to
 * pick the one matching the stored project name or the file name.
 */
using System.Net.Http;
using System.Text.Json;
using Rhino;

namespace ZenmeNo;

internal static class ZenmeNoServerClient
{
    /// <summary>
    /// The 3 s timeout bounds how long each blocking call stalls the calling thread.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(3) };

    internal static bool TryGetBridgeProject(RhinoDoc doc, out ZenmeNoProjectRef? project, out string? error)
    {
        project = null;
        error = null;
        try
        {
            var server = ZenmeNoState.ServerUrl(doc);
            // Blocks on the request. A non-success status makes GetStringAsync throw, which ends
            // in a false return.
            var json = Client.GetStringAsync(server + "/api/bridge/project").GetAwaiter().GetResult();
            using var response = JsonDocument.Parse(json);
            if (!response.RootElement.TryGetProperty("project", out var item)
                || item.ValueKind != JsonValueKind.Object)
            {
                return true;
            }
            if (!item.TryGetProperty("id", out var idValue)) return true;
            // GetString throws when id is a number or object, so such a reply returns false rather
            // than true.
            var id = idValue.GetString();
            if (string.IsNullOrWhiteSpace(id)) return true;
            // The name falls back to the id when it is missing, not a string, or blank.
            var name = item.TryGetProperty("name", out var nameValue)
                && nameValue.ValueKind == JsonValueKind.String
                ? nameValue.GetString()
                : id;
            var projectCode = item.TryGetProperty("project_code", out var codeValue)
                && codeValue.ValueKind == JsonValueKind.String
                ? codeValue.GetString()
                : null;
            project = new ZenmeNoProjectRef(id, string.IsNullOrWhiteSpace(name) ? id : name, projectCode);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    internal static bool TryGetProjects(RhinoDoc doc, out List<ZenmeNoProjectRef> projects, out string? error)
    {
        projects = new List<ZenmeNoProjectRef>();
        error = null;
        try
        {
            var server = ZenmeNoState.ServerUrl(doc);
            var json = Client.GetStringAsync(server + "/api/bridge/projects").GetAwaiter().GetResult();
            using var response = JsonDocument.Parse(json);
            if (!response.RootElement.TryGetProperty("projects", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return true;
            }
            foreach (var item in items.EnumerateArray())
            {
                if (!item.TryGetProperty("id", out var idValue)) continue;
                // A non-string id in any item throws here, so the whole call returns false and the
                // list gathered so far is discarded.
                var id = idValue.GetString();
                if (string.IsNullOrWhiteSpace(id)) continue;
                var name = item.TryGetProperty("name", out var nameValue) && nameValue.ValueKind == JsonValueKind.String
                    ? nameValue.GetString()
                    : id;
                var projectCode = item.TryGetProperty("project_code", out var codeValue)
                    && codeValue.ValueKind == JsonValueKind.String
                    ? codeValue.GetString()
                    : null;
                projects.Add(new ZenmeNoProjectRef(id, string.IsNullOrWhiteSpace(name) ? id : name!, projectCode));
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Tries the stored project_name first, then the file name without extension, each compared
    /// case-insensitively with both id and name. A key wins only when exactly one project matches
    /// it, so two projects named "Tower" fall through to the file name. Returns false both when the
    /// lookup fails (error set) and when nothing matches (error null).
    /// </summary>
    internal static bool TryFindMatchingProject(RhinoDoc doc, out ZenmeNoProjectRef? match, out string? error)
    {
        match = null;
        if (!TryGetProjects(doc, out var projects, out error)) return false;

        var storedName = ZenmeNoState.Get(doc, "project_name");
        var filename = !string.IsNullOrWhiteSpace(doc.Path)
            ? Path.GetFileNameWithoutExtension(doc.Path)
            : Path.GetFileNameWithoutExtension(doc.Name ?? string.Empty);
        foreach (var key in new[] { storedName, filename })
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            var exact = projects.Where(p =>
                string.Equals(p.Id, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (exact.Length == 1)
            {
                match = exact[0];
                return true;
            }
        }
        return false;
    }
}
