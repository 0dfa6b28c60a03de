using ParamBlocks.Core;
using ParamBlocks.Solver;
using Rhino;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace ParamBlocks
{
    /// <summary>
    /// Defers loading Grasshopper and constructing the GH solver until the first call that needs them.
    /// </summary>
    internal sealed class LazySolver : ISolver, IDisposable
    {
        /// <summary>
        /// Stays null until first use. A failed load leaves it null, so the next call tries again.
        /// </summary>
        GhSolver _inner;

        /// <summary>True once Grasshopper has been brought up.</summary>
        public bool IsLoaded
        {
            get { return _inner != null; }
        }

        GhSolver Inner
        {
            get
            {
                if (_inner != null)
                    return _inner;

                // The status message is cleared in finally, even when loading throws.
                StatusBar.SetMessagePane("Parametric Blocks: loading Grasshopper…");
                try
                {
                    // Rhino loads the Grasshopper plug-in on request; null means it could not be loaded.
                    if (RhinoApp.GetPlugInObject("Grasshopper") == null)
                        throw new InvalidOperationException("Grasshopper could not be loaded");

                    _inner = new GhSolver();
                }
                finally
                {
                    StatusBar.ClearMessagePane();
                }
                return _inner;
            }
        }

        public DefinitionSignature Inspect(byte[] ghBytes, string contentHash, List<string> errors, List<string> warnings = null)
        {
            return Inner.Inspect(ghBytes, contentHash, errors, warnings);
        }

        public SolveResult Solve(byte[] ghBytes, string contentHash, IReadOnlyDictionary<string, object> values)
        {
            return Inner.Solve(ghBytes, contentHash, values);
        }

        public byte[] CompleteMeta(byte[] ghBytes, string name, string units, List<string> added)
        {
            return Inner.CompleteMeta(ghBytes, name, units, added);
        }

        /// <summary>
        /// Loads Grasshopper now instead of on the first call that needs it; a failure is only reported.
        /// </summary>
        public void WarmUp()
        {
            // KeepAlive only forces the getter to run. A load failure is written to the command
            // line instead of being thrown.
            try { GC.KeepAlive(Inner); }
            catch (Exception e) { RhinoApp.WriteLine("Parametric Blocks: " + e.Message); }
        }

        public void Dispose()
        {
            // If Grasshopper was never loaded, disposing does nothing and does not load it.
            if (_inner != null)
                _inner.Dispose();
        }
    }
}
