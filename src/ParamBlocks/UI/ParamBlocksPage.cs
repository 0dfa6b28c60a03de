using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using ParamBlocks.Commands;
using ParamBlocks.Core;

namespace ParamBlocks.UI;

/// <summary>
/// The parametric block's page in Rhino's Properties panel. The engine is looked up for
/// the document of the selection, so the panel follows the user between documents.
/// </summary>
internal sealed class ParamBlocksPage : ObjectPropertiesPage
{
    private readonly Panel _root = new() { Padding = new Eto.Drawing.Padding(8, 6) };
    private PanelModel? _model;
    /// <summary>
    /// Set while Rebuild builds the editors, so values they take on during construction do not
    /// reach Apply.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set while this page runs _PBSetParameter, so the UpdatePage that the command raises leaves
    /// the layout alone.
    /// </summary>
    private bool _busy;

    public override string EnglishPageTitle => "Parametric Block";
    public override string PageIconEmbeddedResourceString => RhinoIcons.ParametricBlockResource;
    public override object PageControl => _root;

    /// <summary>Instance references only.</summary>
    public override ObjectType SupportedTypes => ObjectType.InstanceReference;

    /// <summary>True while the panel is the one on show.</summary>
    public static bool IsActive { get; private set; }

    public override bool OnActivate(bool active)
    {
        IsActive = active;
        return base.OnActivate(active);
    }

    /// <summary>
    /// The page shows when at least one selected object is a parametric instance that is not a
    /// reference.
    /// </summary>
    public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e) =>
        e.Objects.Any(o => PBEngine.IsPBInstance(o) && !o.IsReference);

    public override void UpdatePage(ObjectPropertiesPageEventArgs e)
    {
        if (_busy) return; // the panel's own apply triggers this event; leave the layout alone
        var doc = e.Document ?? RhinoDoc.ActiveDoc;
        // An event with no objects falls back to the document's selection. With no document
        // either, the model is built from nothing and the empty note shows.
        var objects = (e.Objects is not null && e.Objects.Any())
            ? e.Objects : doc?.Objects.GetSelectedObjects(false, false) ?? Enumerable.Empty<RhinoObject>();
        Rebuild(doc, objects);
    }

    /// <summary>Rebuilds the whole layout from the current selection. Never throws.</summary>
    private void Rebuild(RhinoDoc? doc, IEnumerable<RhinoObject> objects)
    {
        _updating = true;
        try
        {
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // Reference objects are left out.
            _model = PanelModel.Build(engine, objects.Where(o => !o.IsReference));
            // Layout reads _model, so the model has to be assigned before this line.
            _root.Content = _model.IsEmpty ? UiKit.Note("No parametric block selected.") : Layout();
        }
        catch (Exception e)
        {
            // The error stays in the panel and the command line, not in Rhino's event handler.
            _root.Content = UiKit.Note("Parametric Blocks: " + e.Message);
            RhinoApp.WriteLine("Parametric Blocks panel error: " + e);
        }
        finally { _updating = false; }
    }

    private Control Layout()
    {
        var layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(4, 2) };
        layout.AddRow(new Label
        {
            Text = _model!.Title,
            Font = Eto.Drawing.SystemFonts.Bold(Eto.Drawing.SystemFonts.Default().Size + 1),
        });
        if (PanelModel.StateDescription(_model.State) is { } stateText)
        {
            layout.AddRow(new Label { Text = stateText, TextColor = UiKit.WarningColor, Wrap = WrapMode.Word });
        }
        layout.AddRow(UiKit.ButtonRow(
            UiKit.IconButton(RhinoIcons.Regenerate, "Regenerate", "Solve again (restores geometry edited with BlockEdit)", () => Run("_PBRegenerate")),
            UiKit.IconButton(RhinoIcons.SelectBlocks, "Select similar", "Select every block of this definition", () => Run("_PBSelectSimilar _Enter")),
            UiKit.IconButton(RhinoIcons.Detach, "Detach", "Turn into an ordinary block and drop the parametric link", () => Run("_PBDetach"))));

        layout.AddRow(UiKit.Section("Parameters"));
        if (_model.Rows.Count == 0)
        {
            layout.AddRow(UiKit.Note("No shared parameters."));
        }
        else
        {
            // Geometry rows edit in the viewport. Every other kind commits through Apply under the
            // row's name.
            layout.AddRow(UiKit.Rows(_model.Rows.Select(r => (r.Name, r.Description,
                (Control)(r.Kind == InputKind.Geometry
                    ? GeometryEditor(r)
                    : ParamEditors.Create(r, v => Apply(r.Name, v)))))));
        }

        if (_model.Messages.Count > 0)
        {
            layout.AddRow(UiKit.Section("Information"));
            // Grasshopper Remark ("WARN:" prefix): a symbol instead of the literal prefix.
            var text = string.Join("\n", _model.Messages.Select(m =>
                m.StartsWith(DefinitionGroups.WarningPrefix) ? "⚠ " + m[DefinitionGroups.WarningPrefix.Length..].Trim() : m));
            layout.AddRow(new Panel { Padding = new Eto.Drawing.Padding(14, 2, 0, 2), Content = new Label { Text = text, Wrap = WrapMode.Word } });
        }

        // A null row takes up the remaining height, so the rows stay at the top.
        layout.Add(null);
        return layout;
    }

    /// <summary>A geometry parameter edits in the viewport: select one block, then Edit.</summary>
    private Control GeometryEditor(ParamRow row)
    {
        var single = _model!.InstanceIds.Count == 1;
        // The ids are copied now, so a click acts on the blocks shown even after _model is
        // rebuilt.
        var ids = _model.InstanceIds.ToList();
        var edit = new Button
        {
            Text = "Edit…",
            ToolTip = single
                ? "Edit " + row.Name + " in the viewport with any Rhino tool"
                : "Select one block to edit its geometry",
            Enabled = single,
        };
        // The name is quoted so that a name containing spaces reaches the scripted command as one
        // argument.
        edit.Click += (_, _) => { if (Select(ids)) Run("_-PBEdit \"" + row.Name + "\""); };

        var summary = new Label { Text = row.Display, VerticalAlignment = VerticalAlignment.Center, TextColor = UiKit.NoteColor };
        return new TableLayout(new TableRow(new TableCell(summary, true), edit)) { Spacing = new Eto.Drawing.Size(6, 0) };
    }

    /// <summary>Selects the instances in the viewport, for commands that work on the selection.</summary>
    private static bool Select(List<Guid> ids)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return false;
        // Clear first, so the command sees these instances only.
        doc.Objects.UnselectAll();
        doc.Objects.Select(ids);
        return true;
    }

    private void Apply(string name, object? value)
    {
        if (_updating || _model is null || _busy) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;
        // The queue is filled first, because the command reads it once it starts.
        PBSetParameterCommand.Queue(_model.InstanceIds, name, value);
        _busy = true;
        bool ran;
        // The finally block clears _busy even when RunScript throws, so later updates are not
        // ignored.
        try { ran = RhinoApp.RunScript("_PBSetParameter", false); }
        finally { _busy = false; }
        // A command that could not be started never reads the queue, so it is cleared here.
        if (!ran)
        {
            PBSetParameterCommand.Clear();
            RhinoApp.WriteLine("Parametric Blocks: {0} was not changed. Finish the current command, then set it again.", name);
        }
        // Selection survives the batched solve, but rebuilding keeps the panel honest;
        // the echo is suppressed by _busy.
        Rebuild(doc, doc.Objects.GetSelectedObjects(false, false));
    }

    private static void Run(string command) => RhinoApp.RunScript(command, true);
}
