/*
 * Shows a Rhino options page whose Eto controls mirror values stored in PBSettings. The
 * constructor builds the layout once, and Rhino receives it through PageControl. Each time the
 * page is shown, OnActivate copies the stored settings into the controls and refills the home
 * layer list from the active document. OnApply writes every control back to PBSettings. The
 * preview colour is converted between System.Drawing and Eto colours in both directions.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace ParamBlocks.UI;

/// <summary>The Rhino options page: highlight the edited block, show the live preview.</summary>
internal sealed class OptionsPage : OptionsDialogPage
{
    /// <summary>
    /// The picked colour stays local to the page until OnApply stores it, so changes are lost if
    /// the page is reactivated first.
    /// </summary>
    private readonly ColorPicker _color = new();
    private readonly CheckBox _showOriginal = new() { Text = "Keep the block visible while editing" };
    private readonly CheckBox _showPreview = new() { Text = "Show the live preview while editing" };
    private readonly CheckBox _doubleClick = new()
    {
        Text = "Double-click a parametric block to edit its geometry parameters",
        ToolTip = "Blocks without geometry parameters open the Properties panel instead. "
                  + "Ordinary blocks still open BlockEdit.",
    };
    private readonly CheckBox _loadGrasshopper = new()
    {
        Text = "Load Grasshopper when Rhino starts",
        ToolTip = "Parametric blocks are computed by Grasshopper. Off (default): it loads the "
                  + "first time a block is inserted or changed, with a short pause and its "
                  + "loading window. On: it loads in the background after startup, using its "
                  + "memory even in sessions without parametric blocks.",
    };
    /// <summary>
    /// OnApply reads this combo's Text rather than its selected item, so a layer name typed here is
    /// stored even when it is not in the list.
    /// </summary>
    private readonly ComboBox _homeLayer = new() { Width = 220, ToolTip = "Where block geometry goes "
        + "(By Parent, like an ordinary block), unless a definition names its own layers. Created if "
        + "missing. Applies to blocks created or regenerated from now on." };
    private readonly CheckBox _purgeOnRecompute = new()
    {
        Text = "Delete cached geometry on recompute",
        ToolTip = "Each combination of values is computed once and kept as hidden block geometry "
                  + "shared by identical blocks. On: it is deleted as soon as the last block leaves "
                  + "it (Undo brings it back), so trying values doesn't grow the file. Off: "
                  + "returning to a value is instant.",
    };
    private readonly CheckBox _purgeOnSave = new()
    {
        Text = "Delete cached geometry on save",
        ToolTip = "When the file is saved, cached geometry no block uses any more is deleted first "
                  + "(one Undo step).",
    };
    /// <summary>
    /// The page is built once in the constructor and returned unchanged by PageControl on every
    /// request.
    /// </summary>
    private readonly Panel _page;

    public OptionsPage()
        : base("Parametric Blocks")
    {
        var reset = new Button { Text = "Default" };
        // Reset only changes the picker; the default colour is saved only when OnApply runs.
        reset.Click += (_, _) => _color.Value = ToEto(PBSettings.DefaultPreviewColor);

        // Export the info for bug reports (versions + the open document's state)
        var info = new Button
        {
            Text = "Copy diagnostics",
            ToolTip = "Versions, definitions and block counts of the current document (the same as PBInfo)",
        };
        // The text is built for whichever document is active at click time, and the message is
        // printed only when the copy reports success.
        info.Click += (_, _) =>
        {
            if (Diagnostics.CopyToClipboard(Diagnostics.Text(RhinoDoc.ActiveDoc)))
                RhinoApp.WriteLine("Parametric Blocks: diagnostics copied to the clipboard.");
        };

        // Support
        var support = new Button { Text = "Support this project", ToolTip = "https://ko-fi.com/sample-author" };
        support.Click += (_, _) => PBLinks.Open("https://ko-fi.com/sample-author");

        // Items are listed top to bottom in screen order, and the Indented wrapper sets every
        // option 14 pixels in from its section heading.
        _page = new Panel { Padding = new Eto.Drawing.Padding(12), Content = new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    UiKit.Section("Edit mode"),
                    Indented(Row(new Label { Text = "Edit colour", VerticalAlignment = VerticalAlignment.Center }, _color, reset)),
                    Indented(_showOriginal),   // the original block stays as context while editing
                    Indented(_showPreview),    // the live preview while editing
                    Indented(_doubleClick),    // what a plain double-click does on a parametric block
                    UiKit.Section("Grasshopper"),
                    Indented(_loadGrasshopper),
                    UiKit.Section("Block geometry"),
                    Indented(Row(new Label { Text = "Home layer", VerticalAlignment = VerticalAlignment.Center }, _homeLayer)),
                    Indented(_purgeOnRecompute),
                    Indented(_purgeOnSave),

                    UiKit.Section("About"),
                    Indented(new Label { Text = "Parametric Blocks " + Diagnostics.Version + " © Sample Author, 2026" }),
                    Indented(Row(Link("Authoring guide", "https://github.com/sample-author/parametric-blocks/blob/main/docs/definition-authoring.md"),
                                 Link("Report a problem", "https://github.com/sample-author/parametric-blocks/issues/new/choose"),
                                 Link("Project page", "https://github.com/sample-author/parametric-blocks"),
                                 Link("EULA", "https://github.com/sample-author/parametric-blocks/blob/main/LICENSE.md"))),
                    Indented(Beside(info, "Attach this to bug reports and feature requests.")),
                    Indented(Beside(support, "This plugin is free.\nIf it has been useful to you, please consider making a donation.")),
                },
            } };
    }

    /// <summary>
    /// Row lays controls side by side, 8 pixels apart and vertically centred, so a label lines up
    /// with the picker or combo box beside it.
    /// </summary>
    private static Control Row(params Control[] items)
    {
        var layout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var item in items) layout.Items.Add(item);
        return layout;
    }

    /// <summary>Aligns an option's help text with its checkbox label, not its box.</summary>
    private static Control Indented(Control c) => new Panel { Padding = new Eto.Drawing.Padding(14, 0, 0, 0), Content = c };

    /// <summary>
    /// Beside makes a one-row table whose note cell scales in width, so the button keeps its
    /// natural size and the note fills the remaining width.
    /// </summary>
    private static Control Beside(Control button, string note) =>
        new TableLayout(new TableRow(button, new TableCell(UiKit.Note(note), scaleWidth: true)))
        {
            // The 8-pixel gap applies only between the columns, and the padding adds 2 pixels
            // above and below the row.
            Spacing = new Eto.Drawing.Size(8, 0),
            Padding = new Eto.Drawing.Padding(0, 2),
        };

    /// <summary>
    /// Link shows its target as a tooltip and passes the same target to PBLinks.Open when clicked.
    /// </summary>
    private static Control Link(string text, string url)
    {
        var link = new LinkButton { Text = text, ToolTip = url };
        link.Click += (_, _) => PBLinks.Open(url);
        return link;
    }

    public override object PageControl => _page;

    public override bool OnActivate(bool active)
    {
        // On deactivation the controls are left as they are; stored settings are reloaded only
        // when the page is shown.
        if (!active) return true;
        // Reloading on every activation discards control edits that were never applied.
        _color.Value = ToEto(PBSettings.PreviewColor);
        _showOriginal.Checked = PBSettings.ShowOriginalWhileEditing;
        _showPreview.Checked = PBSettings.ShowPreview;
        _doubleClick.Checked = PBSettings.DoubleClickEdit;
        _loadGrasshopper.Checked = PBSettings.LoadGrasshopperAtStartup;
        _purgeOnRecompute.Checked = PBSettings.PurgeOnRecompute;
        _purgeOnSave.Checked = PBSettings.PurgeOnSave;
        // Clearing first keeps the list from accumulating duplicate layer paths across
        // activations.
        _homeLayer.Items.Clear();
        var doc = RhinoDoc.ActiveDoc;
        // Deleted layers, reference layers and the layer named for editing are left out, and with
        // no active document the list stays empty.
        if (doc is not null)
            foreach (var layer in doc.Layers)
                if (!layer.IsDeleted && !layer.IsReference && layer.Name != "Parametric block (editing)")
                    _homeLayer.Items.Add(layer.FullPath);
        // Text is set after the list is filled, so the stored name appears even if no listed layer
        // matches it.
        _homeLayer.Text = PBSettings.HomeLayer;
        return true;
    }

    public override bool OnApply()
    {
        // Ab, Rb, Gb and Bb are the byte forms of the channels, so a channel of 1.0 becomes 255.
        var c = _color.Value;
        // Eto.Color is normalized 0-1 floats; PBSettings/System.Drawing uses 0-255 bytes.
        PBSettings.PreviewColor = System.Drawing.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);
        // Checked is a nullable bool, and comparing with true turns an unset state into false.
        PBSettings.ShowOriginalWhileEditing = _showOriginal.Checked == true;
        PBSettings.ShowPreview = _showPreview.Checked == true;
        PBSettings.DoubleClickEdit = _doubleClick.Checked == true;
        PBSettings.LoadGrasshopperAtStartup = _loadGrasshopper.Checked == true;
        PBSettings.PurgeOnRecompute = _purgeOnRecompute.Checked == true;
        PBSettings.PurgeOnSave = _purgeOnSave.Checked == true;
        PBSettings.HomeLayer = _homeLayer.Text;
        return true;
    }

    /// <summary>
    /// Eto's FromArgb takes red, green, blue and then alpha, unlike System.Drawing's alpha-first
    /// form used in OnApply, so the argument orders differ.
    /// </summary>
    private static Eto.Drawing.Color ToEto(System.Drawing.Color c) =>
        Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, c.A);
}
