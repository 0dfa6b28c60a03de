using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ParamBlocks.Solver {
    /// <summary>
    /// The internalised (persistent) data of a parameter, read and replaced without knowing its goo type.
    /// </summary>
    public static class PersistentParams {
        /// <summary>The goo type the parameter holds.</summary>
        public static Type GooType(IGH_Param param) => param?.Type;

        public static bool IsGeometric(Type goo) => goo != null && typeof(IGH_GeometricGoo).IsAssignableFrom(goo);

        /// <summary>Its internalised items, as goo; none for a parameter without persistent data.</summary>
        public static IEnumerable<IGH_Goo> Read(IGH_Param param) {
            // Read by reflection because the property is not on IGH_Param. A parameter without it
            // yields an empty sequence rather than null.
            var data = param.GetType().GetProperty("PersistentData")?.GetValue(param) as IGH_Structure;
            return data?.AllData(true) ?? Enumerable.Empty<IGH_Goo>();
        }

        /// <summary>Replaces its internalised items with the values converted to its goo.</summary>
        public static void Write(IGH_Param param, IEnumerable<object> values) {
            Type goo = GooType(param);
            // Values that convert to null are dropped, so fewer items can be written than were
            // given.
            object[] items = values.Select(v => ToGoo(goo, v)).Where(g => g != null).ToArray();
            // Without a SetPersistentData(object[]) method, nothing is written and no error is
            // raised.
            param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) })
                ?.Invoke(param, new object[] { items });
        }

        private static object ToGoo(Type goo, object value) {
            // Order matters: existing goo passes through unchanged and geometry is wrapped
            // whatever the parameter's goo. Only then do scalars convert, with invariant culture,
            // so "1.5" reads the same in every locale.
            if (value is IGH_Goo) return value;
            if (value is GeometryBase geometry) return GH_Convert.ToGeometricGoo(geometry);
            if (goo == typeof(GH_Number)) return new GH_Number(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            // Convert.ToInt32 rounds a double to even (2.5 gives 2, 3.5 gives 4) and throws on
            // overflow.
            if (goo == typeof(GH_Integer)) return new GH_Integer(Convert.ToInt32(value, CultureInfo.InvariantCulture));
            if (goo == typeof(GH_Boolean)) return new GH_Boolean(Convert.ToBoolean(value, CultureInfo.InvariantCulture));
            if (goo == typeof(GH_String)) return new GH_String(Convert.ToString(value, CultureInfo.InvariantCulture));
            // Values of any other goo type are returned unconverted.
            return value;
        }
    }
}
