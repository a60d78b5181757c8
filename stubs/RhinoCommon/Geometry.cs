// Stand-in for Rhino 8's Rhino.Geometry (RhinoCommon): only the members the plug-in calls.
namespace Rhino.Geometry;

public record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => new(0, 0, 0);

    public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

public record struct Vector3d(double X, double Y, double Z)
{
    public Vector3d(Vector3d other) : this(other.X, other.Y, other.Z) { }

    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    /// <summary>Dot product.</summary>
    public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>Scales to length 1; false, unchanged, for a zero or non-finite vector.</summary>
    public bool Unitize()
    {
        var length = Math.Sqrt(Multiply(this, this));
        if (!(length > 1e-12) || !double.IsFinite(length)) return false;
        X /= length;
        Y /= length;
        Z /= length;
        return true;
    }
}

/// <summary>4x4 matrix, row-major: M03, M13, M23 hold the translation.</summary>
public struct Transform
{
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

    public static Point3d operator *(Transform t, Point3d p)
    {
        var w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
        return new Point3d(
            (t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
            (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
            (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
    }
}
