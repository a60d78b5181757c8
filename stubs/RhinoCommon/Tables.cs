// Stand-in for Rhino 8's document tables (RhinoCommon): only the members the plug-in calls.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

/// <summary>Document strings by section and key; saved with the document.</summary>
public sealed class StringTable
{
    internal StringTable(Dictionary<string, Dictionary<string, string>> sections) => Sections = sections;

    internal Dictionary<string, Dictionary<string, string>> Sections { get; }

    public string? GetValue(string section, string entry)
        => Sections.TryGetValue(section, out var entries) && entries.TryGetValue(entry, out var value) ? value : null;

    public void SetString(string section, string entry, string value)
    {
        if (!Sections.TryGetValue(section, out var entries)) Sections[section] = entries = new();
        entries[entry] = value;
    }
}

public sealed class NamedViewTable
{
    internal List<ViewInfo> Items { get; } = new();

    public int Count => Items.Count;

    public ViewInfo this[int index] => Items[index];
}

public sealed class ViewTable
{
    public RhinoView ActiveView { get; } = new();

    /// <summary>Nothing is drawn in the stand-in.</summary>
    public void Redraw() { }
}

public sealed class ObjectTable
{
    private readonly RhinoDoc _doc;

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    internal List<RhinoObject> Items { get; } = new();

    public RhinoObject? FindId(Guid id) => Items.FirstOrDefault(o => o.Id == id);

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        => Items.Where(o => o.Selected).ToArray();

    public void UnselectAll() => Items.ForEach(o => o.Selected = false);

    public bool Select(Guid id, bool select)
    {
        if (FindId(id) is not { } obj) return false;
        obj.Selected = select;
        return true;
    }

    public bool Delete(Guid id, bool quiet)
    {
        if (FindId(id) is not { } obj) return false;
        Items.Remove(obj);
        obj.IsDeleted = true;
        RhinoDoc.RaiseDelete(_doc, obj);
        return true;
    }

    /// <summary>
    /// Moves the object's vertices; with deleteOriginal the object is replaced under its own id,
    /// otherwise a transformed copy is added under a new id. Returns the result's id.
    /// </summary>
    public Guid Transform(Guid id, Transform xform, bool deleteOriginal)
    {
        if (FindId(id) is not { } obj) return Guid.Empty;
        var result = new RhinoObject(deleteOriginal ? id : Guid.NewGuid(), obj.Vertices.Select(p => xform * p).ToArray(), obj.Faces);
        if (!deleteOriginal)
        {
            Items.Add(result);
            return result.Id;
        }
        Items[Items.IndexOf(obj)] = result;
        RhinoDoc.RaiseReplace(_doc, obj, result);
        return id;
    }
}
