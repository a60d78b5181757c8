/*
 * Reads and writes the plug-in's settings as strings in the document's string table under the
 * "V.AIR" section: site frame, project link, server URL, tracked model ids and dirty flag. The
 * model watcher uses ModelIds and MarkModelDirty, while the live sender and server client use
 * ProjectId and ServerUrl. Numbers are stored as invariant-culture round-trip strings and ids as a
 * semicolon-joined list, re-parsed on every read.
 */
using System.Diagnostics;
using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace ZenmeNo;

/// <summary>Persistent V.AIR state inside the Rhino document (section "V.AIR").</summary>
internal static class ZenmeNoState
{
    internal const string Section = "V.AIR";
    internal const string DefaultServer = "http://127.0.0.1:8787";
    internal const string ModelIdsKey = "model_object_ids";
    internal const string ModelDirtyKey = "model_dirty";

    internal static string Get(RhinoDoc doc, string key)
        => doc.Strings.GetValue(Section, key);

    internal static void Set(RhinoDoc doc, string key, string value)
        => doc.Strings.SetString(Section, key, value);

    /// <summary>
    /// All five keys must be non-blank; north_z is not checked because SaveSiteFrame always writes
    /// "0.0".
    /// </summary>
    internal static bool HasSiteFrame(RhinoDoc doc)
        => new[] { "anchor_x", "anchor_y", "anchor_z", "north_x", "north_y" }
            .All(k => !string.IsNullOrWhiteSpace(Get(doc, k)));

    internal static void SaveSiteFrame(RhinoDoc doc, Point3d anchor, Vector3d north)
    {
        // Enforce the contract: true north is horizontal -> drop the Z component.
        north = new Vector3d(north.X, north.Y, 0);
        // A vertical or zero north cannot be unitized, so it throws before any key is written. For
        // example, (3,4,5) is flattened to (3,4,0) and stored as (0.6,0.8,0).
        if (!north.Unitize())
            throw new ArgumentException("True north direction is invalid.", nameof(north));

        Set(doc, "anchor_x", anchor.X.ToString("R", CultureInfo.InvariantCulture));
        Set(doc, "anchor_y", anchor.Y.ToString("R", CultureInfo.InvariantCulture));
        Set(doc, "anchor_z", anchor.Z.ToString("R", CultureInfo.InvariantCulture));
        Set(doc, "north_x", north.X.ToString("R", CultureInfo.InvariantCulture));
        Set(doc, "north_y", north.Y.ToString("R", CultureInfo.InvariantCulture));
        Set(doc, "north_z", "0.0");
        doc.Modified = true;
    }

    internal static bool TryRelinkExistingProject(RhinoDoc doc, out string message)
    {
        message = string.Empty;
        if (!ZenmeNoServerClient.TryFindMatchingProject(doc, out var project, out var lookupError) || project is null)
        {
            if (!string.IsNullOrWhiteSpace(lookupError))
                message = "existing project lookup unavailable: " + lookupError;
            return false;
        }
        Set(doc, "project_id", project.Id);
        Set(doc, "project_name", project.Name);
        // Writes back the normalized URL, so an invalid or port-8080 loopback value is replaced by
        // the default.
        Set(doc, "server_url", ServerUrl(doc));
        doc.Modified = true;
        message = $"reconnected existing project · {project.Name} ({project.Id})";
        return true;
    }

    /// <summary>
    /// Returns an empty set for a missing or blank value and skips unparsable parts, so
    /// "a;;&lt;guid&gt;" yields one id.
    /// </summary>
    internal static HashSet<Guid> ModelIds(RhinoDoc doc)
    {
        var ids = new HashSet<Guid>();
        var raw = Get(doc, ModelIdsKey);
        if (string.IsNullOrWhiteSpace(raw)) return ids;
        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Guid.TryParse(part, out var id)) ids.Add(id);
        }
        return ids;
    }

    internal static void SaveModelIds(RhinoDoc doc, IEnumerable<Guid> ids, bool dirty = true)
    {
        // Drops Guid.Empty and duplicates; dirty defaults to true.
        var unique = ids.Where(id => id != Guid.Empty).Distinct().ToArray();
        Set(doc, ModelIdsKey, string.Join(";", unique));
        Set(doc, ModelDirtyKey, dirty ? "1" : "0");
    }

    internal static bool IsModelDirty(RhinoDoc doc)
        => string.Equals(Get(doc, ModelDirtyKey), "1", StringComparison.Ordinal);

    internal static void MarkModelDirty(RhinoDoc doc)
    {
        // Only a document with tracked ids can become dirty. The console message is printed only
        // on the clean-to-dirty change, so repeated events log once.
        if (ModelIds(doc).Count == 0) return;
        if (!IsModelDirty(doc))
        {
            Set(doc, ModelDirtyKey, "1");
            RhinoApp.WriteLine("AIR · MODEL CHANGED · run AIRUpdate when ready.");
        }
    }

    internal static string ServerUrl(RhinoDoc doc)
    {
        var value = (Get(doc, "server_url") ?? string.Empty).Trim().TrimEnd('/');
        if (string.Equals(value, "http://127.0.0.1:8080", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "http://localhost:8080", StringComparison.OrdinalIgnoreCase))
            return DefaultServer;
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return DefaultServer;
        return value;
    }

    internal static string ProjectId(RhinoDoc doc) => Get(doc, "project_id");

    internal static string Status(RhinoDoc doc)
    {
        var project = ProjectId(doc);
        if (string.IsNullOrWhiteSpace(project)) return "NOT SET UP";
        var count = ModelIds(doc).Count;
        // For example, "p1 · MODEL CHANGED · 12 objects".
        var modelState = count == 0 ? "MODEL NOT SET" : IsModelDirty(doc) ? "MODEL CHANGED" : "MODEL ✓";
        return $"{project} · {modelState} · {count} objects";
    }

    internal static void OpenWeb(RhinoDoc doc)
    {
        var project = ProjectId(doc);
        var url = "https://render.designhub.example/vworld";
        if (!string.IsNullOrWhiteSpace(project))
            url += "?project=" + Uri.EscapeDataString(project);
        try
        {
            // Shell execute opens the URL in the default browser; any failure is only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("AIR · could not open browser: " + ex.Message);
        }
    }
}
