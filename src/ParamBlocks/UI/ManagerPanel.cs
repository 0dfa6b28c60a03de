/*
 * Shows one Rhino document's Parametric Block Definitions in a searchable grid, with a details
 * pane and commands that act on the selected definition. While the panel is loaded, idle polling
 * and Grasshopper save notifications call Refresh. Refresh rebuilds every row from the registry
 * and the engine, but only when the registry revision, the object count or the active definition
 * count has changed, or when forced. ApplyFilter then narrows those rows into the grid, keeps the
 * selected record where it can, and updates the details and the viewport highlight. Most actions
 * hand off to Rhino commands through Run and do not change the document directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using ParamBlocks.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;

namespace ParamBlocks.UI
{
  /// <summary>
  /// The Parametric Blocks panel, modelled on the Linked Blocks panel (the shape Rhino users know):
  /// search, a flat definition list, a details page (Parameters table + Information).
  /// </summary>
  [Guid("6B0C5D52-3F7B-4F3B-9C7E-4B3B2D6C9E11")]
  public sealed class ManagerPanel : Panel
  {
    /// <summary>
    /// The document is stored as its runtime serial number and resolved through Doc on each use, so
    /// a closed document gives null and most actions return early.
    /// </summary>
    readonly uint _docSerial;
    readonly GridView _grid;
    readonly SearchBox _search;
    readonly Panel _details;
    readonly Panel _banner;
    /// <summary>
    /// Filter flags set from the Filter menu and read by ApplyFilter.
    /// </summary>
    bool _showOlder;
    bool _onlyUsed;
    /// <summary>
    /// True while ApplyFilter replaces the data store and restores the selection, so the selection
    /// handler skips the intermediate changes; ApplyFilter updates the details and highlight itself
    /// once it is done.
    /// </summary>
    bool _refilling;
    /// <summary>
    /// Values seen at the last rebuild; a count is never negative, so -1 makes the first comparison
    /// fail and forces a rebuild.
    /// </summary>
    int _lastRevision = -1, _lastObjects = -1, _lastDefinitions = -1;
    readonly BlockHighlight _highlight = new BlockHighlight();
    /// <summary>
    /// Every row, including older versions, sorted by name; the grid shows only the subset that
    /// ApplyFilter keeps.
    /// </summary>
    List<Row> _all = new List<Row>();

    public static Guid PanelId => typeof(ManagerPanel).GUID;

    public ManagerPanel(uint documentSerialNumber)
    {
      _docSerial = documentSerialNumber;
      Rhino.UI.EtoExtensions.UseRhinoStyle(this);

      _grid = new GridView { ShowHeader = true, AllowMultipleSelection = false, AllowColumnReordering = false, Border = BorderType.None };
      _grid.Columns.Add(new GridColumn
      {
        HeaderText = "Name", Width = 160, Resizable = true, Sortable = true,
        DataCell = new ImageTextCell { ImageBinding = Binding.Delegate<Row, Image>(r => r.Icon), TextBinding = Binding.Delegate<Row, string>(r => r.Name) }
      });
      _grid.Columns.Add(Column("Version", 56, r => r.Version));
      _grid.Columns.Add(Column("Units", 48, r => r.Units));
      _grid.Columns.Add(Column("Blocks", 52, r => r.Blocks));
      _grid.Columns.Add(Column("Variants", 60, r => r.Variants));
      // The Name column absorbs width changes so the fixed-width columns stay as they are.
      _grid.SizeChanged += (s, e) => FitNameColumn();
      _grid.SelectionChanged += (s, e) =>
      {
        if (_refilling)
          return;
        // A failure while showing details or highlighting is shown in the details pane instead of
        // escaping the UI event.
        try
        {
          ShowDetails();
          HighlightBlocks();
        }
        catch (Exception ex)
        {
          _details.Content = UiKit.Note("Parametric Blocks: " + ex.Message);
        }
      };
      _grid.CellDoubleClick += (s, e) => InsertSelected();
      _grid.ContextMenu = BuildMenu();

      _search = new SearchBox { PlaceholderText = "Search" };
      _search.TextChanged += (s, e) => ApplyFilter();

      _details = new Panel { Padding = new Padding(6, 4) };
      _banner = new Panel();

      // Declared before the toolbar is built so the click lambdas can capture them; each is
      // assigned before any click can happen, so the menus anchor to their own button.
      Control filterButton = null, menuButton = null, detailsScroll = null;

      var toolbar = new TableLayout { Spacing = new Size(3, 0) };
      toolbar.Rows.Add(new TableRow(
        Tool(RhinoIcons.Insert, "Insert", InsertSelected),
        Tool(RhinoIcons.Import, "Import a .gh as a Parametric Block Definition", () => Run("_PBImport")),
        Tool(RhinoIcons.Grasshopper, "Edit in Grasshopper", EditInGrasshopper),
        Tool(RhinoIcons.SelectBlocks, "Select blocks", SelectBlocks),
        filterButton = Tool(RhinoIcons.Filter, "Filter", () =>
        {
          var older = new CheckMenuItem { Text = "Show older versions", Checked = _showOlder };
          var used = new CheckMenuItem { Text = "Only definitions with blocks", Checked = _onlyUsed };
          // Toggling older versions forces a full Refresh, while the used-only toggle only filters
          // the existing rows again.
          older.CheckedChanged += (s2, e2) => { _showOlder = older.Checked; Refresh(true); };
          used.CheckedChanged += (s2, e2) => { _onlyUsed = used.Checked; ApplyFilter(); };
          new ContextMenu(older, used).Show(filterButton);
        }),
        new TableCell(_search, true),
        menuButton = Tool(RhinoIcons.Menu, "More", () => BuildMenu().Show(menuButton)),
        Tool(RhinoIcons.Help, "Help: the authoring guide online", () =>
          PBLinks.Open("https://docs.example/parametric-blocks/definition-authoring.md"))));
      var top = new TableLayout
      {
        Spacing = new Size(0, 4),
        Rows = { toolbar, _banner, new TableRow(new TableCell(_grid)) { ScaleHeight = true } }
      };

      detailsScroll = new Scrollable { Content = _details, Border = BorderType.None, ExpandContentWidth = true };
      // Keeps the details content 20 narrower than its scroller and never narrower than 120.
      detailsScroll.SizeChanged += (s, e) => _details.Width = Math.Max(120, detailsScroll.Width - 20);

      Content = new Panel
      {
        Padding = new Padding(4),
        Content = new Splitter
        {
          Orientation = Orientation.Vertical,
          Position = 220,
          FixedPanel = SplitterFixedPanel.None,
          Panel1 = top,
          Panel2 = detailsScroll
        }
      };

      // Polling and the save subscription exist only while the panel is loaded; the forced refresh
      // fills the grid straight away instead of waiting for the counts to change.
      Load += (s, e) =>
      {
        GrasshopperEditor.SavedInGrasshopper += OnSavedInGrasshopper;
        RhinoApp.Idle += OnIdle;
        Refresh(force: true);
      };
      UnLoad += (s, e) =>
      {
        GrasshopperEditor.SavedInGrasshopper -= OnSavedInGrasshopper;
        RhinoApp.Idle -= OnIdle;
        // Removes any highlight so it does not outlast the panel.
        ClearHighlight();
      };
    }

    void OnSavedInGrasshopper(uint doc, Guid id)
    {
      // Notifications for other documents are ignored.
      if (doc == _docSerial)
        Refresh(force: true);
    }

    void OnIdle(object sender, EventArgs e)
    {
      // A hidden panel does no work; when shown, the non-forced Refresh returns early unless
      // something changed.
      if (!Visible)
        return;
      try
      {
        Refresh(force: false);
      }
      catch (Exception ex)
      {
        _details.Content = UiKit.Note("Parametric Blocks: " + ex.Message);
      }
    }

    static Control Tool(Image image, string tip, Action action) => UiKit.FlatIcon(image, tip, action);

    static GridColumn Column(string header, int width, Func<Row, string> get)
    {
      return new GridColumn
      {
        HeaderText = header, Width = width, Resizable = true, Sortable = true,
        DataCell = new TextBoxCell { Binding = Binding.Delegate(get) }
      };
    }

    /// <summary>
    /// Gives the Name column the width the others leave. Example: a 400-wide grid minus 216 for the
    /// other four columns minus 22 gives 162, and the result is never below 90.
    /// </summary>
    void FitNameColumn()
    {
      var others = _grid.Columns.Skip(1).Sum(c => c.Width);
      _grid.Columns[0].Width = Math.Max(90, _grid.Width - others - 22);
    }

    ContextMenu BuildMenu()
    {
      ButtonMenuItem Item(string text, Image image, Action action)
      {
        var i = new ButtonMenuItem { Text = text, Image = image };
        i.Click += (s, e) => action();
        return i;
      }
      return new ContextMenu(
        Item("Insert…", RhinoIcons.Insert, InsertSelected),
        Item("Select blocks", RhinoIcons.SelectBlocks, SelectBlocks),
        new SeparatorMenuItem(),
        Item("Edit in Grasshopper", RhinoIcons.Grasshopper, EditInGrasshopper),
        Item("Update from file…", RhinoIcons.Update, () => Run("_PBUpdate")),
        Item("Regenerate blocks", RhinoIcons.Regenerate, RegenerateBlocks),
        new SeparatorMenuItem(),
        Item("Import…", RhinoIcons.Import, () => Run("_PBImport")),
        Item("Export…", RhinoIcons.Export, ExportSelected),
        new SeparatorMenuItem(),
        Item("Delete", RhinoIcons.Delete, DeleteSelected),
        Item("Purge unused variants", RhinoIcons.Purge, () => Run("_PBPurge")));
    }

    /// <summary>
    /// Resolved on every access; it can return null once the document is closed.
    /// </summary>
    RhinoDoc Doc => RhinoDoc.FromRuntimeSerialNumber(_docSerial);
    PBEngine Engine => ParamBlocksPlugin.Instance.EngineFor(Doc);
    Row Selected => _grid.SelectedItem as Row;

    // --- Data ---------------------------------------------------------------------------------

    void Refresh(bool force)
    {
      var doc = Doc;
      if (doc == null)
        return;

      var registry = ParamBlocksPlugin.Instance.RegistryFor(doc);
      // Cheap change check: a rebuild happens only if the revision, object count or active
      // definition count differs from the last snapshot.
      if (!force && registry.Revision == _lastRevision
        && doc.Objects.Count == _lastObjects && doc.InstanceDefinitions.ActiveCount == _lastDefinitions)
        return;
      _lastRevision = registry.Revision;
      _lastObjects = doc.Objects.Count;
      _lastDefinitions = doc.InstanceDefinitions.ActiveCount;

      var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
      var blocks = engine.Instances().Select(i => i.Item2).ToList();
      var variants = engine.Variants().Select(v => v.Item2).ToList();

      // Blocks and variants count only when both the id and the content hash match, so instances
      // made from an older version count toward that version's row. Example: with versions 1 and 2
      // of one id, Latest returns version 2, so version 1 gets the " (older version)" suffix and
      // IsLatest false.
      _all = registry.Definitions
        .Select(f => new Row
        {
          Record = f,
          IsLatest = ReferenceEquals(registry.Latest(f.Id), f),
          Icon = RhinoIcons.ParametricBlock,
          Name = f.Name + (ReferenceEquals(registry.Latest(f.Id), f) ? "" : " (older version)"),
          Version = f.Version.ToString(CultureInfo.InvariantCulture),
          Units = f.Units,
          Blocks = blocks.Count(b => b.DefinitionId == f.Id && b.DefinitionHash == f.ContentHash)
            .ToString(CultureInfo.InvariantCulture),
          Variants = variants.Count(v => v.DefinitionId == f.Id && v.DefinitionHash == f.ContentHash)
            .ToString(CultureInfo.InvariantCulture)
        })
        .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
      ApplyFilter();
    }

    /// <summary>
    /// Grid item; the display fields are strings bound to the columns, and Blocks is compared as
    /// text with "0" when filtering and deleting.
    /// </summary>
    sealed class Row
    {
      public DefinitionRecord Record;
      public bool IsLatest;
      public Image Icon { get; set; }
      public string Name { get; set; }
      public string Version { get; set; }
      public string Units { get; set; }
      public string Blocks { get; set; }
      public string Variants { get; set; }
    }

    void ApplyFilter()
    {
      // The selection is remembered by record, not by row; Refresh makes new Row objects, so
      // matching on the record keeps the same definition selected across rebuilds.
      var keep = Selected?.Record;
      var text = _search.Text?.Trim() ?? "";
      // A row is kept if it is the latest version or older versions are shown, if it has blocks or
      // that filter is off, and if its name contains the search text ignoring case, so "door"
      // matches "Front Door".
      var rows = _all.Where(r =>
        (_showOlder || r.IsLatest)
        && (!_onlyUsed || r.Blocks != "0")
        && (text.Length == 0 || r.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
      _refilling = true;
      try
      {
        _grid.DataStore = rows;
        // Selection is cleared first so only the remembered record, if it is still present, ends
        // up selected.
        _grid.UnselectAll();
        var index = keep == null ? -1 : rows.FindIndex(r => ReferenceEquals(r.Record, keep));
        if (index >= 0)
          _grid.SelectedRow = index;
      }
      finally { _refilling = false; }
      // Run once here because the selection handler was suppressed during the refill.
      ShowDetails();
      if (Selected != null)
        HighlightBlocks();
      else
        ClearHighlight();
    }

    // --- Details (Parameters table + Information, like a Linked Blocks definition) -----------

    void ShowDetails()
    {
      var row = Selected;
      // The banner belongs to the definition it was posted about — switching rows or
      // refreshing must not leave a stale "saved in Grasshopper" bar up.
      _banner.Content = null;
      // The start-up hint appears only when there are no definitions at all; an empty filtered
      // list shows a blank note.
      if (row == null)
      {
        _details.Content = UiKit.Note(_all.Count == 0 ? "No Parametric Block Definitions yet. Import a .gh to start." : "");
        return;
      }

      var f = row.Record;
      // A stored signature is used when present; otherwise the engine derives one from the record.
      var signature = f.Signature ?? Engine.SignatureOf(f);

      var table = new TableLayout { Spacing = new Size(10, 3), Padding = new Padding(14, 2, 0, 2) };
      table.Rows.Add(new TableRow(Header("Name"), Header("Type"), new TableCell(Header("Description"), true)));
      foreach (var input in signature.Inputs)
      {
        table.Rows.Add(new TableRow(
          new TableCell(new Label { Text = input.NickName }),
          new TableCell(new Label { Text = TypeOf(input), TextColor = UiKit.NoteColor }),
          new TableCell(new Label { Text = input.Description ?? "", Wrap = WrapMode.Word }, true)));
      }
      // The trailing scaled row takes up spare height so parameter rows stay packed under the
      // header.
      table.Rows.Add(new TableRow { ScaleHeight = true });

      var info = new List<string>();
      if (!string.IsNullOrEmpty(signature.Meta?.Description))
        info.Add(signature.Meta.Description);
      // For example "Units: mm · version 3".
      info.Add("Units: " + f.Units + " · version " + f.Version);
      if (signature.Dependencies.Count > 0)
        info.Add("Needs: " + string.Join("; ", signature.Dependencies));

      // Scrollable and anchored to the top-left of the panel: the table is sliced mid-row at the
      // boundary, so a vertically-centred layout would hide the header and the first row.
      _details.Content = new TableLayout
      {
        Spacing = new Size(0, 2),
        Rows =
        {
          UiKit.Section("Parameters"),
          new TableRow(table),
          UiKit.Section("Information"),
          new TableRow(new Panel { Padding = new Padding(14, 2, 0, 2), Content = UiKit.Note(string.Join("\n", info)) }),
          new TableRow { ScaleHeight = true }
        }
      };

      // Grasshopper posts the authored id when it saves a definition that is active in
      // Rhino; the pending bar turns that external action into an explicit update.
      var pending = GrasshopperEditor.PendingPath(_docSerial, f.Id);
      // The bar appears only while a save is pending for this definition. Both buttons clear the
      // pending entry first, so a later ShowDetails finds nothing and removes the bar.
      if (pending != null)
      {
        var apply = new Button { Text = "Update blocks", Image = RhinoIcons.Update };
        apply.Click += (s, e) =>
        {
          GrasshopperEditor.ClearPending(_docSerial, f.Id);
          // The path is quoted so the scripted command reads it as one argument even with spaces.
          Run("_-PBUpdate \"" + pending + "\"");
        };
        var dismiss = new Button { Text = "Dismiss" };
        dismiss.Click += (s, e) =>
        {
          GrasshopperEditor.ClearPending(_docSerial, f.Id);
          ShowDetails();
        };
        _banner.Content = new Panel
        {
          Padding = new Padding(6),
          BackgroundColor = HostUtils.RunningInDarkMode
            ? Color.FromArgb(90, 75, 30, 255) : Color.FromArgb(255, 244, 214, 255),
          Content = new StackLayout
          {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Items =
            {
              new StackLayoutItem(new Label { Text = "\"" + f.Name + "\" was saved in Grasshopper.", VerticalAlignment = VerticalAlignment.Center }),
              new StackLayoutItem(apply), new StackLayoutItem(dismiss)
            }
          }
        };
      }
    }

    static Label Header(string text)
    {
      return new Label { Text = text, Font = SystemFonts.Bold() };
    }

    static string TypeOf(InputDefinition i)
    {
      switch (i.Kind)
      {
        case InputKind.Number:
        case InputKind.Integer:
          // A NaN minimum means no range is shown; Min 0 and Max 10 give "Number 0–10".
          var range = double.IsNaN(i.Min)
            ? ""
            : " " + i.Min.ToString(CultureInfo.InvariantCulture) + "–" + i.Max.ToString(CultureInfo.InvariantCulture);
          return (i.Kind == InputKind.Number ? "Number" : "Integer") + range;
        case InputKind.Boolean: return "Toggle";
        case InputKind.Choice: return "Choice (" + i.Choices.Count + ")";
        case InputKind.Text: return "Text";
        // Uses the geometry type name, or "Geometry" when none is set, and adds " list" for list
        // inputs.
        case InputKind.Geometry: return (i.GeometryType ?? "Geometry") + (i.IsList ? " list" : "");
        default: return i.Kind.ToString();
      }
    }

    // --- Highlight & commands -----------------------------------------------------------------

    void HighlightBlocks()
    {
      var doc = Doc;
      if (doc == null)
        return;
      var selected = Selected;
      if (selected == null)
      {
        ClearHighlight();
        return;
      }
      // Ids that no longer resolve to an instance object are dropped by OfType, and hidden
      // instances are not highlighted.
      var instances = BlocksOf(selected.Record).Select(id => doc.Objects.FindId(id)).OfType<InstanceObject>().Where(o => o.Visible);
      _highlight.Set(instances);
      doc.Views.Redraw();
    }

    void ClearHighlight()
    {
      _highlight.Clear();
      Doc?.Views.Redraw();
    }

    void InsertSelected()
    {
      var row = Selected;
      // With no selection the interactive insert runs; otherwise the dash form is given the quoted
      // definition name.
      Run(row == null ? "_PBInsert" : "_-PBInsert \"" + row.Record.Name + "\"");
    }

    void EditInGrasshopper()
    {
      var row = Selected;
      if (row == null || Doc == null)
        return;
      GrasshopperEditor.Open(Doc, row.Record);
    }

    void ExportSelected()
    {
      var row = Selected;
      if (row == null)
        return;
      var dialog = new Rhino.UI.SaveFileDialog
      {
        Filter = "Grasshopper definition (*.gh)|*.gh",
        FileName = row.Record.Name + ".gh",
        Title = "Export Parametric Block Definition"
      };
      if (!dialog.ShowSaveDialog())
        return;
      // Writes the stored definition bytes as they are; File.WriteAllBytes replaces any existing
      // file at that path.
      File.WriteAllBytes(dialog.FileName, row.Record.GhBytes);
      RhinoApp.WriteLine("Exported \"{0}\" v{1} to {2}", row.Record.Name, row.Record.Version, dialog.FileName);
    }

    void SelectBlocks()
    {
      var row = Selected;
      var doc = Doc;
      if (row == null || doc == null)
        return;
      // The panel highlight is cleared and the previous selection replaced, so only this
      // definition's blocks end up selected.
      ClearHighlight();
      doc.Objects.UnselectAll();
      var ids = BlocksOf(row.Record);
      doc.Objects.Select(ids);
      doc.Views.Redraw();
      RhinoApp.WriteLine("Selected {0} block(s) of \"{1}\".", ids.Count, row.Record.Name);
    }

    void RegenerateBlocks()
    {
      var row = Selected;
      var doc = Doc;
      if (row == null || doc == null)
        return;
      doc.Objects.UnselectAll();
      // The blocks are selected before the regenerate command runs, leaving them selected when it
      // starts.
      doc.Objects.Select(BlocksOf(row.Record));
      Run("_PBRegenerate");
    }

    List<Guid> BlocksOf(DefinitionRecord f)
    {
      // Uses the same id-and-hash match as the counts in Refresh, so only blocks of this exact
      // version are returned.
      return ParamBlocksPlugin.Instance.EngineFor(Doc).Instances()
        .Where(i => i.Item2.DefinitionId == f.Id && i.Item2.DefinitionHash == f.ContentHash)
        .Select(i => i.Item1.Id).ToList();
    }

    void DeleteSelected()
    {
      var row = Selected;
      var doc = Doc;
      if (row == null || doc == null)
        return;
      // The block count from the last refresh blocks deletion while any instance of this version
      // exists.
      if (row.Blocks != "0")
      {
        MessageBox.Show(this, "\"" + row.Record.Name + "\" v" + row.Record.Version + " is used by " + row.Blocks + " block(s). Delete or detach them first.",
          "Parametric Blocks", MessageBoxType.Information);
        return;
      }
      var confirmed = MessageBox.Show(this, "Remove \"" + row.Record.Name + "\" from this document?",
        "Parametric Blocks", MessageBoxButtons.YesNo, MessageBoxType.Question);
      if (confirmed != DialogResult.Yes)
        return;
      Run("_-PBDelete \"" + row.Record.Name + "\"");
    }

    /// <summary>
    /// Runs the command string through Rhino's script runner with echo turned on.
    /// </summary>
    static void Run(string command) => RhinoApp.RunScript(command, true);
  }
}
