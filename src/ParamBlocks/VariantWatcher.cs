using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using ParamBlocks.Core;

namespace ParamBlocks
{
    /// <summary>
    /// Catches block geometry changed behind a block's back — BlockEdit and the like on its
    /// definition — and says when a block now shows geometry other than what was computed.
    ///
    /// The change is only announced, never undone: the edit already happened and the user may want it.
    /// </summary>
    internal sealed class VariantWatcher
    {
        public void Attach()
        {
            RhinoDoc.InstanceDefinitionTableEvent += OnTableEvent;
            RhinoApp.Idle += OnIdle;
            // an edit command holds the document, so the idle pass can be late:
            // settle once the command ends as well
            Command.EndCommand += (s, e) => OnIdle(s, e);
        }

        void OnTableEvent(object sender, InstanceDefinitionTableEventArgs e)
        {
            if (e.EventType != InstanceDefinitionTableEventType.Modified)
                return;
            if (e.NewState == null || !PBNames.IsVariantName(e.NewState.Name))
                return;
            // Work is deferred to idle. The set folds repeated events for the same definition into
            // one entry.
            _queue.Add((e.Document.RuntimeSerialNumber, e.NewState.Index));
        }

        void OnIdle(object sender, EventArgs e)
        {
            if (_queue.Count == 0)
                return;
            // a definition can be reported modified after it was deleted; settle against the live document
            List<(uint, int)> changed = new List<(uint, int)>(_queue);
            _queue.Clear();
            foreach ((uint doc, int index) in changed)
            {
                RhinoDoc owner = RhinoDoc.FromRuntimeSerialNumber(doc);
                // The index can be past the end once definitions are removed.
                if (owner == null || index < 0 || index >= owner.InstanceDefinitions.Count)
                    continue;
                InstanceDefinition idef = owner.InstanceDefinitions[index];
                if (idef == null || idef.IsDeleted)
                    continue;

                // what the block carries must differ from what its geometry now is, otherwise the
                // change is the plug-in's own regeneration landing on the definition it just wrote
                VariantRecord v = PBEngine.ReadVariant(idef, out _);
                if (v == null || !PBEngine.IsVariantEdited(idef, v))
                    continue;

                // The checksum is part of the report key, so a later, different edit to the same
                // variant is reported again.
                string now = Hashing.GeometryChecksum(idef.GetObjects().Select(o => o.Geometry));

                // the same edit arrives as several events; report each distinct edited state once per session
                if (!_reported.Add((doc, idef.Name, now)))
                    continue;

                // Only parametric instances are counted among the references.
                int stale = idef.GetReferences(0).Count(o => PBEngine.IsPBInstance(o));
                RhinoApp.WriteLine(
                    "Parametric Blocks: variant {0} was edited with BlockEdit; {1} block(s) now show edited geometry. " +
                    "Run PBRegenerate on them to restore the computed geometry.", idef.Name, stale);
            }
        }

        readonly HashSet<(uint doc, int index)> _queue = new HashSet<(uint, int)>();

        /// <summary>edited variants already reported this session, keyed by their current geometry</summary>
        readonly HashSet<(uint doc, string name, string checksum)> _reported = new HashSet<(uint, string, string)>();
    }
}
