/*
 * Drives the plug-in's screens through their Eto controls: the manager panel, the object
 * properties page, the options page, the insert dialog and the edit panel. Commands go through
 * Host.Run, which runs the script and then raises idle, so panels refresh after each command. The
 * small helpers find a control by type and predicate in a container's Children, click buttons by
 * text or tooltip, raise mouse-up on image-view tools, and pick context-menu items. Play answers
 * the modal dialogs and message boxes that follow, in order, until it is disposed. Every test
 * starts from Host.NewDoc, and the options test restores the global settings it changes in its
 * finally block.
 */
using Eto.Forms;
using ParamBlocks.Core;
using ParamBlocks.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace ParamBlocks.Tests;

/// <summary>The screens, created and shown as Rhino does and driven through their controls.</summary>
public class ScreenTests
{
    /// <summary>
    /// The path is quoted so a temp folder with spaces stays one command-line token; with no path,
    /// a fresh copy of the unchanged sample is imported.
    /// </summary>
    static void Import(string path = null) => Host.Run($"_-PBImport \"{path ?? Host.SampleFile()}\"");

    /// <summary>
    /// Returns the first match and throws if there is none, so a missing control fails the test at
    /// this call.
    /// </summary>
    static T Find<T>(Container root, Func<T, bool> match = null) where T : Control => root.Children.OfType<T>().First(c => match == null || match(c));

    static IEnumerable<string> Texts(Container root) => root.Children.OfType<Label>().Select(l => l.Text);

    /// <summary>
    /// Matches on exact text or a tooltip prefix, so icon-only buttons can be clicked by the start
    /// of their tip; a null tooltip is treated as empty so it cannot match a non-empty prefix.
    /// </summary>
    static void Click(Container root, string text) => Find<Button>(root, b => b.Text == text || (b.ToolTip ?? "").StartsWith(text)).PerformClick();

    /// <summary>
    /// Tool icons are ImageViews, matched by exact tooltip and activated by raising mouse-up rather
    /// than a click.
    /// </summary>
    static void Tool(Container root, string tip) => Find<ImageView>(root, v => v.ToolTip == tip).RaiseMouseUp();

    /// <summary>
    /// Only ButtonMenuItem entries are searched, so check items and separators in the same menu are
    /// never matched.
    /// </summary>
    static void Menu(Control owner, string text) => owner.ContextMenu.Items.OfType<ButtonMenuItem>().First(i => i.Text == text).PerformClick();

    /// <summary>Plays the user on the next modal dialogs or message boxes, in order.</summary>
    static IDisposable Play(params Action<ModalEventArgs>[] answers)
    {
        // Answers are consumed in order, one for each Modal.Shown event; once the queue is empty,
        // later dialogs get no answer.
        var queue = new Queue<Action<ModalEventArgs>>(answers);
        EventHandler<ModalEventArgs> handler = (_, e) => { if (queue.Count > 0) queue.Dequeue()(e); };
        Modal.Shown += handler;
        // Disposing removes the handler, so answers that were never used cannot reach dialogs in
        // later tests.
        return new Unsubscribe(() => Modal.Shown -= handler);
    }

    /// <summary>
    /// Lets a using block scope the Modal.Shown subscription.
    /// </summary>
    sealed class Unsubscribe(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>
    /// One long walk through the manager panel, in which each step depends on the state left by the
    /// one before.
    /// </summary>
    [Fact]
    public void ManagerPanelListsDefinitionsAndRunsItsCommands()
    {
        var doc = Host.NewDoc();
        var withLibrary = Host.SampleWithLibrary();
        var panel = (ManagerPanel)Panels.GetPanel(ManagerPanel.PanelId, doc);
        var grid = Find<GridView>(panel);
        // A new document has no definitions, so the grid starts empty.
        Assert.Empty(grid.DataStore);

        // The quoted path is queued as keystrokes before the tool runs, so the tool's file prompt
        // reads it.
        RhinoApp.SendKeystrokes($"\"{withLibrary}\"", true);
        Tool(panel, "Import a .gh as a Parametric Block Definition");
        Host.Run("_-PBInsert Sample 0,0,0");
        // After one import and one insert, the first row reads name, version 1, units mm, and 1 in
        // columns 3 and 4; later steps show column 3 following the block count.
        Assert.Equal(new[] { "Sample", "1", "mm", "1", "1" }, Enumerable.Range(0, 5).Select(c => grid.CellText(0, c)));

        grid.SelectedRow = 0;
        Assert.Contains("Size", Texts(panel));
        // The details text combines units and version with the library dependency that
        // SampleWithLibrary wrote into the file.
        Assert.Contains(Texts(panel), t => t.Contains("Units: mm · version 1") && t.Contains("Needs: Looms 1.2 (Weaver"));
        // Selecting a row draws something in the last drawn view.
        Assert.NotEmpty(doc.Views.LastDrawn.Drawn);

        // The second insertion point is queued before the Insert tool prompts for it.
        RhinoApp.SendKeystrokes("10,0,0", true);
        Tool(panel, "Insert");
        Assert.Equal(2, Host.Blocks.Count);
        // Both blocks use the selected definition, so both become selected.
        Tool(panel, "Select blocks");
        Assert.Equal(2, doc.Objects.GetSelectedObjects(false, false).Count());

        Find<SearchBox>(panel).Text = "nothing";
        Assert.Empty(grid.DataStore);
        // "samp" matches "Sample", so the filter ignores case and matches part of a name.
        Find<SearchBox>(panel).Text = "samp";
        Assert.Single(grid.DataStore);

        var v2 = Path.Combine(Path.GetDirectoryName(withLibrary)!, "v2.gh");
        // The copy differs only in its meta version line, so the update brings in version 2 of the
        // same definition.
        File.WriteAllText(v2, File.ReadAllText(withLibrary).Replace("version: 1", "version: 2"));
        RhinoApp.SendKeystrokes($"\"{v2}\"", true);
        Menu(grid, "Update from file…");
        // An empty script only raises idle, which gives the grid its refresh after the update.
        Host.Run("");
        // Version column 1 now reads 2 and column 3 still reads 2, so both blocks moved to the new
        // version.
        Assert.Equal(new[] { "2", "2" }, new[] { grid.CellText(0, 1), grid.CellText(0, 3) });
        Tool(panel, "Filter");
        ContextMenu.LastShown.Items.OfType<CheckMenuItem>().First(i => i.Text == "Show older versions").Checked = true;
        // Showing older versions brings back the version 1 row, which makes two rows.
        Assert.Equal(2, grid.DataStore.Count());
        var used = ContextMenu.LastShown.Items.OfType<CheckMenuItem>().First(i => i.Text == "Only definitions with blocks");
        used.Checked = true;
        // No block uses version 1 any more, so only the version 2 row passes this filter.
        Assert.Single(grid.DataStore);
        used.Checked = false;

        grid.SelectedRow = 0;
        var exported = Path.Combine(Path.GetDirectoryName(withLibrary)!, "out.gh");
        RhinoApp.SendKeystrokes($"\"{exported}\"", true);
        Menu(grid, "Export…");
        // The export writes the selected definition's bytes unchanged, so it equals the v2 file
        // byte for byte.
        Assert.Equal(File.ReadAllBytes(v2), File.ReadAllBytes(exported));

        // Replacing the definition's geometry with a single point makes the block wrong until it
        // is regenerated.
        doc.InstanceDefinitions.ModifyGeometry(Host.Blocks[0].Block.InstanceDefinition.Index, new[] { new Point(Point3d.Origin) }, null);
        Menu(grid, "Regenerate blocks");
        // Regenerating solves again at size 1, whose shape reaches x = 100, the same scale at
        // which size 2 reaches 200 in SolverTests.
        Assert.Equal(100, Host.Box(Host.Blocks[0].Block).Max.X, 6);

        string said = null;
        // While blocks still use the definition, Delete only shows a message; the answer records
        // its text and does not confirm.
        using (Play(e => said = e.Text)) Menu(grid, "Delete");
        Assert.Contains("is used by 2 block(s)", said);
        Host.Run("_SelAll _Delete");
        Menu(grid, "Purge unused variants");
        // With every object deleted, purging leaves no variants in the engine.
        Assert.Empty(Host.Engine.Variants());
        // Idle refreshes the grid, so the counts in columns 3 and 4 drop to 0.
        Host.Run("");
        Assert.Equal(new[] { "0", "0" }, new[] { grid.CellText(0, 3), grid.CellText(0, 4) });
        // Answering Yes to the confirmation deletes the definitions, older versions included,
        // leaving the registry empty.
        using (Play(e => e.Result = DialogResult.Yes)) Menu(grid, "Delete");
        Assert.Empty(Host.Engine.Registry.Definitions);
    }

    [Fact]
    public void EditInGrasshopperOffersTheSavedFile()
    {
        var doc = Host.NewDoc();
        Import();
        Host.Insert();
        var panel = (ManagerPanel)Panels.GetPanel(ManagerPanel.PanelId, doc);
        var grid = Find<GridView>(panel);
        grid.SelectedRow = 0;
        // The tool reports through the console, so its output is captured to check the message.
        Assert.Contains("Editing \"Sample\" in Grasshopper", CaptureTool(panel, "Edit in Grasshopper"));
        var file = Grasshopper.Instances.ActiveCanvas.Document.FilePath;
        // Grasshopper opens a copy named after the definition inside the editor's working folder,
        // not the imported file.
        Assert.True(file.StartsWith(GrasshopperEditor.WorkingFolder) && file.EndsWith("Sample.gh"));

        var other = RhinoDoc.Create(null);
        Import();
        var otherGrid = Find<GridView>((ManagerPanel)Panels.GetPanel(ManagerPanel.PanelId, other));
        otherGrid.SelectedRow = 0;
        Menu(otherGrid, "Edit in Grasshopper");
        var otherFile = Grasshopper.Instances.ActiveCanvas.Document.FilePath;
        // A second document editing the same definition gets its own copy, so the two documents
        // never share a working file.
        Assert.NotEqual(file, otherFile);
        other.Dispose();
        RhinoDoc.ActiveDoc = doc;

        // The closed document's copy is touched as well, yet the check below expects exactly one
        // "saved" line.
        File.SetLastWriteTimeUtc(otherFile, DateTime.UtcNow.AddSeconds(2));
        File.WriteAllText(file, File.ReadAllText(file).Replace("version: 1", "version: 2"));
        // Moving the write time two seconds ahead makes the edit newer than the opened copy even
        // if timestamps are coarse.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(2));
        var said = "";
        // Polls up to 100 times at 50 ms, about 5 seconds, raising idle each time and collecting
        // every line printed.
        for (var i = 0; i < 100 && !said.Contains("was saved in Grasshopper"); i++) { Thread.Sleep(50); said += Host.Run(""); }
        Assert.Single(said.Split('\n'), l => l.Contains("was saved in Grasshopper"));
        Assert.Contains("\"Sample\" was saved in Grasshopper.", Texts(panel));
        Click(panel, "Dismiss");
        // Dismiss removes the notice from the panel.
        Assert.DoesNotContain("\"Sample\" was saved in Grasshopper.", Texts(panel));

        // A later write time counts as a new save, which brings the notice back with an Update
        // blocks button.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(4));
        for (var i = 0; i < 100 && !panel.Children.OfType<Button>().Any(b => b.Text == "Update blocks"); i++) { Thread.Sleep(50); Host.Run(""); }
        Click(panel, "Update blocks");
        Assert.Equal(2, Host.Engine.Registry.Definitions.Count);
        // The update registers the saved file as a second definition, and the only block now
        // points at that definition's content hash.
        Assert.Equal(Host.Engine.Registry.Definitions[1].ContentHash, Host.Blocks.Single().Record.DefinitionHash);
    }

    /// <summary>
    /// Captures console output like Host.Run, but around a tool click; Console.Out is restored even
    /// if the tool throws.
    /// </summary>
    static string CaptureTool(Container panel, string tip)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { Tool(panel, tip); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// Gets the plug-in's single ParamBlocksPage and, as Rhino does, updates it only when
    /// ShouldDisplay accepts the current selection.
    /// </summary>
    static ParamBlocksPage Page(RhinoDoc doc, out bool shown)
    {
        var page = PlugIn.GetObjectPropertiesPages().OfType<ParamBlocksPage>().Single();
        var e = new ObjectPropertiesPageEventArgs(doc);
        shown = page.ShouldDisplay(e);
        if (shown) page.UpdatePage(e);
        return page;
    }

    [Fact]
    public void PropertiesPageEditsTheSelectedBlocks()
    {
        var doc = Host.NewDoc();
        Import();
        var a = Host.Insert();
        var b = Host.Insert();
        // Block b gets a different Size and Label, so the two selected blocks disagree on those
        // rows.
        Host.Select(b.Id);
        Host.Run("_-PBSet Size 2");
        Host.Run("_-PBSet Label Other");
        doc.Objects.Add(new LineCurve(Point3d.Origin, new Point3d(1, 0, 0)), null);
        Host.Run("_SelLast");
        Page(doc, out var shown);
        // With only a curve selected, the page does not show.
        Assert.False(shown);

        Host.Select(a.Id, b.Id);
        var root = (Panel)Page(doc, out shown).PageControl;
        Assert.True(shown);
        var text = Find<TextBox>(root);
        // Losing focus without an edit writes nothing, so both labels keep their own values.
        text.RaiseLostFocus();
        Assert.Equal(new object[] { "Sample path", "Other" }, Host.Blocks.Select(x => x.Record.Params["Label"]));
        text.Text = "Sample path";
        text.RaiseKeyDown(Keys.Enter);
        Assert.Contains("Sample v1", Texts(root));
        // Size still differs between the blocks after the label commit, so "(varies)" remains.
        Assert.Contains("(varies)", Texts(root));
        Assert.Contains("Sample path", Texts(root));
        Find<NumericStepper>(root).Value = 3;
        // A stepper change is applied at once to every selected block, and the mixed marker then
        // goes away.
        Assert.All(Host.Blocks, x => Assert.Equal(3.0, x.Record.Params["Size"]));
        Assert.DoesNotContain("(varies)", Texts(root));

        var label = Find<TextBox>(root);
        label.Text = "WARN: check it";
        label.RaiseKeyDown(Keys.Enter);
        // A label that starts with "WARN: " is shown with a warning sign in place of the prefix,
        // so "WARN: check it" becomes "⚠ check it".
        Assert.Contains("⚠ check it", Texts(root));
        // Drop-down keys are the quoted choice values, while the record stores the display name
        // "Square" in Labels.
        Find<DropDown>(root).SelectedKey = "\"square\"";
        Assert.All(Host.Blocks, x => Assert.Equal("Square", x.Record.Labels["Style"]));
        Find<CheckBox>(root).Checked = true;
        Assert.All(Host.Blocks, x => Assert.Equal(true, x.Record.Params["Flip"]));

        // Size 0 makes the solve fail, as in SolverTests, and the page must be rebuilt to show the
        // new state.
        Find<NumericStepper>(root).Value = 0;
        Page(doc, out _);
        Assert.Contains(PanelModel.StateDescription("stale"), Texts(root));
        Find<NumericStepper>(root).Value = 1;
        doc.InstanceDefinitions.ModifyGeometry(Host.Blocks[0].Block.InstanceDefinition.Index, new[] { new Point(Point3d.Origin) }, null);
        Click(root, "Regenerate");
        // After the geometry is overwritten, Regenerate restores the size 1 shape, which reaches x
        // = 100.
        Assert.Equal(100, Host.Box(Host.Blocks[0].Block).Max.X, 6);

        Host.Select(a.Id);
        root = (Panel)Page(doc, out _).PageControl;
        Click(root, "Edit…");
        // Edit… enters edit mode on the selected block; the mode is cancelled by command right
        // after.
        Assert.Equal(a.Id, EditMode.Current!.InstanceId);
        Host.Run("_PBEditCancel");
        Host.Select(a.Id);
        Click(root, "Select similar");
        // Select similar picks every block of the same definition, here both.
        Assert.Equal(2, doc.Objects.GetSelectedObjects(false, false).Count());
        Host.Select(a.Id);
        Click(root, "Detach");
        // Detach turns the block into one the engine no longer lists, so one tracked block
        // remains.
        Assert.Single(Host.Blocks);
    }

    [Fact]
    public void OptionsPageReadsAndAppliesSettings()
    {
        var doc = Host.NewDoc();
        // Creates the Parts layer so the layer combo has a second entry to choose.
        OutputLayers.Ensure(doc, "Parts");
        var page = PlugIn.GetOptionsPages().OfType<OptionsPage>().Single();
        var root = (Panel)page.PageControl;
        // OnActivate loads the current settings into the controls before they are read.
        page.OnActivate(true);
        Assert.Equal(new[] { "Default", "Parts" }, Find<ComboBox>(root).Items.Select(i => i.Text));
        Assert.Equal("Default", Find<ComboBox>(root).Text);
        var purgeOnSave = Find<CheckBox>(root, c => c.Text == "Delete cached geometry on save");
        Assert.True(purgeOnSave.Checked);
        try
        {
            Find<ComboBox>(root).Text = "Parts";
            Find<ColorPicker>(root).Value = Eto.Drawing.Color.FromArgb(10, 20, 30);
            // Flipping every check box checks that each one is applied, whatever its default.
            foreach (var box in root.Children.OfType<CheckBox>()) box.Checked = !box.Checked;
            page.OnApply();
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // The engine takes the new home layer, the picked color with full alpha added, and the
            // flipped purge-on-recompute flag.
            Assert.Equal(("Parts", System.Drawing.Color.FromArgb(255, 10, 20, 30), false), (engine.HomeLayer, engine.EditColor, engine.PurgeOnRecompute));
            Assert.Equal((true, false, false, true, false),
                (PBSettings.ShowOriginalWhileEditing, PBSettings.ShowPreview, PBSettings.DoubleClickEdit, PBSettings.LoadGrasshopperAtStartup, PBSettings.PurgeOnSave));
            Import();
            // A block inserted after apply puts its generated objects on the Parts layer.
            Assert.Equal("Parts", doc.Layers[Host.Insert().InstanceDefinition.GetObjects()[0].Attributes.LayerIndex].Name);

            Click(root, "Copy diagnostics");
            Assert.Equal(Diagnostics.Text(doc), new Clipboard().Text);
        }
        finally
        {
            // Settings are global, so they are put back to their defaults even if an assertion
            // fails, keeping other tests independent of this one.
            PBSettings.HomeLayer = "Default";
            PBSettings.PreviewColor = PBSettings.DefaultPreviewColor;
            (PBSettings.ShowOriginalWhileEditing, PBSettings.ShowPreview, PBSettings.DoubleClickEdit) = (false, true, true);
            (PBSettings.LoadGrasshopperAtStartup, PBSettings.PurgeOnRecompute, PBSettings.PurgeOnSave) = (false, true, true);
        }
    }

    /// <summary>
    /// Turns a window-driving action into a Play answer for a dialog; message boxes carry no
    /// Dialog.
    /// </summary>
    static Action<ModalEventArgs> Dialog(Action<Window> play) => e => play(e.Dialog!);

    [Fact]
    public void InsertDialogPlacesTheBlockAsShown()
    {
        var doc = Host.NewDoc();
        Import();
        // Cancelling the dialog inserts nothing.
        using (Play(Dialog(d => Click(d, "Cancel")))) Host.Run("_PBInsert");
        Assert.Empty(Host.Blocks);

        using (Play(Dialog(d =>
        {
            Assert.Equal(new[] { "Sample" }, Find<DropDown>(d).Items.Select(i => i.Text));
            // The Size stepper is the one whose maximum is 5, which matches the slider range read
            // from the sample.
            Find<NumericStepper>(d, n => n.MaxValue == 5).Value = 2;
            Find<CheckBox>(d, c => c.Text == "Prompt").Checked = false;
            // The three 110-wide steppers are the placement fields, set here to 5, 2 and 90.
            var placement = d.Children.OfType<NumericStepper>().Where(n => n.Width == 110).ToList();
            (placement[0].Value, placement[1].Value, placement[2].Value) = (5, 2, 90);
            Click(d, "OK");
        }))) Host.Run("_PBInsert");
        var placed = Host.Blocks.Single();
        Assert.Equal(2.0, placed.Record.Params["Size"]);
        var box = Host.Box(placed.Block);
        // Extents are rounded to 6 decimals so floating-point error from the 90-degree rotation
        // does not break the comparison.
        Assert.Equal((-195.0, 5.0, 400.0), (Math.Round(box.Min.X, 6), Math.Round(box.Max.X, 6), Math.Round(box.Max.Y, 6)));

        var picked = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0, 30, 0) });
        doc.Objects.Add(picked, null);
        Host.Run("_SelLast");
        // Pick… closes the first dialog for picking, and a second dialog reopens showing the
        // count.
        using (Play(Dialog(d => Click(d, "Pick…")), Dialog(d =>
        {
            Assert.Contains("1 picked", Texts(d));
            Click(d, "OK");
        }))) Host.Run("_PBInsert 10,0,0");
        var withPick = Host.Blocks.Last();
        // The guide is stored relative to the insertion point: (0,30,0) minus (10,0,0) gives
        // (-10,30,0).
        Assert.Equal(new Point3d(-10, 30, 0), withPick.Record.Guides["Path"].Single().Points[1]);
        // Placed back at the insertion point, the guide ends at the picked curve's end, which
        // becomes the block's maximum corner.
        Assert.Equal(new Point3d(0, 30, 0), Host.Box(withPick.Block).Max);
    }

    [Fact]
    public void EditPanelSwitchesTogglesAndFinishes()
    {
        var doc = Host.NewDoc();
        // An Anchor point parameter with one stored point is added to the PB:IN group, giving the
        // block a second editable guide.
        Import(Host.SampleFile(d =>
        {
            var anchor = new Grasshopper.Kernel.Parameters.Param_Point { NickName = "Anchor" };
            anchor.SetPersistentData(new Point(new Point3d(1, 2, 0)));
            d.AddObject(anchor, false);
            d.Objects.OfType<Grasshopper.Kernel.Special.GH_Group>().First(g => g.NickName == "PB:IN").AddObject(anchor.InstanceGuid);
        }));
        var block = Host.Insert();
        Host.Select(block.Id);
        Host.Run("_-PBEdit Path");
        var panel = Application.Instance.Windows.OfType<EditPanel>().Single();
        var list = Find<RadioButtonList>(panel);
        // Each guide is listed by nickname with a count of its objects.
        Assert.Equal(new[] { "Path  ·  1 curve", "Anchor  ·  1 point" }, list.Items.Select(i => i.Text));
        list.SelectedKey = "Anchor";
        Assert.Equal("Anchor", EditMode.Current!.Active!.NickName);
        // Switching guides replaces the edit layer's contents with the Anchor's single point.
        Assert.IsType<Point>(EditMode.Current.EditLayerObjects().Single().Geometry);

        Find<CheckBox>(panel, c => c.Text == "Show original").Checked = true;
        Assert.False(doc.Objects.FindId(block.Id).IsHidden);
        Find<CheckBox>(panel, c => c.Text == "Show preview").Checked = false;
        Assert.False(PBSettings.ShowPreview);
        // The check box writes the global setting, so it is set back for other tests.
        PBSettings.ShowPreview = true;

        Host.Run("_SelAll _Delete");
        Click(panel, "Reset");
        // Reset brings back the guide's one curve after everything on the layer was deleted.
        Assert.Single(EditMode.Current.EditLayerObjects());
        Click(panel, "Done");
        Assert.Null(EditMode.Current);
        // Done ends edit mode and closes the panel.
        Assert.DoesNotContain(panel, Application.Instance.Windows);

        Host.Select(block.Id);
        Host.Run("_-PBEdit Path _SelAll _Delete");
        panel = Application.Instance.Windows.OfType<EditPanel>().Single();
        // Closing the panel instead of pressing Done, after the guide's objects were deleted, ends
        // edit mode at the next idle.
        panel.Close();
        Host.Run("");
        Assert.Null(EditMode.Current);
        // The block still has its one Path guide, so the deletion was not applied.
        Assert.Single(Host.Blocks.Single().Record.Guides["Path"]);
    }

    [Fact]
    public void NumberBoxCommitsStepsAtOnceAndTypingWhenDone()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        Host.Select(block.Id);
        var size = Find<NumericStepper>((Panel)Page(doc, out _).PageControl);
        double Size() => (double)Host.Blocks.Single().Record.Params["Size"];

        // After an arrow key, the value change counts as a step and is committed at once.
        size.RaiseKeyDown(Keys.Up);
        size.Value = 2;
        Assert.Equal(2.0, Size());
        // Any other key counts as typing, so the change waits and Size stays 2.
        size.RaiseKeyDown(Keys.None);
        size.Value = 3;
        Assert.Equal(2.0, Size());
        size.RaiseLostFocus();
        Assert.Equal(3.0, Size());
        // Enter commits typed text just as losing focus does.
        size.RaiseKeyDown(Keys.None);
        size.Value = 4;
        size.RaiseKeyDown(Keys.Enter);
        Assert.Equal(4.0, Size());
        size.RaiseKeyDown(Keys.None);
        size.Value = 3;
        // A step taken after typing commits too; the later focus loss leaves Size at 2.
        size.RaiseKeyDown(Keys.Down);
        size.Value = 2;
        size.RaiseLostFocus();
        Assert.Equal(2.0, Size());
        Host.Select(block.Id);
        Host.Run("_-PBSet Size 1");
        // After Size is changed by command, a focus loss with no pending typing does not write the
        // stepper's old value back.
        size.RaiseLostFocus();
        Assert.Equal(1.0, Size());
    }

    [Fact]
    public void PanelModelSharesRowsAcrossDefinitionsAndReadsTheEditedState()
    {
        var doc = Host.NewDoc();
        Import();
        // The second definition gets a new name and id text, and its third PB:IN object is
        // removed, which drops Flip.
        Import(Host.SampleFile(d =>
        {
            var meta = d.Objects.OfType<Grasshopper.Kernel.Special.GH_Panel>().First(p => p.NickName == "META");
            meta.UserText = meta.UserText.Replace("Sample", "Other").Replace("3d5b1c2a", "4d5b1c2a");
            d.Objects.OfType<Grasshopper.Kernel.Special.GH_Group>().First(g => g.NickName == "PB:IN").ObjectIDs.RemoveAt(2);
        }, "Other.gh"));
        var a = Host.Insert();
        Host.Run("_-PBInsert Other 0,0,0");
        var b = Host.Blocks.Last().Block;
        var model = PanelModel.Build(Host.Engine, new RhinoObject[] { a, b });
        Assert.Equal("2 blocks, 2 definitions", model.Title);
        // Only inputs that both definitions share get rows, so Flip is missing.
        Assert.Equal(new[] { "Size", "Style", "Label", "Path" }, model.Rows.Select(r => r.Name));
        Assert.Equal("1 curve", model.Rows.Last().Display);
        // The normal state has no description.
        Assert.Null(PanelModel.StateDescription(model.State));

        doc.InstanceDefinitions.ModifyGeometry(a.InstanceDefinition.Index, new[] { new Point(Point3d.Origin) }, null);
        // Changing one block's geometry by hand marks the selection as an edited variant.
        Assert.Equal("edited-variant", PanelModel.Build(Host.Engine, new RhinoObject[] { a, b }).State);
    }
}
