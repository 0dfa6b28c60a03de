// Stand-in for Grasshopper's data types (Grasshopper.Kernel.Types, Data) and GH_Convert.
// Written for Parametric Blocks; not McNeel's code.
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }
        bool CastFrom(object source);
        IGH_Goo Duplicate();
        /// <summary>The value in the archive's text form.</summary>
        string Write();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        GeometryBase Geometry { get; }
        IGH_GeometricGoo Transform(Transform xform);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }
        public T Value { get; set; }
        public abstract string TypeName { get; }
        public abstract bool CastFrom(object source);
        /// <summary>
        /// The copy is shallow, so a geometric goo's duplicate shares the same geometry object as
        /// the original. Grasshopper's geometry types copy their geometry when duplicated.
        /// </summary>
        public IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public virtual string Write() => Convert.ToString(Value, CultureInfo.InvariantCulture);
        public override string ToString() => Write();

        protected static object Unwrap(object source) => source switch
        {
            GH_Number n => n.Value,
            GH_Integer i => i.Value,
            GH_Boolean b => b.Value,
            GH_String s => s.Value,
            IGH_GeometricGoo g => g.Geometry,
            _ => source,
        };
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public override string Write() => Value.ToString("R", CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            try { Value = Convert.ToDouble(Unwrap(source), CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException or InvalidCastException) { return false; }
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";

        public override bool CastFrom(object source)
        {
            try { Value = (int)Math.Round(Convert.ToDouble(Unwrap(source), CultureInfo.InvariantCulture)); return true; }
            catch (Exception e) when (e is FormatException or InvalidCastException) { return false; }
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        public override string Write() => Value ? "true" : "false";

        public override bool CastFrom(object source)
        {
            var v = Unwrap(source);
            if (v is string s)
            {
                if (!bool.TryParse(s, out var b)) return false;
                Value = b;
                return true;
            }
            try { Value = Convert.ToBoolean(v, CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException or InvalidCastException) { return false; }
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";

        public override bool CastFrom(object source)
        {
            var v = Unwrap(source);
            if (v is null or GeometryBase) return false;
            Value = v is double d ? d.ToString(CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            return true;
        }
    }

    /// <summary>Geometry goo: holds one Rhino geometry of its kind.</summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : GeometryBase
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public virtual GeometryBase Geometry => Value;
        public override string Write() => Geometry.ToJSON();

        public override bool CastFrom(object source)
        {
            var v = Unwrap(source);
            if (v is string json) { try { v = GeometryBase.FromJSON(json); } catch (Exception) { return false; } }
            if (v is not T t) return false;
            Value = (T)t.Duplicate();
            return true;
        }

        public IGH_GeometricGoo Transform(Transform xform)
        {
            var copy = (GH_GeometricGoo<T>)Duplicate();
            copy.Value = (T)Value.Duplicate();
            copy.Value.Transform(xform);
            return copy;
        }
    }

    public class GH_Point : GH_GeometricGoo<Point>
    {
        public GH_Point() { }
        public GH_Point(Point3d location) : base(new Point(location)) { }
        public override string TypeName => "Point";
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve curve) : base(curve) { }
        public override string TypeName => "Curve";
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep brep) : base(brep) { }
        public override string TypeName => "Brep";

        public override bool CastFrom(object source) => Unwrap(source) is Extrusion e ? base.CastFrom(e.ToBrep()) : base.CastFrom(source);
    }

    public class GH_Surface : GH_Brep
    {
        public GH_Surface() { }
        public GH_Surface(Brep brep) : base(brep) { }
        public override string TypeName => "Surface";
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
        public override string TypeName => "Mesh";
    }

    /// <summary>Geometry kinds the stand-in only names; nothing converts to them.</summary>
    public class GH_Plane : GH_Goo<Plane>
    {
        public override string TypeName => "Plane";
        public override bool CastFrom(object source) => false;
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public override string TypeName => "Vector";
        public override bool CastFrom(object source) => false;
    }

    public class GH_Box : GH_Goo<BoundingBox>
    {
        public override string TypeName => "Box";
        public override bool CastFrom(object source) => false;
    }
}

namespace Grasshopper.Kernel.Data
{
    using Grasshopper.Kernel.Types;

    public interface IGH_Structure
    {
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>
    /// Items are kept as one flat list with no branches or paths, unlike Grasshopper's data tree,
    /// which files items under paths. AllData here returns the stored items in the order they were
    /// appended.
    /// </summary>
    public class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
    {
        readonly List<T> _items = new();
        public void Append(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => _items.Where(i => !skipNulls || i != null).ToList();
    }
}

namespace Grasshopper.Kernel
{
    using Grasshopper.Kernel.Types;

    public enum GH_Conversion { Primary, Secondary, Both }

    public static class GH_Convert
    {
        public static GeometryBase ToGeometryBase(object data) => data switch
        {
            IGH_GeometricGoo goo => goo.Geometry,
            GeometryBase g => g,
            _ => null,
        };

        public static IGH_GeometricGoo ToGeometricGoo(object data) => ToGeometryBase(data) switch
        {
            Point p => new GH_Point(p.Location),
            Curve c => new GH_Curve(c),
            Mesh m => new GH_Mesh(m),
            Brep b => new GH_Brep(b),
            Extrusion e => new GH_Brep(e.ToBrep()),
            _ => null,
        };

        public static bool ToString(object data, out string destination, GH_Conversion conversion_level)
        {
            destination = data is IGH_Goo goo ? goo.ToString() : Convert.ToString(data, CultureInfo.InvariantCulture);
            return data != null && data is not IGH_GeometricGoo;
        }
    }
}
