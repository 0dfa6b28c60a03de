/*
 * Detaches picked parametric block instances one at a time through the document's engine and
 * prints each new block name or error. The command reports Success only when every instance
 * detached. BulkRun is a separate helper that runs an operation over a list of instance ids and
 * counts successes and failures. With more than one id, it shows a status-bar progress meter that
 * Esc can stop, and ids left after a stop count as not processed.
 */
using System;
using ParamBlocks.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace ParamBlocks.Commands;

public class PBDetachCommand : Command
{
    public override string EnglishName { get { return "PBDetach"; } }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var instances = CommandHelpers.GetInstances("Select parametric blocks to detach", false, out bool _);
        // An empty selection ends the command as Cancel without touching the engine.
        if (instances.Count == 0) return Result.Cancel;
        var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
        int n = 0;
        foreach (InstanceObject block in instances)
        {
            // A null name means the detach failed, and error carries the reason.
            string name = engine.Detach(block.Id, out string error);
            if (name == null)
            {
                RhinoApp.WriteLine("PBDetach error: " + error);
            }
            else
            {
                n++;
                RhinoApp.WriteLine("Detached as block \"{0}\".", name);
            }
        }
        doc.Views.Redraw();
        // Partial success still reports Failure. For example, with 3 selected and 2 detached, n is
        // 2 and the result is Failure, although those two stay detached.
        return n == instances.Count ? Result.Success : Result.Failure;
    }
}

internal static class BulkRun
{
    public sealed class Outcome
    {
        /// <summary>
        /// Ok plus Failed equals the items actually run, and NotProcessed counts the ids the loop
        /// never reached.
        /// </summary>
        public int Ok, Failed, NotProcessed;
        public bool Cancelled;
        public override string ToString() => Ok + " done" + (Failed > 0 ? ", " + Failed + " failed" : "") +
            (NotProcessed > 0 ? ", " + NotProcessed + " not processed (Esc)" : "");
    }

    /// <summary>Runs operation per instance; with more than one instance it shows a StatusBar
    /// progress meter and stops when Esc is pressed.</summary>
    public static Outcome Run(string title, System.Collections.Generic.IReadOnlyList<Guid> ids,
        Func<Guid, InstanceResult> operation, Action<InstanceResult> report = null)
    {
        var o = new Outcome();
        bool bulk = ids.Count > 1;
        bool cancel = false;
        // The lambda only sets the captured flag, which the loop checks between items.
        EventHandler escHandler = (s, e) => cancel = true;
        if (bulk)
        {
            RhinoApp.EscapeKeyPressed += escHandler;
            Rhino.UI.StatusBar.ShowProgressMeter(0, ids.Count, title, true, true);
        }
        int done = 0;
        try
        {
            foreach (var id in ids)
            {
                if (bulk)
                {
                    // Letting Rhino process pending events is what allows an Esc press to set
                    // cancel while the loop runs.
                    RhinoApp.Wait();
                    if (cancel) { o.Cancelled = true; break; }
                }
                var r = operation(id);
                report?.Invoke(r);
                if (r.Ok) o.Ok++; else o.Failed++;
                done++;
                if (bulk) Rhino.UI.StatusBar.UpdateProgressMeter(done, true);
            }
        }
        finally
        {
            // Runs even if operation throws, so the meter never stays on screen and the Esc
            // handler never stays attached.
            if (bulk)
            {
                Rhino.UI.StatusBar.HideProgressMeter();
                RhinoApp.EscapeKeyPressed -= escHandler;
            }
        }
        // With 10 ids and Esc pressed before the 4th, done is 3 and NotProcessed is 7.
        o.NotProcessed = ids.Count - done;
        return o;
    }
}
