/*
 * A single shared mouse callback that, once enabled, redraws the view on every move and release so
 * the overlay preview follows the cursor. A Ctrl+Shift left release runs the select command and
 * cancels the default handling.
 */
using System.Runtime.CompilerServices;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace MeshCommands
{
  internal class TestSelectionExtensionsPreview : MouseCallback
  {
    internal static readonly TestSelectionExtensionsPreview Instance = new TestSelectionExtensionsPreview();

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
      base.OnMouseMove(e);
      e.View.Redraw();
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
      base.OnMouseUp(e);
      // Only a release of the left button with both Ctrl and Shift held runs the select command.
      if (e.CtrlKeyDown && e.ShiftKeyDown && e.MouseButton == MouseButton.Left)
      {
        Rhino.RhinoApp.RunScript("TestSmartSelect_Edges_Select", false);
        e.Cancel = true;
      }
      e.View.Redraw();
    }
  }
}
