/*
 * Builds and recognises the names of the hidden variant block definitions. Also resolves "::"
 * layer paths to layer indices for placing outputs, adding any level the document does not have
 * yet.
 */
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;

namespace ParamBlocks.Core;

/// <summary>The names of the hidden block definitions that hold variants.</summary>
public static class PBNames
{
    private const string VariantPrefix = "PB ";
    private static readonly Regex VariantSuffix = new(" #[0-9a-f]{10}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// For example, VariantName("Door", "a1b2c3d4e5") gives "PB Door #a1b2c3d4e5", which
    /// IsVariantName accepts; a suffix that is uppercase or not exactly ten characters is rejected.
    /// </summary>
    public static string VariantName(string definitionName, string hash10) => VariantPrefix + definitionName + " #" + hash10;

    public static bool IsVariantName(string? name) =>
        name != null && name.StartsWith(VariantPrefix, StringComparison.Ordinal) && VariantSuffix.IsMatch(name);
}

/// <summary>The layer each output of a definition lands on.</summary>
public static class OutputLayers
{
    private const string Separator = "::";

    /// <summary>The index of the layer at a "::" path, creating the missing levels.</summary>
    public static int Ensure(RhinoDoc doc, string path)
    {
        var parent = Guid.Empty;
        var index = -1;
        // Each level is matched by name under its parent's id, skipping deleted layers. For "Doors
        // :: Frames" the trimmed levels find or add "Doors" at top level, then "Frames" beneath
        // it, and the index of the last level is returned.
        foreach (var name in path.Split(new[] { Separator }, StringSplitOptions.None).Select(n => n.Trim()))
        {
            var layer = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.ParentLayerId == parent && l.Name == name);
            index = layer?.Index ?? doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent });
            parent = doc.Layers[index].Id;
        }

        return index;
    }

    /// <summary>
    /// An output nickname that contains "::" is used as the whole layer path; any other output goes
    /// to the home layer.
    /// </summary>
    public static string PathFor(DefinitionSignature signature, string outputNickName, string homeLayer) =>
        outputNickName.Contains(Separator) ? outputNickName : homeLayer;

    public static bool UsesNamedLayers(DefinitionSignature signature) =>
        signature.Outputs.Any(o => (o.NickName ?? "").Contains(Separator));

    public static ObjectAttributes AttributesFor(int layerIndex) => new() { LayerIndex = layerIndex };
}
