using System;
using System.Drawing;

using Rhino;
using Rhino.UI;

namespace ParamBlocks
{
    /// <summary>
    /// Persistent configuration. Read through the plug-in each time so the Options page and the stored
    /// values can never disagree, with safe defaults on a machine that has none stored.
    /// </summary>
    static class PBSettings
    {
        /// <summary>
        /// Requires the plug-in instance to exist; nothing is cached here.
        /// </summary>
        static PersistentSettings S
        {
            get { return ParamBlocksPlugin.Instance.Settings; }
        }

        /// <summary>default colour of a block's geometry while it is being edited</summary>
        public static readonly Color DefaultPreviewColor = Color.FromArgb(250, 80, 83);

        /// <summary>Colour the geometry of a block is shown in while it is being edited.</summary>
        public static Color PreviewColor
        {
            // The stored key is "EditColor", not the property name; renaming it loses values users
            // already saved.
            get { return S.GetColor("EditColor", DefaultPreviewColor); }
            set
            {
                S.SetColor("EditColor", value);
                // Only the colour and double-click setters call Apply; the other settings take
                // effect when they are next read.
                Apply();
            }
        }

        /// <summary>Show the original block while editing instead of hiding it.</summary>
        public static bool ShowOriginalWhileEditing
        {
            get { return S.GetBool("ShowOriginalWhileEditing", false); }
            set { S.SetBool("ShowOriginalWhileEditing", value); }
        }

        /// <summary>Highlight the block being edited in the viewports.</summary>
        public static bool ShowPreview
        {
            get { return S.GetBool("ShowPreview", true); }
            set { S.SetBool("ShowPreview", value); }
        }

        /// <summary>
        /// Layer that imported geometry is put on. Default is Rhino's Default layer, so every block
        /// generated lands in one predictable place rather than scattering across content layers.
        /// </summary>
        public static string HomeLayer
        {
            get { return S.GetString("HomeLayer", "Default"); }
            // Blank or whitespace input is stored as "Default", and other names are trimmed. The
            // getter returns the stored text unchanged.
            set { S.SetString("HomeLayer", string.IsNullOrWhiteSpace(value) ? "Default" : value.Trim()); }
        }

        /// <summary>Double-click a block to edit its variant directly.</summary>
        public static bool DoubleClickEdit
        {
            get { return S.GetBool("DoubleClickEdit", true); }
            set
            {
                S.SetBool("DoubleClickEdit", value);
                Apply();
            }
        }

        /// <summary>
        /// Start Grasshopper with Rhino instead of on the first block operation. That pays the load
        /// while the user is doing something else rather than while they are waiting on a block
        /// to appear. It slows startup, which is why it is off by default.
        /// </summary>
        public static bool LoadGrasshopperAtStartup
        {
            // The stored key is "PreloadGrasshopper"; keep it so saved values are still found.
            get { return S.GetBool("PreloadGrasshopper", false); }
            set { S.SetBool("PreloadGrasshopper", value); }
        }

        /// <summary>Regenerating a block keeps only what it uses. Off, superseded copies stay in the file until Purge.</summary>
        public static bool PurgeOnRecompute
        {
            get { return S.GetBool("PurgeOnRecompute", true); }
            set { S.SetBool("PurgeOnRecompute", value); }
        }

        /// <summary>
        /// Saving deletes the geometry no block uses any more — what PBPurge does, automatically.
        /// Copies shared by a block are kept. Undo restores it.
        /// </summary>
        public static bool PurgeOnSave
        {
            get { return S.GetBool("PurgeOnSave", true); }
            set { S.SetBool("PurgeOnSave", value); }
        }

        /// <summary>pushes the double-click setting into the native layer</summary>
        public static void Apply()
        {
            // Does nothing until NativeLayer.Initialize has bound the export, so the stored value
            // has to be applied again after initialisation.
            NativeLayer.SetDoubleClickEdit(DoubleClickEdit);
        }
    }
}
