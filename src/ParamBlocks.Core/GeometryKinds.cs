using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ParamBlocks.Core;

/// <summary>
/// The type= nickname vocabulary as Rhino object types. Unknown text permits every type.
/// </summary>
public static class GeometryKinds
{
    /// <summary>The Rhino object types for a nickname; every type when the nickname is unknown.</summary>
    public static ObjectType ObjectTypeFor(string? geometryType) =>
        (geometryType ?? "").ToLowerInvariant() switch
        {
            "curve" or "line" or "arc" or "circle" or "rectangle" or "polyline" => ObjectType.Curve,
            "point" => ObjectType.Point,
            // brep and surface also take extrusions.
            "brep" => ObjectType.Brep | ObjectType.Extrusion,
            "surface" => ObjectType.Surface | ObjectType.Extrusion,
            "mesh" => ObjectType.Mesh,
            "subd" => ObjectType.SubD,
            _ => ObjectType.AnyObject,
        };

    /// <summary>False for no geometry, or geometry that none of the nickname's types match.</summary>
    public static bool Accepts(string? geometryType, GeometryBase? geometry) =>
        geometry != null && (ObjectTypeFor(geometryType) & geometry.ObjectType) != ObjectType.None;

    /// <summary>Noun for user-facing reports.</summary>
    public static string Noun(string? geometryType, bool plural = false)
    {
        // The exact AnyObject arm must come before the HasFlag arms, because AnyObject also
        // contains the Brep flag. Brep and surface carry Extrusion, so only HasFlag reaches them,
        // and Brep is tested first.
        var one = ObjectTypeFor(geometryType) switch
        {
            ObjectType.Curve => "curve",
            ObjectType.SubD => "SubD",
            ObjectType.Mesh => "mesh",
            ObjectType.Point => "point",
            ObjectType.AnyObject => "object",
            var t when t.HasFlag(ObjectType.Brep) => "polysurface",
            var t when t.HasFlag(ObjectType.Surface) => "surface",
            _ => "object",
        };
        if (!plural)
        {
            return one;
        }

        // "mesh" becomes "meshes", "SubD" becomes "SubDs", and anything else takes "s", e.g.
        // "polysurfaces".
        return one == "mesh" ? "meshes" : one == "SubD" ? "SubDs" : one + "s";
    }

    /// <summary>
    /// ("curve", 0) gives "no curve", 1 gives "1 curve", and 3 gives "3 curves". A negative count
    /// is pluralized.
    /// </summary>
    public static string Count(string? geometryType, int count) =>
        count == 0 ? $"no {Noun(geometryType)}" : $"{count} {Noun(geometryType, count != 1)}";
}
