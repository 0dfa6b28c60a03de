using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ParamBlocks.Core;
using ParamBlocks.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ParamBlocks;

/// <summary>
/// Drives the guide-geometry editing gesture.  The decisions live in <see cref="GuideEditor"/>; this class wires a
/// session to Rhino: the preview conduit, re-solving while the companion command waits on a point or curve, the
/// observation that lets a guide the user drew afterwards become part of the block, and the bookkeeping that keeps
/// an abandoned session from leaving debris in the saved file.
/// </summary>
static class EditMode
{
	/// <summary>At most one solve per this many milliseconds, keeping a mouse gesture responsive.</summary>
	const int ThrottleMs = 150;

	/// <summary>
	/// Only one session exists at a time. It is bound to its document by runtime serial number, not
	/// by reference.
	/// </summary>
	static GuideEditor s_editor;
	static uint s_docSerial;
	static bool s_dirty;
	static DateTime s_lastSolve;

	static readonly PreviewConduit s_conduit = new PreviewConduit();
	static readonly List<Guid> s_added = new List<Guid>();
	static EditPanel s_panel;

	public static GuideEditor Current => s_editor;

	/// <summary>
	/// Each call subscribes the handlers again, so this must run once per process.
	/// </summary>
	public static void Attach ()
	{
		// A geometry command runs while an edit is in progress: the object it creates may be the next guide.
		RhinoDoc.AddRhinoObject += (s, e) => { Touch (e.TheObject); QueueForAdoption (e.TheObject); };
		RhinoDoc.DeleteRhinoObject += (s, e) => Touch (e.TheObject);
		RhinoDoc.UndeleteRhinoObject += (s, e) => Touch (e.TheObject);
		RhinoDoc.ReplaceRhinoObject += (s, e) => Touch (e.NewRhinoObject);
		RhinoApp.Idle += OnIdle;

		// The end of every command is handled like an idle moment as well.
		Command.EndCommand += (s, e) => OnIdle (s, EventArgs.Empty);

		RhinoDoc.CloseDocument += (s, e) => {
			// Only closing the document being edited cancels the session.
			if (s_editor != null && e.Document.RuntimeSerialNumber == s_docSerial) {
				Cancel();
			}
		};

		// A session that was force-closed (crash, process kill) leaves objects and layers behind in the saved file.
		RhinoDoc.EndOpenDocument += (s, e) => {
			// Merged or referenced files are not cleaned up; only a document opened in its own
			// right is.
			if (e.Merge || e.Reference) {
				return;
			}
			// The id is null when no session is running.
			int removed = GuideEditor.RemoveStrayTempObjects (e.Document, s_editor?.SessionId);
			if (removed > 0) {
				RhinoApp.WriteLine ("Parametric Blocks: restored {0} object(s) and layer(s) left by an unfinished edit.", removed);
			}
		};
	}

	/// <summary>Starts an editing session on a block.</summary>
	public static bool Begin (RhinoDoc doc, Guid instanceId, string input, out string error)
	{
		// A second session is refused until the current one ends.
		if (s_editor != null) {
			error = "already editing " + s_editor.Definition.Name + ": finish with Done or Cancel first";
			return false;
		}

		var editor = GuideEditor.Start (ParamBlocksPlugin.Instance.EngineFor (doc), instanceId, input, out error,
			PBSettings.ShowOriginalWhileEditing);
		if (editor == null) {
			return false;
		}

		// If the original's visibility did not end up as requested, it is set once more.
		if (editor.VisibilityDrifted() && !editor.SetOriginalVisible (editor.OriginalVisible)) {
			RhinoApp.WriteLine ("Parametric Blocks: Rhino did not hide the block; use \"Show original\" in the edit window to toggle it.");
		}

		// Static state is set only after Start succeeds, so a failed start leaves no session
		// behind.
		s_editor = editor;
		s_docSerial = doc.RuntimeSerialNumber;
		s_conduit.Enabled = true;
		s_conduit.ShowPreview = PBSettings.ShowPreview;
		s_conduit.SetContext (editor.ContextGeometry());
		s_panel = new EditPanel (editor, SwitchTo, show => {
			s_conduit.ShowPreview = show;
			doc.Views.Redraw();
		});
		s_panel.ShowNearRhino();

		// Marking the session dirty makes the next idle solve the first preview.
		MarkDirty();
		doc.Views.Redraw();
		return true;
	}

	static void SwitchTo (string input)
	{
		// Switching to the input already active is a no-op.
		if (s_editor == null || s_editor.Active.NickName == input) {
			return;
		}
		s_editor.SwitchTo (input);
		s_conduit.SetContext (s_editor.ContextGeometry());
		MarkDirty();
		RhinoDoc.FromRuntimeSerialNumber (s_docSerial)?.Views.Redraw();
	}

	public static void Reset ()
	{
		if (s_editor == null) {
			return;
		}
		s_editor.Reset();
		s_conduit.SetContext (s_editor.ContextGeometry());
		MarkDirty();
	}

	/// <summary>Completes the session, keeping the edit.</summary>
	public static InstanceResult Done ()
	{
		var editor = s_editor ?? throw new InvalidOperationException ("no edit session");
		var doc = RhinoDoc.FromRuntimeSerialNumber (s_docSerial);
		var result = editor.Commit();
		// Swapped also ends the session; any other failed commit leaves it open.
		if (result.Ok || result.Swapped) {
			End (doc);
		}
		// A failed solve keeps the session open.
		return result;
	}

	public static void Cancel ()
	{
		var editor = s_editor;
		if (editor == null) {
			return;
		}
		var doc = RhinoDoc.FromRuntimeSerialNumber (s_docSerial);
		editor.Cancel();
		End (doc);
	}

	static void End (RhinoDoc doc)
	{
		// Queued additions are dropped, so objects created after the session ends are never
		// adopted.
		s_editor = null;
		s_added.Clear();
		s_panel?.CloseFromCode();
		s_panel = null;
		s_conduit.Enabled = false;
		s_conduit.Clear();
		doc?.Views.Redraw();
	}

	static void MarkDirty () => s_dirty = true;

	static void Touch (RhinoObject obj)
	{
		// Only objects of the edited document that the session owns trigger a re-solve.
		if (s_editor != null && obj?.Document?.RuntimeSerialNumber == s_docSerial
			&& s_editor.Owns (obj)) {
			s_dirty = true;
		}
	}

	/// <summary>
	/// Objects added to the edited document that the session does not own yet are queued; whether they become part
	/// of the guide is decided when Rhino is idle.
	/// </summary>
	static void QueueForAdoption (RhinoObject obj)
	{
		if (s_editor != null && obj?.Document?.RuntimeSerialNumber == s_docSerial &&
			!s_editor.Owns (obj)) {
			s_added.Add (obj.Id);
		}
	}

	static void OnIdle (object sender, EventArgs e)
	{
		if (s_editor != null && s_added.Count > 0) {
			// The queue is copied and cleared first. Objects added while Adopt runs are queued for
			// the next pass instead of altering the list being counted. Count with a predicate
			// calls Adopt on every item, without stopping early.
			var pending = s_added.ToList();
			s_added.Clear();
			if (pending.Count (s_editor.Adopt) > 0) {
				s_dirty = true;
			}
		}

		// Re-applies the original's visibility when Rhino changed it; checked every idle.
		if (s_editor != null && s_editor.VisibilityDrifted()) {
			s_editor.SetOriginalVisible (s_editor.OriginalVisible);
		}

		// With ThrottleMs at 150, a change arriving 100 ms after the last solve waits. s_dirty
		// stays set, so a later idle or command end performs the solve.
		if (s_editor == null || !s_dirty || (DateTime.UtcNow - s_lastSolve).TotalMilliseconds < ThrottleMs) {
			return;
		}
		// The flag is cleared before solving, so a change made during the solve marks the session
		// dirty again.
		s_dirty = false;
		s_lastSolve = DateTime.UtcNow;

		var doc = RhinoDoc.FromRuntimeSerialNumber (s_docSerial);
		if (doc == null) {
			return;
		}
		try {
			var report = s_editor.Preview (out var items);
			// Preview geometry is drawn transformed into the edited block's placement.
			s_conduit.SetPreview (items.Select (g => g.Geometry), s_editor.InstanceXform);

			var warnings = new List<string>();
			if (!report.Ok) {
				warnings.AddRange (report.Errors);
			} else if (items.Count == 0) {
				warnings.Add ("This geometry produces nothing.");
			}
			if (s_editor.Ignored > 0) {
				warnings.Add (s_editor.Ignored + " object(s) ignored: " + s_editor.Active.NickName + " takes " +
					(s_editor.Active.IsList ? GeometryKinds.Noun (s_editor.Active.GeometryType, true) :
					"one " + GeometryKinds.Noun (s_editor.Active.GeometryType, false)) + ".");
			}
			s_panel?.Refresh (warnings.Count == 0 ? null : String.Join ("\n", warnings));
		} catch (Exception ex) {
			s_conduit.SetPreview (Enumerable.Empty<GeometryBase>(), Transform.Identity);
			s_panel?.Refresh (ex.Message);
		}
		doc.Views.Redraw();
	}

	/// <summary>
	/// Draws the under-construction geometry and the other guides, and makes sure they stay on screen: conduit geometry
	/// is clipped to the visible frustum, so off-screen guides are sent through CalculateBoundingBox here.
	/// </summary>
	sealed class PreviewConduit : DisplayConduit
	{
		readonly List<GeometryBase> _preview = new List<GeometryBase>();
		readonly List<GeometryBase> _context = new List<GeometryBase>();
		BoundingBox _box = BoundingBox.Empty;

		public bool ShowPreview { get; set; } = true;

		public void Clear ()
		{
			_preview.Clear();
			_context.Clear();
			_box = BoundingBox.Empty;
		}

		public void SetPreview (IEnumerable<GeometryBase> geometry, Transform xform)
		{
			_preview.Clear();
			// The material is rebuilt on every preview, so a changed preview colour takes effect;
			// 0.6 is its transparency.
			_material = new DisplayMaterial (PBSettings.PreviewColor, 0.6);
			foreach (var g in geometry) {
				// The geometry is duplicated so the transform never moves the editor's own
				// geometry.
				var draw = g.Duplicate();
				draw.Transform (xform);
				// The draw switch has no Extrusion case, so extrusions are converted to Breps to
				// be drawn at all.
				_preview.Add (draw is Extrusion e ? e.ToBrep() : draw);
			}
			UpdateBox();
		}

		public void SetContext (IEnumerable<GeometryBase> geometry)
		{
			_context.Clear();
			_context.AddRange (geometry);
			UpdateBox();
		}

		void UpdateBox ()
		{
			_box = BoundingBox.Empty;
			foreach (var g in _preview.Concat (_context)) {
				// The box covers both lists, so CalculateBoundingBox keeps even off-screen guides
				// from being clipped.
				_box.Union (g.GetBoundingBox (true));
			}
		}

		protected override void CalculateBoundingBox (CalculateBoundingBoxEventArgs e) => e.IncludeBoundingBox (_box);

		DisplayMaterial _material;

		protected override void PostDrawObjects (DrawEventArgs e)
		{
			var color = PBSettings.PreviewColor;
			if (ShowPreview) {
				foreach (var g in _preview) {
					switch (g) {
						case Brep b:
							e.Display.DrawBrepShaded (b, _material);
							e.Display.DrawBrepWires (b, color);
							break;
						case Mesh m:
							e.Display.DrawMeshShaded (m, _material);
							break;
						case Curve c:
							e.Display.DrawCurve (c, color, 2);
							break;
					}
				}
			}
			// Context guides are drawn whether or not the preview is shown, at alpha 150 of the
			// preview colour.
			var context = Color.FromArgb (150, color);
			foreach (var g in _context) {
				switch (g) {
					case Curve c:
						e.Display.DrawCurve (c, context, 1);
						break;
					case Rhino.Geometry.Point p:
						e.Display.DrawPoint (p.Location, PointStyle.ActivePoint, 4, context);
						break;
					case Brep b:
						e.Display.DrawBrepWires (b, context, 0);
						break;
					case Mesh m:
						e.Display.DrawMeshWires (m, context);
						break;
				}
			}
		}
	}
}
