/*
 * Watches Rhino object events (delete, undelete, replace, attribute change, before transform) and
 * marks the document's stored model dirty when an affected object id is one of the tracked model
 * ids. Delete and undelete arguments carry one ObjectId, which is checked directly. The other
 * three argument types are read by reflection over a fixed list of property names, collecting ids
 * from Guids, RhinoObjects and collections of them. Start and Stop attach and detach all handlers
 * once. Suppress raises a shared flag that makes every handler return early until its scope is
 * disposed.
 */
using System.Reflection;
using Rhino;
using Rhino.DocObjects;

namespace ZenmeNo;

internal static class ZenmeNoModelWatcher
{
    private static bool _started;
    /// <summary>
    /// While true, every handler returns at once, so edits made inside a Suppress scope leave the
    /// dirty flag as it was.
    /// </summary>
    private static bool _suppress;

    /// <summary>
    /// Meant for a using block. The flag is a single bool, so scopes do not nest: disposing any
    /// scope ends suppression even while another is still open.
    /// </summary>
    internal static IDisposable Suppress()
    {
        _suppress = true;
        return new SuppressionScope();
    }

    internal static void Start()
    {
        if (_started) return;
        _started = true;
        RhinoDoc.DeleteRhinoObject += OnObjectEvent;
        RhinoDoc.UndeleteRhinoObject += OnObjectEvent;
        RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
        RhinoDoc.ModifyObjectAttributes += OnModifyAttributes;
        RhinoDoc.BeforeTransformObjects += OnBeforeTransform;
    }

    internal static void Stop()
    {
        if (!_started) return;
        RhinoDoc.DeleteRhinoObject -= OnObjectEvent;
        RhinoDoc.UndeleteRhinoObject -= OnObjectEvent;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
        RhinoDoc.ModifyObjectAttributes -= OnModifyAttributes;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransform;
        _started = false;
    }

    private static void OnObjectEvent(object? sender, RhinoObjectEventArgs e)
    {
        if (_suppress) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        // ModelIds re-parses the stored id list from the document on each event.
        if (ZenmeNoState.ModelIds(doc).Contains(e.ObjectId))
            ZenmeNoState.MarkModelDirty(doc);
    }

    private static void OnReplaceObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (_suppress) return;
        MarkIfTracked(RhinoDoc.ActiveDoc, ExtractIds(e));
    }

    private static void OnModifyAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (_suppress) return;
        MarkIfTracked(RhinoDoc.ActiveDoc, ExtractIds(e));
    }

    private static void OnBeforeTransform(object? sender, RhinoTransformObjectsEventArgs e)
    {
        if (_suppress) return;
        MarkIfTracked(RhinoDoc.ActiveDoc, ExtractIds(e));
    }

    /// <summary>
    /// Returns early when nothing is tracked, so a document with no saved model is never marked
    /// dirty. Any stops at the first tracked id found.
    /// </summary>
    private static void MarkIfTracked(RhinoDoc? doc, IEnumerable<Guid> changedIds)
    {
        if (doc is null) return;
        var tracked = ZenmeNoState.ModelIds(doc);
        if (tracked.Count == 0) return;
        if (changedIds.Any(tracked.Contains))
            ZenmeNoState.MarkModelDirty(doc);
    }

    /// <summary>
    /// Skips property names the argument type lacks, and ignores a getter that throws, so one
    /// unreadable property does not lose the ids from the others. The set removes duplicates, such
    /// as the same id on both the old and new object of a replace.
    /// </summary>
    private static IEnumerable<Guid> ExtractIds(object eventArgs)
    {
        var ids = new HashSet<Guid>();
        if (eventArgs is null) return ids;
        var type = eventArgs.GetType();
        foreach (var name in new[]
        {
            "ObjectId", "ObjectIds", "RhinoObject", "RhinoObjects",
            "Objects", "OldRhinoObject", "NewRhinoObject", "OldObject", "NewObject",
        })
        {
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property is null) continue;
            object? value;
            try { value = property.GetValue(eventArgs); }
            catch { continue; }
            CollectIds(value, ids);
        }
        return ids;
    }

    /// <summary>
    /// Recurses: a Guid or a RhinoObject adds its id unless it is Guid.Empty, a collection is
    /// walked item by item, and any other value is ignored.
    /// </summary>
    private static void CollectIds(object? value, HashSet<Guid> ids)
    {
        if (value is null) return;
        if (value is Guid id)
        {
            if (id != Guid.Empty) ids.Add(id);
            return;
        }
        if (value is RhinoObject obj)
        {
            if (obj.Id != Guid.Empty) ids.Add(obj.Id);
            return;
        }
        // A string is itself IEnumerable of char, so it is excluded rather than walked.
        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            foreach (var item in enumerable)
                CollectIds(item, ids);
        }
    }

    private sealed class SuppressionScope : IDisposable
    {
        public void Dispose() => _suppress = false;
    }
}
