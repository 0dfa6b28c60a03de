/*
 * Lets the user pick one parametric block, set a value-match toggle and a state filter in an
 * option loop, then press Enter. It then replaces the current selection with every instance the
 * engine's FindSimilar returns. The chosen State index maps through the parallel StateValues array
 * to the filter string, with null standing for Any.
 */
using System;
using System.Collections.Generic;
using ParamBlocks.Core;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ParamBlocks.Commands;

public class PBSelectSimilarCommand : Command
{
    public override string EnglishName { get { return "PBSelectSimilar"; } }

    /// <summary>
    /// StateNames and StateValues are parallel by index, so reordering or adding to one needs the
    /// same change in the other.
    /// </summary>
    static readonly string[] StateNames = { "Any", "Stale", "MissingDefinition", "EditedWithBlockEdit" };
    static readonly string[] StateValues = { null, "stale", "missing-definition", "edited-variant" };

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var go = new GetObject();
        go.SetCommandPrompt("Select a parametric block");
        go.GeometryFilter = ObjectType.InstanceReference;
        // Only instances the engine recognises as parametric blocks can be picked.
        go.SetCustomGeometryFilter((obj, g, ci) => PBEngine.IsPBInstance(obj));
        go.EnablePreSelect(true, true);
        if (go.Get() != GetResult.Object) return Result.Cancel;

        // Enter selects; "Same values" toggle and State dropdown refine.
        OptionToggle same = new OptionToggle(false, "AnyValues", "SameValues");
        GetOption ask = new GetOption();
        ask.SetCommandPrompt("Match (Enter to select)");
        ask.AddOptionToggle("Match", ref same);
        int stateIndex = ask.AddOptionList("State", new List<string>(StateNames), 0);
        int stateChoice = 0;
        // Plain Enter returns Nothing, which is the signal to leave the loop and select.
        ask.AcceptNothing(true);
        while (true)
        {
            GetResult r = ask.Get();
            if (r == GetResult.Option)
            {
                // Only the State list is tracked here, because the toggle updates same through its
                // ref binding.
                if (ask.OptionIndex() == stateIndex) stateChoice = ask.Option().CurrentListOptionIndex;
                continue;
            }
            // Esc or any other result cancels without changing the selection.
            if (r != GetResult.Nothing) return Result.Cancel;
            break;
        }

        var plugin = ParamBlocksPlugin.Instance;
        List<Guid> ids = plugin.EngineFor(doc).FindSimilar(go.Object(0).ObjectId, same.CurrentValue, StateValues[stateChoice]);
        // Clearing first makes the result exactly the matched set rather than adding to what was
        // selected.
        doc.Objects.UnselectAll();
        int selected = doc.Objects.Select(ids);
        RhinoApp.WriteLine("Selected {0} block(s).", selected);
        doc.Views.Redraw();
        return Result.Success;
    }
}
