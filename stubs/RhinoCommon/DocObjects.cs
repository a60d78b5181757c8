// Stand-in for Rhino 8's Rhino.DocObjects and Rhino.Display (RhinoCommon): only the members the
// plug-in calls. Every object is a mesh (vertices and faces), as the stand-in's document file holds.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    using Rhino.Display;

    /// <summary>
    /// Only AnyObject is declared here, and its value is 0, whereas RhinoCommon's ObjectType is a
    /// flags enum with many members in which AnyObject has every bit set.
    /// </summary>
    public enum ObjectType { AnyObject }

    public sealed class RhinoObject
    {
        internal RhinoObject(Guid id, Point3d[] vertices, int[][] faces)
        {
            Id = id;
            Vertices = vertices;
            Faces = faces;
        }

        public Guid Id { get; }
        public bool IsDeleted { get; internal set; }
        internal Point3d[] Vertices { get; }
        internal int[][] Faces { get; }
        internal bool Selected { get; set; }
    }

    public sealed class ObjRef
    {
        internal ObjRef(Guid objectId) => ObjectId = objectId;

        public Guid ObjectId { get; }
    }

    public sealed class ViewInfo
    {
        internal ViewInfo(string name, ViewportInfo viewport)
        {
            Name = name;
            Viewport = viewport;
        }

        public string Name { get; }
        public ViewportInfo Viewport { get; }
    }

    /// <summary>A camera: location, target, up, projection, frustum, lens and screen aspect; never changed once made.</summary>
    public sealed class ViewportInfo
    {
        private readonly string _projection;
        private readonly double[] _frustum;

        public ViewportInfo(RhinoViewport viewport) : this(viewport.Info) { }

        private ViewportInfo(ViewportInfo other)
            : this(other.CameraLocation, other.TargetPoint, other.CameraUp, other._projection, other._frustum,
                other.Camera35mmLensLength, other.ScreenPortAspect) { }

        internal ViewportInfo(Point3d camera, Point3d target, Vector3d up, string projection, double[] frustum, double lens, double aspect)
        {
            CameraLocation = camera;
            TargetPoint = target;
            CameraUp = up;
            _projection = projection;
            _frustum = frustum;
            Camera35mmLensLength = lens;
            ScreenPortAspect = aspect;
        }

        public Point3d CameraLocation { get; }
        public Point3d TargetPoint { get; }
        public Vector3d CameraDirection => TargetPoint - CameraLocation;
        public Vector3d CameraUp { get; }
        public bool IsParallelProjection => _projection == "parallel";
        public bool IsTwoPointPerspectiveProjection => _projection == "two_point";
        public bool IsFrustumLeftRightSymmetric => _frustum[0] == -_frustum[1];
        public bool IsFrustumTopBottomSymmetric => _frustum[2] == -_frustum[3];
        public double ScreenPortAspect { get; }
        public double Camera35mmLensLength { get; }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)
        {
            (left, right, bottom, top, near, far) = (_frustum[0], _frustum[1], _frustum[2], _frustum[3], _frustum[4], _frustum[5]);
            return near > 0 && far > near;
        }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(Guid objectId) => ObjectId = objectId;

        public Guid ObjectId { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
        {
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }

        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    /// <summary>Declared for the plug-in's watcher; the stand-in's host has no command that raises it.</summary>
    public class RhinoModifyObjectAttributesEventArgs : EventArgs { }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects) => Objects = objects;

        public RhinoObject[] Objects { get; }
    }
}

namespace Rhino.Display
{
    using Rhino.DocObjects;

    public sealed class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new();
    }

    public sealed class RhinoViewport
    {
        internal ViewportInfo Info { get; set; } = null!;

        public Point3d CameraTarget => Info.TargetPoint;
    }
}
