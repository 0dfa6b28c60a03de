/*
 * Serves solver calls through Grasshopper, keeping one opened DefinitionDocument per content hash
 * so that Inspect and Solve on the same definition share a single load. GhCanvas opens a file in
 * the Grasshopper editor on request. Dispose releases every cached document and empties the cache.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using ParamBlocks.Core;

namespace ParamBlocks.Solver {
    /// <summary>
    /// The solver PBEngine calls: one open <see cref="DefinitionDocument"/> a content hash, loaded once
    /// and reused by later solves.
    /// </summary>
    public sealed class GhSolver : ISolver, IDisposable {
        private readonly Dictionary<string, DefinitionDocument> _documents =
            new Dictionary<string, DefinitionDocument>(StringComparer.Ordinal);

        private DefinitionDocument Open(byte[] ghBytes, string contentHash) {
            // The cache is keyed by the hash alone: once a hash is loaded, any bytes passed later
            // with that hash are ignored.
            if (!_documents.TryGetValue(contentHash, out DefinitionDocument document)) {
                document = DefinitionDocument.Load(ghBytes);
                _documents[contentHash] = document;
            }
            return document;
        }

        public DefinitionSignature Inspect(byte[] ghBytes, string contentHash, List<string> errors, List<string> warnings = null) {
            DefinitionDocument document;
            try { document = Open(ghBytes, contentHash); }
            catch (Exception e) when (e is FormatException || e is ArgumentException) {
                errors.Add(e.Message);
                return null;
            }
            // Validation errors and warnings are appended to the caller's lists; warnings are
            // dropped when no list is passed.
            errors.AddRange(document.ValidationErrors);
            warnings?.AddRange(document.ValidationWarnings);
            return document.Signature;
        }

        /// <summary>
        /// No exceptions are caught here, so a load failure during a solve propagates to the
        /// caller.
        /// </summary>
        public SolveResult Solve(byte[] ghBytes, string contentHash, IReadOnlyDictionary<string, object> values)
            => Open(ghBytes, contentHash).Solve(values);

        public byte[] CompleteMeta(byte[] ghBytes, string name, string units, List<string> added)
            => DefinitionDocument.CompleteMeta(ghBytes, name, units, added);

        public void Dispose() {
            foreach (DefinitionDocument document in _documents.Values) document.Dispose();
            _documents.Clear();
        }
    }

    /// <summary>Opens a .gh file in the Grasshopper editor.</summary>
    public static class GhCanvas {
        public static bool Open(string path, out string error) {
            var io = new GH_DocumentIO();
            if (!io.Open(path)) {
                error = "Grasshopper could not open " + path;
                return false;
            }
            // The editor is shown and the document is registered with the document server before
            // it is made the active canvas's document.
            Grasshopper.Instances.ShowDocumentEditor();
            Grasshopper.Instances.DocumentServer.AddDocument(io.Document);
            Grasshopper.Instances.ActiveCanvas.Document = io.Document;
            error = null;
            return true;
        }
    }
}
