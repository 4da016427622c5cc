/*
 * A hidden command subscribes an overlay draw handler and turns on the shared mouse callback, so
 * each redraw previews the edges that would be added to a mesh's edge selection. On each overlay
 * draw with Ctrl and Shift held, EvalPositionAndExtend finds, for every mesh, the topology edge
 * nearest the cursor in screen pixels. It extends the selection from that edge and hands the
 * resulting edge indices to a callback. In this file that callback is DrawLines, which draws those
 * edges over the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace MeshCommands
{
  [CommandStyle(Style.Hidden)]
  public class TestSmartSelectEdgesCommand : Command
  {
    internal static RhinoViewport LastViewport;

    public override string EnglishName => "TestSmartSelect_Edges";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Removing the handler before adding it keeps a single subscription when the command runs
      // more than once, so edges are not drawn twice per frame.
      DisplayPipeline.DrawOverlay -= DisplayPipelineObjects;
      DisplayPipeline.DrawOverlay += DisplayPipelineObjects;
      // Once enabled, the mouse callback redraws the view on every mouse move, which reruns the
      // overlay handler and keeps the preview under the cursor.
      TestSelectionExtensionsPreview.Instance.Enabled = true;
      doc.Views.Redraw();
      return Result.Success;
    }

    private void DisplayPipelineObjects(object sender, DrawEventArgs e)
    {
      // Check for the appropriate conditions to display a preview
      if (!CtrlShiftAreDown)
        return;
      if (e.Viewport.ViewportType != ViewportType.StandardModelingViewport) //we're trying to find points on screen
        return;

      // Retrieve all meshes in the scene
      var meshList = e.RhinoDoc.Objects.GetObjectList(ObjectType.Mesh);

      // Call a function to compute the extended edge selection in the meshes
      var doThisWithLines = new Action<object, int[], Mesh, Guid>(DrawLines);
      // The display pipeline travels as the untyped state so DrawLines can cast it back; false
      // keeps the current selection intact.
      EvalPositionAndExtend(e.Viewport, e.Display, meshList, doThisWithLines, false);

      LastViewport = e.Viewport;
    }

    internal static bool CtrlShiftAreDown
    {
      get
      {
        // Only these two bits are compared, so Alt or other modifiers held at the same time still
        // pass.
        return (Keyboard.Modifiers & (Keys.Shift | Keys.Control)) == (Keys.Shift | Keys.Control);
      }
    }

    /// <summary>
    /// Meshes with no edge within 3 pixels of the cursor, or whose extension comes back null, never
    /// reach the callback.
    /// </summary>
    internal static void EvalPositionAndExtend(RhinoViewport viewport, object state, IEnumerable<RhinoObject> meshList, Action<object, int[], Mesh, Guid> doThisWithLines, bool unselectBeforeEvaluation)
    {
      var mouse = Mouse.Position;
      // Mouse.Position is in screen coordinates; converting to client coordinates matches the
      // pixel space of the World-to-Screen transform below.
      System.Drawing.Point currentMousePosition = viewport.ScreenToClient(new System.Drawing.Point((int)mouse.X, (int)mouse.Y));
      var xform = viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);

      foreach (var rhobj in meshList)
      {
        var selectedSubObjects = rhobj.GetSelectedSubObjects();
        int[] prevSelectedEdges = (selectedSubObjects == null)
           ? null
           : selectedSubObjects.Where
             (ci => ci.ComponentIndexType == ComponentIndexType.MeshTopologyEdge
             ).Select(ci => ci.Index).ToArray();

        var mesh = (Mesh)rhobj.Geometry;

        double minval = double.PositiveInfinity;
        int minidx = -1;
        for (int i = 0; i < mesh.TopologyEdges.Count; i++)
        {
          var line = mesh.TopologyEdges.EdgeLine(i);
          line.Transform(xform);
          // Dropping z makes the distance purely 2D in pixels, so depth does not matter and hidden
          // edges can win.
          line = new Line(line.FromX, line.FromY, 0, line.ToX, line.ToY, 0);

          // Passing true measures to the finite segment: with the cursor at (10,5) and an edge
          // from (0,0) to (4,0), the distance is about 7.8, so that edge is not picked.
          var dist = line.DistanceTo(new Point3d(currentMousePosition.X, currentMousePosition.Y, 0), true);
          // Strict less-than keeps the lower-indexed edge when two edges are equally close.
          if (dist < minval)
          {
            minidx = i;
            minval = dist;
          }
        }

        if (minidx != -1 && minval <= 3) // 3 == pick precision
        {
          // When unselecting, the picked edge is taken out of the previous selection before
          // extending, so the extension is computed as if it were not selected.
          if (unselectBeforeEvaluation && prevSelectedEdges != null && Array.IndexOf(prevSelectedEdges, minidx) != -1)
          {
            var prvList = new List<int>(prevSelectedEdges);
            prvList.Remove(minidx);
            prevSelectedEdges = prvList.ToArray();
          }

          int[] extension = mesh.ExtendSelectionByEdgeRidge(prevSelectedEdges, minidx, true);
          if (extension != null)
          {
            doThisWithLines.Invoke(state, extension, mesh, rhobj.Id);
          }
        }
      }
    }

    private static void DrawLines(object pipe, int[] extension, Mesh mesh, Guid id)
    {
      // The state must be a DisplayPipeline, or this cast throws.
      DisplayPipeline dp = (DisplayPipeline)pipe;
      for (int i = 0; i < extension.Length; i++)
        dp.DrawLine(mesh.TopologyEdges.EdgeLine(extension[i]), System.Drawing.Color.Beige);
    }

    protected void OnMouseMove(MouseCallbackEventArgs e)
    {
      //the only reason we need to redraw is to reevaluate the nearest edge
      //because it will change when the mouse moves
      if (CtrlShiftAreDown)
        e.View.Redraw();
    }

    protected void OnMouseDown(MouseCallbackEventArgs e)
    {
      if (e.CtrlKeyDown && e.ShiftKeyDown && e.MouseButton == MouseButton.Left)
      {
        // Cancelling stops the default click handling before the select command runs.
        e.Cancel = true;
        RhinoApp.RunScript("_" + "TestSmartSelect_Edges_Select", false);
      }
    }
  }
}
