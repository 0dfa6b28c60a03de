// Stand-in for RhinoCommon's geometry (Rhino.Geometry): points, vectors, planes, 4x4 transforms,
// bounding boxes, and geometry objects that hold their points. Written for Parametric Blocks; not McNeel's code.
using System.Globalization;
using System.Text.Json.Nodes;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new(0, 0, 0);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static bool TryParse(string text, out Point3d point)
    {
        point = Origin;
        var parts = (text ?? "").Split(',');
        var values = new double[3];
        if (parts.Length < 2 || parts.Length > 3) return false;
        for (var i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
}

public struct Plane
{
    public Plane(Point3d origin, Vector3d x, Vector3d y, Vector3d z) { Origin = origin; XAxis = x; YAxis = y; ZAxis = z; }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
}

/// <summary>A 4x4 affine transform, row-major.</summary>
public struct Transform
{
    readonly double[] _m;

    Transform(double[] m) { _m = m; }

    /// <summary>
    /// A default Transform has a null array and acts as the identity here, whereas a default
    /// RhinoCommon Transform has every entry zero.
    /// </summary>
    double[] M => _m ?? Identity._m;

    public static Transform Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

    public static Transform Translation(Vector3d motion)
        => new(new double[] { 1, 0, 0, motion.X, 0, 1, 0, motion.Y, 0, 0, 1, motion.Z, 0, 0, 0, 1 });

    /// <summary>Rotation about an axis through a center (Rodrigues).</summary>
    public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
    {
        var l = axis.Length;
        double x = axis.X / l, y = axis.Y / l, z = axis.Z / l;
        double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
        var r = new Transform(new double[]
        {
            t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
            0, 0, 0, 1,
        });
        return Translation(center - Point3d.Origin) * r * Translation(Point3d.Origin - center);
    }

    public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis), factor, factor, factor);

    public static Transform Scale(Plane plane, double x, double y, double z)
    {
        var s = new Transform(new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });
        return Translation(plane.Origin - Point3d.Origin) * s * Translation(Point3d.Origin - plane.Origin);
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new double[16];
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                for (var k = 0; k < 4; k++)
                    m[i * 4 + j] += a.M[i * 4 + k] * b.M[k * 4 + j];
        return new Transform(m);
    }

    public Point3d Apply(Point3d p)
    {
        var m = M;
        return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
            m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
            m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }

    /// <summary>Gauss-Jordan inverse; false when the matrix is singular.</summary>
    public bool TryGetInverse(out Transform inverse)
    {
        var a = (double[])M.Clone();
        var inv = (double[])Identity.M.Clone();
        for (var col = 0; col < 4; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < 4; r++)
                if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
            if (Math.Abs(a[pivot * 4 + col]) < 1e-14) { inverse = Identity; return false; }
            for (var k = 0; k < 4; k++)
            {
                (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
            }
            var d = a[col * 4 + col];
            for (var k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
            for (var r = 0; r < 4; r++)
            {
                if (r == col) continue;
                var f = a[r * 4 + col];
                for (var k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; inv[r * 4 + k] -= f * inv[col * 4 + k]; }
            }
        }
        inverse = new Transform(inv);
        return true;
    }

    public override string ToString() => string.Join(",", M.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    public static Transform Parse(string text) => new(text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray());
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public static BoundingBox Empty => new(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public void Union(Point3d p) => Union(new BoundingBox(p, p));

    public override string ToString() => IsValid ? Min + " to " + Max : "empty";
}

/// <summary>Every geometry of the stand-in is a list of points of one kind.</summary>
public abstract class GeometryBase
{
    protected GeometryBase(IEnumerable<Point3d> points) { Points = points.ToList(); }

    public List<Point3d> Points { get; private set; }

    public abstract ObjectType ObjectType { get; }

    public GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy.Points = new List<Point3d>(Points);
        return copy;
    }

    /// <summary>
    /// Every geometry here is only its points, so each point is moved and the call always reports
    /// success, unlike RhinoCommon, where a transform can fail and return false.
    /// </summary>
    public bool Transform(Transform xform)
    {
        Points = Points.Select(xform.Apply).ToList();
        return true;
    }

    public BoundingBox GetBoundingBox(bool accurate)
    {
        // The accurate argument is ignored; the box spans just the stored points, and a geometry
        // with no points gives BoundingBox.Empty.
        var box = BoundingBox.Empty;
        foreach (var p in Points) box.Union(p);
        return box;
    }

    /// <summary>The geometry as text: its kind and its points.</summary>
    public string ToJSON(object options = null)
    {
        // The options argument is ignored; the text holds only the class name and the point
        // coordinates.
        var points = new JsonArray();
        foreach (var p in Points) points.Add(new JsonArray(p.X, p.Y, p.Z));
        return new JsonObject { ["type"] = GetType().Name, ["points"] = points }.ToJsonString();
    }

    public static GeometryBase FromJSON(string json)
    {
        var node = JsonNode.Parse(json)!;
        var points = node["points"]!.AsArray().Select(p => new Point3d((double)p![0]!, (double)p[1]!, (double)p[2]!)).ToList();
        return (string)node["type"]! switch
        {
            nameof(Point) => new Point(points[0]),
            nameof(LineCurve) => new LineCurve(points[0], points[1]),
            nameof(PolylineCurve) => new PolylineCurve(points),
            nameof(Mesh) => new Mesh(points),
            nameof(Brep) => new Brep(points),
            nameof(Extrusion) => new Extrusion(points),
            var t => throw new FormatException("unknown geometry " + t),
        };
    }
}

public class Point : GeometryBase
{
    public Point(Point3d location) : base(new[] { location }) { }
    public Point3d Location => Points[0];
    public override ObjectType ObjectType => ObjectType.Point;
}

public abstract class Curve : GeometryBase
{
    protected Curve(IEnumerable<Point3d> points) : base(points) { }
    public override ObjectType ObjectType => ObjectType.Curve;
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
}

public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
}

public class Mesh : GeometryBase
{
    /// <summary>
    /// Only vertices are kept; unlike a RhinoCommon mesh, there are no faces.
    /// </summary>
    public Mesh(IEnumerable<Point3d> vertices) : base(vertices) { }
    public override ObjectType ObjectType => ObjectType.Mesh;
}

public class Brep : GeometryBase
{
    /// <summary>
    /// A Brep here is only a list of vertices, with none of the faces, edges or trims of a
    /// RhinoCommon Brep.
    /// </summary>
    public Brep(IEnumerable<Point3d> vertices) : base(vertices) { }
    public override ObjectType ObjectType => ObjectType.Brep;
}

public class Extrusion : GeometryBase
{
    public Extrusion(IEnumerable<Point3d> vertices) : base(vertices) { }
    public override ObjectType ObjectType => ObjectType.Extrusion;
    public Brep ToBrep() => new(Points);
}
