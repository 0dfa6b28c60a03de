/*
 * Builds a semi-modal Eto dialog that edits an InsertChoice for placing a parametric block. The
 * user picks a definition, edits its parameter values and geometry inputs, and sets the insertion
 * point, scale and rotation, or marks each of these to be prompted for. The constructor lays out
 * the controls and calls LoadState, which fills them from the choice and then calls Reload.
 * Reload's selection change runs OnDefinitionChanged, which rebuilds the parameter panel.
 * Parameter editors write into the choice as they change, while Collect copies the placement
 * controls into it only when OK or a Pick button is pressed.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ParamBlocks.Commands;
using ParamBlocks.Core;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace ParamBlocks.UI
{
  /// <summary>
  /// The Insert dialog: definition selector, configurable columns (point, scale, rotation),
  /// parameters of the selection, and one picker per geometry input.
  /// </summary>
  internal sealed class InsertDialog : Dialog<bool>
  {
    readonly PBEngine _engine;
    /// <summary>
    /// Show passes the caller's previous choice in here, so that same instance is edited in place
    /// and is what Show returns on acceptance.
    /// </summary>
    readonly InsertChoice _choice;

    readonly DropDown _name = new DropDown();
    readonly Panel _parameters = new Panel();

    readonly CheckBox _promptPoint = new CheckBox { Text = "Prompt" };
    readonly NumericStepper _px = Coordinate();
    readonly NumericStepper _py = Coordinate();
    readonly NumericStepper _pz = Coordinate();

    readonly CheckBox _promptScale = new CheckBox { Text = "Prompt" };
    readonly CheckBox _uniform = new CheckBox { Text = "Uniform" };
    readonly NumericStepper _sx = ScaleBox();
    readonly NumericStepper _sy = ScaleBox();
    readonly NumericStepper _sz = ScaleBox();

    readonly CheckBox _promptRotation = new CheckBox { Text = "Prompt" };
    readonly NumericStepper _angle = new NumericStepper { DecimalPlaces = 3, Width = 110 };

    /// <summary>
    /// The order of this list matches the order of _name.Items, so the dropdown's SelectedIndex
    /// indexes it directly.
    /// </summary>
    List<DefinitionRecord> _definitions;

    /// <summary>
    /// Shows the dialog with <paramref name="previous"/> as initial state; returns null on cancel.
    /// </summary>
    public static InsertChoice Show(RhinoDoc doc, PBEngine engine, InsertChoice previous)
    {
      // A null previous starts from a new InsertChoice with its default values.
      var dialog = new InsertDialog(engine, previous ?? new InsertChoice());
      // The result is the bool given to Close: true only from OK after a successful Collect, or
      // from a Pick button.
      bool accepted = dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
      return accepted ? dialog._choice : null;
    }

    static NumericStepper Coordinate() => new NumericStepper { DecimalPlaces = 3, Width = 110 };
    /// <summary>
    /// Scale steppers start at 1, meaning no scaling, until LoadState overwrites them from the
    /// choice.
    /// </summary>
    static NumericStepper ScaleBox() => new NumericStepper { DecimalPlaces = 3, Width = 110, Value = 1 };

    InsertDialog(PBEngine engine, InsertChoice choice)
    {
      _engine = engine;
      _choice = choice;

      Title = "Insert Parametric Block";
      Resizable = true;
      Padding = new Padding(14);
      MinimumSize = new Size(560, 520);
      this.UseRhinoStyle();

      // Definition selector: a dropdown of Rhino Parametric Block Definitions + an import button.
      var import = new Button { Image = RhinoIcons.Folder, ToolTip = "Import a .gh as a Parametric Block Definition", Width = 30 };
      import.Click += (s, e) => ImportFromFile();
      var selector = new TableLayout { Spacing = new Size(6, 0), Rows = { new TableRow(new Label { Text = "Name:", VerticalAlignment = VerticalAlignment.Center }, new TableCell(_name, true), import) } };

      var scrollParams = new Scrollable { Content = _parameters, Border = BorderType.Line, ExpandContentWidth = true, MinimumSize = new Size(0, 170) };

      // Transform placement (point + scale + rotation as columns).
      _uniform.CheckedChanged += (s, e) => { _sz.Enabled = _sy.Enabled = !_uniform.Checked.GetValueOrDefault(); if (_uniform.Checked.GetValueOrDefault()) _sy.Value = _sz.Value = _sx.Value; };
      // While Uniform is checked, every change to X is copied into Y and Z, which the handler
      // above disables and syncs when the box is toggled.
      _sx.ValueChanged += (s, e) => { if (_uniform.Checked.GetValueOrDefault()) _sy.Value = _sz.Value = _sx.Value; };
      // Checking Prompt disables the matching fixed-value fields.
      _promptPoint.CheckedChanged += (s, e) => _px.Enabled = _py.Enabled = _pz.Enabled = !_promptPoint.Checked.GetValueOrDefault();
      _promptRotation.CheckedChanged += (s, e) => _angle.Enabled = !_promptRotation.Checked.GetValueOrDefault();

      var placement = new TableLayout
      {
        Spacing = new Size(16, 4),
        Rows =
        {
          new TableRow(UiKit.Section("Insertion point"), UiKit.Section("Scale"), UiKit.Section("Rotation")),
          new TableRow(_promptPoint, _promptScale, _promptRotation),
          new TableRow(null as TableCell, _uniform, null as TableCell),
          new TableRow(Labeled("X:", _px), Labeled("X:", _sx), Labeled("Angle:", _angle)),
          new TableRow(Labeled("Y:", _py), Labeled("Y:", _sy), null as TableCell),
          new TableRow(Labeled("Z:", _pz), Labeled("Z:", _sz), null as TableCell)
        }
      };

      var ok = new Button { Text = "OK" };
      ok.Click += (s, e) => { if (Collect()) Close(true); };
      var cancel = new Button { Text = "Cancel" };
      cancel.Click += (s, e) => Close(false);
      var help = new Button { Text = "Help", ToolTip = "The guide online: how definitions and their parameters work" };
      help.Click += (s, e) => PBLinks.Open("https://docs.example/parametric-blocks/definition-authoring.md");
      DefaultButton = ok;
      AbortButton = cancel;

      Content = new TableLayout
      {
        Spacing = new Size(8, 10),
        Rows =
        {
          selector,
          UiKit.Section("Parameters"),
          new TableRow(new TableCell(scrollParams)) { ScaleHeight = true },
          placement,
          new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { null, ok, cancel, help } }
        }
      };

      // The handler is attached after layout and before LoadState, so the SelectedIndex set in
      // Reload builds the parameter panel on first load.
      _name.SelectedIndexChanged += (s, e) => OnDefinitionChanged();
      LoadState();
    }

    static Control Labeled(string label, Control c)
    {
      return new StackLayout
      {
        Orientation = Orientation.Horizontal, Spacing = 4, VerticalContentAlignment = VerticalAlignment.Center,
        Items = { new Label { Text = label, Width = 40 }, c }
      };
    }

    void LoadState()
    {
      _promptPoint.Checked = _choice.PromptPoint;
      _px.Value = _choice.Point.X; _py.Value = _choice.Point.Y; _pz.Value = _choice.Point.Z;
      _promptScale.Checked = _choice.PromptScale;
      _uniform.Checked = _choice.UniformScale;
      _sx.Value = _choice.Scale.X; _sy.Value = _choice.Scale.Y; _sz.Value = _choice.Scale.Z;
      _promptRotation.Checked = _choice.PromptRotation;
      _angle.Value = _choice.AngleDegrees;
      Reload(_choice.Definition);
    }

    void Reload(DefinitionRecord select)
    {
      _definitions = CommandHelpers.Definitions(_engine);
      _name.Items.Clear();
      foreach (var d in _definitions) _name.Items.Add(d.Name);
      // FindIndex gives -1 when the remembered definition is gone, and Max(0, index) then falls
      // back to the first entry. With no definitions at all the index becomes -1 and the note
      // replaces the panel.
      int index = select == null ? 0 : _definitions.FindIndex(d => d.Id == select.Id);
      _name.SelectedIndex = _definitions.Count == 0 ? -1 : System.Math.Max(0, index);
      if (_definitions.Count == 0)
        _parameters.Content = UiKit.Note("No Parametric Block Definitions yet. Use the folder button to import a .gh.");
    }

    void ImportFromFile()
    {
      var open = new Rhino.UI.OpenFileDialog { Filter = "Grasshopper definition (*.gh)|*.gh", Title = "Import Parametric Block Definition" };
      if (!open.ShowOpenDialog()) return;
      // The dialog is reloaded only when the import returns a record, and Reload then selects the
      // new record by its Id.
      var record = CommandHelpers.ImportFile(_engine, open.FileName, Rhino.Commands.RunMode.Interactive, true);
      if (record != null) Reload(record);
    }

    void OnDefinitionChanged()
    {
      if (_name.SelectedIndex < 0) return;
      var record = _definitions[_name.SelectedIndex];
      // Values and picked geometry are keyed by input names of the current definition, so they are
      // cleared only when the Id changes. Reselecting the same definition keeps them.
      if (_choice.Definition?.Id != record.Id)
      {
        _choice.Definition = record;
        _choice.Values.Clear();
        _choice.PickedWorld.Clear();
      }

      var signature = _engine.SignatureOf(record);
      // The preview record is built from the values entered so far and passed to RowsFor along
      // with the signature.
      var preview = _engine.NewRecord(record, _choice.Values, null, new List<string>());
      var rows = new List<(string Label, string Description, Control Editor)>();

      foreach (var row in PanelModel.RowsFor(signature, preview))
      {
        string name = row.Name;
        // Each editor's callback stores its value under the row's name in _choice.Values, so edits
        // survive later rebuilds of the panel.
        rows.Add((row.Name, row.Description, ParamEditors.Create(row, v => _choice.Values[name] = v)));
      }
      // Geometry inputs get a picker row each, placed after the ordinary parameter rows.
      foreach (var input in signature.Inputs.Where(i => i.Kind == InputKind.Geometry))
        rows.Add((input.NickName, input.Description, GeometryEditor(input)));

      _parameters.Content = rows.Count == 0 ? UiKit.Note("This definition has no parameters.") : UiKit.Rows(rows);
    }

    Control GeometryEditor(InputDefinition input)
    {
      // A null here means no geometry was picked for this input and its default is in use.
      GeometryBase[] picked = _choice.PickedWorld.TryGetValue(input.NickName, out var value) ? value : null;
      var status = new Label
      {
        Text = picked == null ? $"default ({((GeometryBase[])input.Default)?.Length ?? 0} {(input.GeometryType ?? "object").ToLowerInvariant()})" : $"{picked.Length} picked",
        VerticalAlignment = VerticalAlignment.Center, TextColor = UiKit.NoteColor
      };
      var pick = new Button { Text = "Pick…", Image = RhinoIcons.Pick, ImagePosition = ButtonImagePosition.Left };
      pick.Click += (s, e) =>
      {
        // Collect runs first so the selection and placement are saved, and because it resets
        // PickRequest, the nickname set after it is the one that remains.
        if (Collect())
        {
          _choice.PickRequest = input.NickName;
          Close(true);
        }
      };
      var clear = new Button { Text = "Default", Enabled = picked != null };
      // Only this input's picked geometry is removed; the whole panel is then rebuilt so the
      // status text and this button's enabled state refresh, while Values are kept because the
      // definition is unchanged.
      clear.Click += (s, e) => { _choice.PickedWorld.Remove(input.NickName); OnDefinitionChanged(); };
      return new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { pick, clear, status } };
    }

    /// <summary>Copies the dialog state into the choice; false if nothing is selected.</summary>
    bool Collect()
    {
      // With nothing selected, for example when the list is empty, both OK and Pick leave the
      // dialog open.
      if (_name.SelectedIndex < 0) return false;
      _choice.Definition = _definitions[_name.SelectedIndex];
      _choice.PromptPoint = _promptPoint.Checked.GetValueOrDefault();
      _choice.Point = new Point3d(_px.Value, _py.Value, _pz.Value);
      _choice.PromptScale = _promptScale.Checked.GetValueOrDefault();
      _choice.UniformScale = _uniform.Checked.GetValueOrDefault();
      // Uniform scale stores X on all three axes, so X 2 and Y 5 are saved as (2, 2, 2).
      _choice.Scale = _choice.UniformScale ? new Vector3d(_sx.Value, _sx.Value, _sx.Value) : new Vector3d(_sx.Value, _sy.Value, _sz.Value);
      _choice.PromptRotation = _promptRotation.Checked.GetValueOrDefault();
      _choice.AngleDegrees = _angle.Value;
      // PickRequest is cleared here so that only a Pick button, which sets it after this call,
      // leaves it non-null.
      _choice.PickRequest = null;
      return true;
    }
  }
}
