using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using ParamBlocks.Core;
using ParamBlocks.UI;
using ParamBlocks.Solver;

namespace ParamBlocks
{
    /// <summary>
    /// The plug-in owns the definition registry of each document. Commands and panels obtain it from here.
    /// </summary>
    public class ParamBlocksPlugin : PlugIn
    {
        public ParamBlocksPlugin()
        {
            // Set here because static members such as OnBeginSave reach the plug-in only through
            // Instance.
            Instance = this;
        }

        public static ParamBlocksPlugin Instance { get; private set; }

        /// <summary>
        /// Keyed by the document's runtime serial number. An entry is created on first request and
        /// removed when that document closes.
        /// </summary>
        readonly Dictionary<uint, DefinitionRegistry> _registries = new Dictionary<uint, DefinitionRegistry>();
        readonly LazySolver _solver = new LazySolver();
        /// <summary>
        /// MaxValue means no warm-up is pending, so the Idle handler returns at once until OnLoad
        /// sets a real time.
        /// </summary>
        DateTime _warmUpAfter = DateTime.MaxValue;
        readonly VariantWatcher _watcher = new VariantWatcher();

        const int DataMajor = 1;
        const int DataMinor = 0;

        public override PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.AtStartup; }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoDoc.CloseDocument += (s, e) => _registries.Remove(e.Document.RuntimeSerialNumber);
            RhinoDoc.BeginSaveDocument += OnBeginSave;
            _watcher.Attach();
            // when the setting asks for it, load Grasshopper from an Idle pass a second after startup,
            // outside any command
            if (PBSettings.LoadGrasshopperAtStartup)
                _warmUpAfter = DateTime.UtcNow.AddSeconds(1);
            RhinoApp.Idle += (s, e) =>
            {
                // Idle keeps firing, so this waits until the time has passed and no command is
                // running. It then resets to MaxValue, which makes the warm-up run once.
                if (DateTime.UtcNow < _warmUpAfter || Command.InCommand())
                    return;
                _warmUpAfter = DateTime.MaxValue;
                if (!_solver.IsLoaded)
                    _solver.WarmUp();
            };
            Panels.RegisterPanel(this, typeof(ManagerPanel), "Parametric Blocks",
                typeof(ParamBlocksPlugin).Assembly,
                RhinoIcons.ParametricBlockResource,
                PanelType.PerDoc);
            EditMode.Attach();
            NativeLayer.Initialize();
            PBSettings.Apply();
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            _solver.Dispose();
        }

        static void OnBeginSave(object sender, DocumentSaveEventArgs e)
        {
            // Export-selected saves and a missing document are left alone; only a full save
            // purges.
            if (!PBSettings.PurgeOnSave || e.ExportSelected || e.Document == null)
                return;
            // only what no block uses: after a block is deleted the variant it pointed to is unused
            // and would otherwise stay in the file forever; shared variants are never touched
            RhinoDoc doc = e.Document;
            // The purge goes into one undo record so that Undo restores the variants. The finally
            // block closes the record even if PurgeUnused throws.
            uint sn = doc.BeginUndoRecord("Delete unused parametric block geometry");
            int n;
            try { n = Instance.EngineFor(doc).PurgeUnused(); }
            finally { doc.EndUndoRecord(sn); }
            if (n > 0)
                RhinoApp.WriteLine("Parametric Blocks: deleted {0} cached variant(s) no block uses (Undo brings them back).", n);
        }

        protected override void OptionsDialogPages(List<OptionsDialogPage> pages)
        {
            pages.Add(new OptionsPage());
        }

        protected override void ObjectPropertiesPages(ObjectPropertiesPageCollection collection)
        {
            collection.Add(new ParamBlocksPage());
        }

        public DefinitionRegistry RegistryFor(RhinoDoc doc)
        {
            DefinitionRegistry r;
            if (!_registries.TryGetValue(doc.RuntimeSerialNumber, out r))
            {
                r = new DefinitionRegistry();
                _registries[doc.RuntimeSerialNumber] = r;
            }
            return r;
        }

        public PBEngine EngineFor(RhinoDoc doc)
        {
            // a new engine per call, so it always carries the current settings
            return new PBEngine(doc, RegistryFor(doc), _solver)
            {
                HomeLayer = PBSettings.HomeLayer,
                EditColor = PBSettings.PreviewColor,
                PurgeOnRecompute = PBSettings.PurgeOnRecompute,
                // hand each written instance to the native layer
                InstanceWritten = id => NativeLayer.Adopt(doc, id),
            };
        }

        /// <summary>writes whenever there is at least one definition to persist</summary>
        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            // True if any open document has a definition, not only the one being written.
            // WriteDocument then writes that document's registry as it is.
            foreach (DefinitionRegistry r in _registries.Values)
                if (r.Definitions.Count > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Writes the document's registry into the plug-in's own chunk of the file.
        /// </summary>
        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            // The version is written first. ReadDocument reads it first and refuses any major
            // above DataMajor.
            archive.Write3dmChunkVersion(DataMajor, DataMinor);
            archive.WriteDictionary(RegistryFor(doc).ToDictionary());
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            int major, serializedMinor;
            archive.Read3dmChunkVersion(out major, out serializedMinor);
            // Only the major number is compared: a file with a higher minor under the same major
            // is still merged.
            if (major > DataMajor)
            {
                // saved by a newer plug-in: leave the registry alone rather than guess at it
                RhinoApp.WriteLine("Parametric Blocks: this file was saved by a newer version of Parametric Blocks; its list of definitions was not read. Definitions are recovered from the blocks themselves instead.");
                return;
            }
            List<string> notes = new List<string>();
            // Merge reports its remarks through the list, and each one is echoed to the command
            // line.
            RegistryFor(doc).Merge(archive.ReadDictionary(), notes);
            foreach (string n in notes)
            {
                RhinoApp.WriteLine("Parametric Blocks: " + n);
            }
        }
    }
}
