/*
 * Builds a plain-text support report for the plug-in and one document. The report covers the
 * version, the loaded definitions, the blocks grouped by state, blocks whose definition is
 * missing, unused variants and their payload size, recovery errors and native-layer status. Text
 * joins the lines, and CopyToClipboard puts the result on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using ParamBlocks.Core;
using Rhino;

namespace ParamBlocks;

/// <summary>A report of the plug-in's state for support.</summary>
static class Diagnostics
{
	public static string Version => typeof(Diagnostics).Assembly.GetName().Version.ToString (3);

	public static IEnumerable<string> Lines (RhinoDoc doc)
	{
		yield return "Parametric Blocks " + Version + " (file schema 2), Rhino " +
			RhinoApp.Version;

		// Without a document, the report is only the version line.
		if (doc == null) {
			yield break;
		}
		var registry = ParamBlocksPlugin.Instance.RegistryFor (doc);
		yield return "Document: " + (String.IsNullOrEmpty (doc.Path) ? "(unsaved)" : doc.Path) + ", units " +
			doc.ModelUnitSystem;

		yield return "Parametric Block Definitions: " + registry.Definitions.Count;
		foreach (var d in registry.Definitions) {
			// Only the first ten characters of the content hash are shown.
			yield return "  " + d.Name + " v" + d.Version + "  id " + d.Id + "  units " + d.Units + "  hash " +
				d.ContentHash [..10] + "  (" + d.GhBytes.Length.ToString ("N0") + " bytes)";
		}

		var engine = ParamBlocksPlugin.Instance.EngineFor (doc);
		var variants = engine.Variants ().ToList ();
		var instances = engine.Instances ().ToList ();
		yield return "Blocks: " + instances.Count + "  " + String.Join (", ",
			instances.GroupBy (i => i.Item2.State).Select (g => g.Key + " " + g.Count ()));
		// A block counts as orphaned when the registry has no definition that matches both its id
		// and its hash.
		int orphaned = instances.Count (i => registry.Find (i.Item2.DefinitionId, i.Item2.DefinitionHash) == null);
		if (orphaned > 0) {
			yield return "  " + orphaned + " blocks use definitions not loaded yet (recovered from their variants when needed).";
		}

		var stale = variants.Where (v => v.Item1.GetReferences (1).Length == 0).ToList ();
		// Missing payloads count as zero bytes, so 3072 bytes in total prints as "3 KB".
		yield return "Variants (hidden block definitions): " + variants.Count + ", " + stale.Count + " unused (" +
			(stale.Sum (v => v.Item2.Payload?.Length ?? 0) / 1024.0).ToString ("N0") + " KB of definition payloads; PBPurge removes them)";

		foreach (string problem in registry.RecoveryErrors) {
			yield return "  recovery problem: " + problem;
		}

		yield return "Native layer: " + NativeLayer.Status +
			(NativeLayer.IsAvailable ? " (" + instances.Count (i => NativeLayer.IsAdopted (doc, i.Item1.Id)) + " of " + instances.Count + " blocks native)" : "");
	}

	public static string Text (RhinoDoc doc) => String.Join (Environment.NewLine, Lines (doc));

	public static bool CopyToClipboard (string text)
	{
		// A clipboard failure is written to the command line and returned as false instead of
		// being thrown.
		try {
			new Clipboard().Text = text;
			return true;
		} catch (Exception e) {
			RhinoApp.WriteLine ("Parametric Blocks: could not copy to the clipboard: " + e.Message);
			return false;
		}
	}
}
