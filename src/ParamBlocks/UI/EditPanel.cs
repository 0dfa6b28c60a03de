/*
 * Builds a floating Eto window for an open block edit: a radio list of the editor's inputs with
 * their geometry counts, two visibility toggles, a warning label, and Done, Cancel and Reset
 * buttons. Picking an input passes its nickname to the switchTo callback. Done and Cancel run
 * Rhino commands instead of acting directly. Refresh rebuilds the list from the editor's current
 * state, and _refreshing stops the selection changes it makes from reaching switchTo. Closing with
 * the window's X runs the cancel command unless CloseFromCode has set _closingFromCode first.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ParamBlocks.Core;
using Rhino;
using Rhino.UI;
using RhinoEto = Rhino.UI.EtoExtensions;

namespace ParamBlocks.UI;

/// <summary>
/// The panel shown while a block is open for editing: lists the block's inputs (click one to change
/// what it edits), carries the two view toggles, and shows input problems. It is
/// the visible half of the edit surface; <see cref="EditMode"/> holds the logic.
/// </summary>
internal sealed class EditPanel : Form
{
    private readonly GuideEditor _editor;
    private readonly RadioButtonList _inputs;
    private readonly Label _status;
    private bool _closingFromCode;
    private bool _refreshing;

    public EditPanel(GuideEditor editor, Action<string> switchTo, Action<bool> showPreview)
    {
        _editor = editor;
        Title = "Edit Parametric Block";
        Resizable = true;
        Minimizable = false;
        Maximizable = false;
        ShowInTaskbar = false;
        Owner = RhinoEtoApp.MainWindow;
        Padding = new Padding(10);
        MinimumSize = new Size(260, 200);
        RhinoEto.UseRhinoStyle(this);

        var original = new CheckBox { Text = "Show original", Checked = editor.OriginalVisible };
        original.CheckedChanged += (s, e) =>
        {
            // Checked is a nullable bool, so null counts as unchecked. The redraw shows the
            // toggled original at once.
            editor.SetOriginalVisible(original.Checked ?? false);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        };
        var preview = new CheckBox { Text = "Show preview", Checked = PBSettings.ShowPreview };
        preview.CheckedChanged += (s, e) =>
        {
            PBSettings.ShowPreview = preview.Checked ?? false;
            showPreview(preview.Checked ?? false);
        };

        _inputs = new RadioButtonList { Orientation = Orientation.Vertical, Spacing = new Size(0, 4) };
        _status = new Label { Wrap = WrapMode.Word, TextColor = UiKit.WarningColor, Visible = false };
        // Refresh runs before the SelectedIndexChanged handler is attached, so the first selection
        // never calls switchTo.
        Refresh(null);
        _inputs.SelectedIndexChanged += (s, e) =>
        {
            // The `is { } key` pattern skips a null key, which means nothing is selected.
            if (!_refreshing && _inputs.SelectedKey is { } key) switchTo(key);
        };

        var table = new TableLayout { Spacing = new Size(4, 6) };
        table.Rows.Add(new Label { Text = editor.Definition.Name, Font = SystemFonts.Bold(SystemFonts.Default().Size + 1) });
        table.Rows.Add(UiKit.Section("Editing"));
        // ScaleHeight gives this row the spare height, so a long input list scrolls while the
        // toggles and buttons stay visible.
        table.Rows.Add(new TableRow(new Scrollable
        {
            Content = new Panel { Padding = new Padding(14, 0, 0, 0), Content = _inputs },
            Border = BorderType.None, ExpandContentWidth = true,
        }) { ScaleHeight = true });
        table.Rows.Add(_status);
        table.Rows.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            Items = { original, preview }
        });
        table.Rows.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Items =
            {
                Button("Done", "Apply the edits (one undo step)", () => RhinoApp.RunScript("_PBEditDone", true)),
                Button("Cancel", "Discard the edits", () => RhinoApp.RunScript("_PBEditCancel", true)),
                Button("Reset", "Back to the block's stored geometry", EditMode.Reset),
            }
        });
        Content = table;

        // Closing the dialog with the X cancels the edit; the command's own close path goes through CloseFromCode.
        Closing += (s, e) =>
        {
            if (!_closingFromCode) RhinoApp.InvokeOnUiThread(() => RhinoApp.RunScript("_PBEditCancel", true));
        };
    }

    private static Button Button(string text, string tip, Action click)
    {
        var b = new Button { Text = text };
        b.ToolTip = tip;
        b.Click += (s, e) => click();
        return b;
    }

    /// <summary>Rebuild the list (the editing geometry and the stored list change under it).</summary>
    public void Refresh(string? problem)
    {
        _refreshing = true;
        try
        {
            var items = _editor.Inputs.Select(i => new ListItem
            {
                Key = i.NickName,
                Text = i.NickName + "  ·  " + GeometryKinds.Count(i.GeometryType, _editor.CountOf(i.NickName))
            }).ToList();
            // The items are replaced only when a text differs. For example, an input whose count
            // goes from 2 to 3 gets new text and causes a full rebuild, while an unchanged list
            // keeps its items.
            if (_inputs.Items.Count != items.Count || !_inputs.Items.Select(x => x.Text).SequenceEqual(items.Select(x => x.Text)))
            {
                _inputs.Items.Clear();
                foreach (var item in items) _inputs.Items.Add(item);
            }
            // The selection is set on every call, even without a rebuild, so it follows the
            // editor's Active input. _refreshing stops the change event this raises.
            _inputs.SelectedKey = _editor.Active.NickName;
            _inputs.ToolTip = _editor.Active.Description;
        }
        finally
        {
            _refreshing = false;
        }
        // A null or empty problem hides the warning label.
        _status.Text = problem ?? "";
        _status.Visible = !string.IsNullOrEmpty(problem);
    }

    /// <summary>Show it near Rhino's right edge.</summary>
    public void ShowNearRhino()
    {
        // Show comes before sizing. With no main window, the panel keeps its default size and
        // position.
        Show();
        var main = RhinoEtoApp.MainWindow;
        if (main is null) return;
        // The width is at least 300. The height is at least 240 but no more than 70% of the main
        // window's height. For a main window 1000 high, a 200-high panel becomes 240 and an
        // 800-high panel becomes 700.
        Size = new Size(Math.Max(Size.Width, 300), Math.Min(Math.Max(Size.Height, 240), (int)(main.Size.Height * 0.7)));
        // Places the panel 60 px in from the main window's right edge and 120 px below its top.
        Location = new Point(main.Location.X + main.Size.Width - Size.Width - 60, main.Location.Y + 120);
    }

    public void CloseFromCode()
    {
        _closingFromCode = true;   // the close is the command's own doing, not the user's X
        Close();
    }
}
