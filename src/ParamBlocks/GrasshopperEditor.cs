using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ParamBlocks.UI;

namespace ParamBlocks
{
    /// <summary>
    /// Lets the user edit the GH definition behind a block.
    /// The definition is written to a working folder and opened in its own GH tab. The version in
    /// memory does not change until GH has saved that file and the user updates the blocks from it.
    /// </summary>
    internal static class GrasshopperEditor
    {
        /// <summary>
        /// There is at most one session per document serial and definition id; Open reuses an
        /// existing one.
        /// </summary>
        static readonly List<Session> s_sessions = new List<Session>();

        /// <summary>one GH tab endpoint: the file, its watcher, and whether GH saved it</summary>
        sealed class Session
        {
            public uint Doc;
            public Guid DefinitionId;
            public string Name;
            public string Path;
            public FileSystemWatcher Watcher;
            public DateTime LastWrite;
            public bool Saved;
        }

        static GrasshopperEditor()
        {
            // a closed document's sessions end, and their watchers with them
            RhinoDoc.CloseDocument += (sender, e) =>
            {
                // ToList is needed because sessions are removed from the list during the loop.
                foreach (Session s in s_sessions.Where(x => x.Doc == e.Document.RuntimeSerialNumber).ToList())
                {
                    if (s.Watcher != null)
                        s.Watcher.Dispose();
                    s_sessions.Remove(s);
                }
            };
        }

        /// <summary>fires when the user saves the definition in GH, on the UI thread</summary>
        public static event Action<uint, Guid> SavedInGrasshopper;

        /// <summary>session folder for one GH tab per edited definition</summary>
        public static string WorkingFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "ParamBlocks", "edit"); }
        }

        /// <summary>Writes the definition's current file and opens it in a GH tab.</summary>
        public static void Open(RhinoDoc doc, ParamBlocks.Core.DefinitionRecord def)
        {
            Directory.CreateDirectory(WorkingFolder);
            Session s = s_sessions.FirstOrDefault(x => x.Doc == doc.RuntimeSerialNumber && x.DefinitionId == def.Id);
            if (s == null)
            {
                // Characters invalid in file names become '_', so "A/B" is written as "A_B.gh".
                string safe = new string(def.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                s = new Session
                {
                    Doc = doc.RuntimeSerialNumber,
                    DefinitionId = def.Id,
                    Name = def.Name,
                    // a folder of its own, so same-named definitions never share a file
                    Path = Path.Combine(WorkingFolder, doc.RuntimeSerialNumber + "-" + def.Id.ToString("N"), safe + ".gh"),
                };
                s_sessions.Add(s);
            }
            // The folder is created on every Open, not only for a new session, so a removed folder
            // does not stop the write.
            Directory.CreateDirectory(Path.GetDirectoryName(s.Path));
            // write the bundled version unless GH saved an edit that has not been taken yet
            if (!s.Saved)
                File.WriteAllBytes(s.Path, def.GhBytes);
            // This records the baseline time. The file this method just wrote is not later
            // mistaken for a save made in GH, because CheckSaved needs a later timestamp.
            s.LastWrite = File.GetLastWriteTimeUtc(s.Path);
            // Watch returns early if the session already has a watcher, so repeated Opens add no
            // second one.
            Watch(s);

            string error;
            if (!ParamBlocks.Solver.GhCanvas.Open(s.Path, out error))
            {
                RhinoApp.WriteLine("Parametric Blocks: " + error);
                return;
            }
            RhinoApp.WriteLine(
                "Editing \"{0}\" in Grasshopper ({1}). Save it there, then choose Update in the Parametric Block Manager.",
                def.Name, s.Path);
        }

        /// <summary>The saved file waiting to be taken, or null.</summary>
        public static string PendingPath(uint doc, Guid definitionId)
        {
            Session s = s_sessions.FirstOrDefault(x => x.Doc == doc && x.DefinitionId == definitionId && x.Saved);
            return s != null ? s.Path : null;
        }

        /// <summary>
        /// After the saved file is taken, the next Open writes the bundled version again.
        /// </summary>
        public static void ClearPending(uint doc, Guid definitionId)
        {
            foreach (Session s in s_sessions.Where(x => x.Doc == doc && x.DefinitionId == definitionId))
                s.Saved = false;
        }

        static void Watch(Session session)
        {
            if (session.Watcher != null)
                return;
            FileSystemWatcher w = new FileSystemWatcher(Path.GetDirectoryName(session.Path), Path.GetFileName(session.Path));
            // Created and Renamed are watched along with Changed, so a save that writes a new file
            // or renames one over the old file is also seen.
            w.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName;
            // Watcher events arrive off the UI thread, so they are marshalled to it before any
            // session state is touched.
            FileSystemEventHandler changed = (s, e) => RhinoApp.InvokeOnUiThread((Action)(() => CheckSaved(session)));
            w.Changed += changed;
            w.Created += changed;
            w.Renamed += (s, e) => RhinoApp.InvokeOnUiThread((Action)(() => CheckSaved(session)));
            w.EnableRaisingEvents = true;
            session.Watcher = w;
        }

        static void CheckSaved(Session session)
        {
            if (!File.Exists(session.Path))
                return;
            DateTime now = File.GetLastWriteTimeUtc(session.Path);
            // One save can raise several events. Those carrying the timestamp already recorded are
            // ignored, so each save is announced once.
            if (now <= session.LastWrite)
                return;
            session.LastWrite = now;
            session.Saved = true;
            RhinoApp.WriteLine("\"{0}\" was saved in Grasshopper. Update its blocks from the Parametric Block Manager (or PBUpdate).", session.Name);
            // The handler is copied to a local, so an unsubscribe between the null check and the
            // call cannot cause a null call.
            var handler = SavedInGrasshopper;
            if (handler != null)
                handler(session.Doc, session.DefinitionId);
        }
    }
}
