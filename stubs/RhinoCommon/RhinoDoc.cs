// Stand-in for Rhino 8's RhinoDoc (RhinoCommon): only the members the plug-in calls. A document
// is a JSON file (format in README), the stand-in's stand-in for a .3dm file.
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace Rhino;

public sealed class RhinoDoc
{
    private static readonly List<RhinoDoc> OpenDocuments = new();
    private static readonly JsonSerializerOptions FileFormat = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };
    private readonly DocumentFile _file;

    private RhinoDoc(string path, DocumentFile file)
    {
        _file = file;
        Path = System.IO.Path.GetFullPath(path);
        RuntimeSerialNumber = (uint)OpenDocuments.Count + 1;
        ModelUnitSystem = Enum.Parse<UnitSystem>(file.Units ?? nameof(UnitSystem.Millimeters), true);
        Strings = new StringTable(file.Strings ?? new());
        Objects = new ObjectTable(this);
        foreach (var o in file.Objects ?? new())
            Objects.Items.Add(new RhinoObject(o.Id, o.Vertices.Select(v => new Point3d(v[0], v[1], v[2])).ToArray(), o.Faces));
        foreach (var v in file.Views ?? new())
            NamedViews.Items.Add(new ViewInfo(v.Name, v.Viewport()));
        // The active view starts as the first named view, or a plain perspective without one.
        Views.ActiveView.ActiveViewport.Info = NamedViews.Count > 0
            ? NamedViews[0].Viewport
            : new ViewFile("Perspective", new[] { 100.0, -100, 100 }, new[] { 0.0, 0, 0 }, new[] { 0.0, 0, 1 },
                "perspective", new[] { -0.36, 0.36, -0.24, 0.24, 1, 10000 }, 50, 1.5).Viewport();
    }

    public static RhinoDoc? ActiveDoc { get; private set; }

    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
    public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;

    public uint RuntimeSerialNumber { get; }
    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public bool Modified { get; set; }
    public UnitSystem ModelUnitSystem { get; }
    public StringTable Strings { get; }
    public NamedViewTable NamedViews { get; } = new();
    public ObjectTable Objects { get; }
    public ViewTable Views { get; } = new();

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
        => OpenDocuments.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

    /// <summary>Writes the selected objects' meshes as GLB, coordinates as they stand, Rhino Z up turned into glTF's Y up.</summary>
    public bool ExportSelected(string path)
    {
        var selected = Objects.GetSelectedObjects(false, false).ToArray();
        if (selected.Length == 0) return false;
        var model = ModelRoot.CreateModel();
        var mesh = model.CreateMesh("model");
        foreach (var obj in selected)
        {
            var positions = model.CreateAccessor();
            positions.SetVertexData(model.UseBufferView(new byte[obj.Vertices.Length * 12]), 0, obj.Vertices.Length, new AttributeFormat(DimensionType.VEC3));
            var points = positions.AsVector3Array();
            for (var i = 0; i < obj.Vertices.Length; i++)
                points[i] = new Vector3((float)obj.Vertices[i].X, (float)obj.Vertices[i].Z, (float)-obj.Vertices[i].Y);
            positions.UpdateBounds();
            // Each face is a fan of triangles around its first corner.
            var triangles = obj.Faces.SelectMany(f => Enumerable.Range(1, f.Length - 2).SelectMany(k => new[] { f[0], f[k], f[k + 1] })).ToArray();
            var indices = model.CreateAccessor();
            indices.SetIndexData(model.UseBufferView(new byte[triangles.Length * 4]), 0, triangles.Length, IndexEncodingType.UNSIGNED_INT);
            var corners = indices.AsIndicesArray();
            for (var i = 0; i < triangles.Length; i++) corners[i] = (uint)triangles[i];
            var primitive = mesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", positions);
            primitive.SetIndexAccessor(indices);
        }
        model.UseScene("Default").CreateNode("model").Mesh = mesh;
        // The file is always written as binary glTF, whatever extension the path has, whereas
        // Rhino's ExportSelected picks the export format from the path's extension.
        model.SaveGLB(path);
        return true;
    }

    /// <summary>Opens a document file, new and empty when the file is missing; it becomes ActiveDoc.</summary>
    internal static RhinoDoc Open(string path)
    {
        var file = File.Exists(path)
            ? JsonSerializer.Deserialize<DocumentFile>(File.ReadAllText(path), FileFormat)!
            : new DocumentFile(null, null, null, null);
        var doc = new RhinoDoc(path, file);
        OpenDocuments.Add(doc);
        return ActiveDoc = doc;
    }

    internal void Save()
    {
        var objects = Objects.Items.Select(o => new ObjectFile(o.Id, o.Vertices.Select(p => new[] { p.X, p.Y, p.Z }).ToArray(), o.Faces)).ToList();
        var file = _file with { Units = ModelUnitSystem.ToString(), Objects = objects, Strings = Strings.Sections };
        File.WriteAllText(Path, JsonSerializer.Serialize(file, FileFormat));
        Modified = false;
    }

    internal static void RaiseDelete(RhinoDoc doc, RhinoObject obj)
        => DeleteRhinoObject?.Invoke(doc, new RhinoObjectEventArgs(obj.Id));

    internal static void RaiseReplace(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        => ReplaceRhinoObject?.Invoke(doc, new RhinoReplaceObjectEventArgs(oldObject, newObject));

    internal static void RaiseBeforeTransform(RhinoDoc doc, RhinoObject obj)
        => BeforeTransformObjects?.Invoke(doc, new RhinoTransformObjectsEventArgs(new[] { obj }));

    private sealed record DocumentFile(string? Units, List<ObjectFile>? Objects, List<ViewFile>? Views, Dictionary<string, Dictionary<string, string>>? Strings);

    private sealed record ObjectFile(Guid Id, double[][] Vertices, int[][] Faces);

    private sealed record ViewFile(string Name, double[] Camera, double[] Target, double[] Up, string Projection, double[] Frustum, double Lens, double Aspect)
    {
        internal ViewportInfo Viewport() => new(Point(Camera), Point(Target), new Vector3d(Up[0], Up[1], Up[2]), Projection, Frustum, Lens, Aspect);

        private static Point3d Point(double[] xyz) => new(xyz[0], xyz[1], xyz[2]);
    }
}
