using System;
using System.Collections.Generic;

namespace ParamBlocks.UI;

/// <summary>
/// Rhino's own command icons, loaded by the same name Rhino gives them (the svg.* resources
/// in UI.dll), so ours always match. Anywhere the lookup misses, our own block mark stands
/// in, and a failure while loading never throws.
/// </summary>
internal static class RhinoIcons
{
    private const int Size = 16;

    /// <summary>
    /// Entries are keyed by name and theme, and misses are cached as well.
    /// </summary>
    private static readonly Dictionary<string, Eto.Drawing.Image?> s_cache = new();

    private static bool Dark => Rhino.Runtime.HostUtils.RunningInDarkMode;

    public static Eto.Drawing.Image? Insert => Get("svg.BlockManager_task_insert");
    public static Eto.Drawing.Image? SelectBlocks => Get("svg.BlockManager_task_select_instances");
    public static Eto.Drawing.Image? Update => Get("svg.BlockManager_Update");
    public static Eto.Drawing.Image? Delete => Get("svg.BlockManager_task_delete");
    public static Eto.Drawing.Image? Export => Get("svg.BlockManager_task_save");
    public static Eto.Drawing.Image? Import => Get("svg.named_item_import_from_3dm_file_hot");
    public static Eto.Drawing.Image? Grasshopper => Get("svg.Grasshopper");
    public static Eto.Drawing.Image? Purge => Get("svg.Utilities_Purge_unused_block_definitions_and_layers");
    public static Eto.Drawing.Image? Regenerate => Get("Refresh");
    public static Eto.Drawing.Image? Reset => Get("svg.Reset");
    public static Eto.Drawing.Image? Detach => Get("svg.Block_Explode_Block");
    public static Eto.Drawing.Image? Pick => Get("svg.InsertPoint");
    public static Eto.Drawing.Image? Filter => Get("FilterMenuBlue");
    public static Eto.Drawing.Image? Menu => Get("svg.Panels_hamburger");
    public static Eto.Drawing.Image? Help => Get("svg.Help");
    public static Eto.Drawing.Image? Folder => Get("svg.named_item_import_from_3dm_file_hot");

    /// <summary>Our own block mark.</summary>
    public static Eto.Drawing.Image? ParametricBlock => Own("ParametricBlock");

    /// <summary>The Properties page icon, by embedded resource string.</summary>
    public static string ParametricBlockResource =>
        "ParamBlocks.EmbeddedResources.ParametricBlock" + (Dark ? "_darkmode" : "") + ".svg";

    private static Eto.Drawing.Image? Get(string name)
    {
        // The theme is part of the key, so after a dark-mode switch the other variant loads
        // instead of the cached one.
        var key = name + (Dark ? "|dark" : "");
        if (s_cache.TryGetValue(key, out var hit)) return hit;

        // An SVG syntax that is not supported must not bring down the rest of the extension.
        Eto.Drawing.Image? icon = null;
        try
        {
            // The assembly is looked up once, through a type it contains.
            if (s_rhinoUi is null) s_rhinoUi = typeof(Rhino.UI.ImageResources).Assembly;
            // UI.dll names the dark resource with "_darkmode", not the "_darkMode" that
            // the Recent panel uses.
            foreach (var retry in Dark
                ? new[] { name + "_darkmode", name + "_darkMode", name + "_auto-darkmode", name }
                : new[] { name, name + "_auto-darkmode" })
            {
                var resource = "Rhino.UI.Resources." + retry + ".svg";
                // A missing resource is skipped, so CreateEtoIcon is only asked for names that
                // exist.
                if (s_rhinoUi.GetManifestResourceInfo(resource) is null) continue;
                // Recoloured to Rhino's default icon colour.
                icon = Rhino.UI.ImageResources.CreateEtoIcon(resource, s_rhinoUi, Size, Size, true);
                if (icon is not null) break;
            }
        }
        catch (Exception) { icon = null; }
        // The fallback can itself be null, so callers still get a nullable image.
        icon ??= ParametricBlock;   // cached either way, so the lookup is not retried
        s_cache[key] = icon;
        return icon;
    }

    // Rhino's UI assembly, which holds the svg.* resources.
    private static System.Reflection.Assembly? s_rhinoUi;

    /// <summary>One of our own SVGs, in light or dark mode like Rhino's.</summary>
    private static Eto.Drawing.Image? Own(string name)
    {
        // The "own:" prefix keeps these entries apart from Rhino icon names in the shared cache.
        var key = "own:" + name + (Dark ? "|dark" : "");
        if (s_cache.TryGetValue(key, out var hit)) return hit;
        Eto.Drawing.Image? icon = null;
        try
        {
            // Loaded from our own assembly, so it works wherever the extension runs.
            var assembly = typeof(RhinoIcons).Assembly;
            icon = Rhino.UI.ImageResources.CreateEtoIcon("ParamBlocks.EmbeddedResources." + name + (Dark ? "_darkmode" : "") + ".svg", assembly, Size, Size, true);
        }
        catch (Exception) { icon = null; }
        // A failed load is stored as null and is not tried again.
        s_cache[key] = icon;
        return icon;
    }
}
