/*
 * Maps META unit text to Rhino unit systems and gives the scale from definition units to a
 * document's model units.
 */
using Rhino;

namespace ParamBlocks.Core;

public static class DefinitionUnits
{
    public static UnitSystem Parse(string units) => units switch
    {
        "mm" => UnitSystem.Millimeters,
        "cm" => UnitSystem.Centimeters,
        "m" => UnitSystem.Meters,
        "in" => UnitSystem.Inches,
        "ft" => UnitSystem.Feet,
        _ => throw new ArgumentException("unknown definition units '" + units + "'", nameof(units)),
    };

    /// <summary>
    /// Example: "mm" in a meters document gives 0.001. Unknown text throws from Parse.
    /// </summary>
    public static double ToDocument(string definitionUnits, RhinoDoc doc) =>
        RhinoMath.UnitScale(Parse(definitionUnits), doc.ModelUnitSystem);
}
