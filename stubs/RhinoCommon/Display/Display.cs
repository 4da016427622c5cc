// Stand-in for RhinoCommon's display: the view, its viewport, display pipeline and conduits.
using System;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
  public enum ViewportType { StandardModelingViewport, DetailViewport }

  public class DisplayMaterial : IDisposable
  {
    public DisplayMaterial() { }
    public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
    public Color Diffuse { get; set; } = Color.White;
    public void Dispose() { }
  }

  public class DisplayModeDescription
  {
    public static Guid WireframeId => throw new NotImplementedException();
    public static DisplayModeDescription GetDisplayMode(Guid id) => throw new NotImplementedException();
    public bool WireframePipelineRequired => throw new NotImplementedException();
    public bool ShadedPipelineRequired => throw new NotImplementedException();
    public DisplayPipelineAttributes DisplayAttributes => throw new NotImplementedException();
  }

  public class DisplayPipelineAttributes
  {
    public bool ShowCurves => throw new NotImplementedException();
    public bool IgnoreHighlights => throw new NotImplementedException();
    public MeshDisplayAttributes MeshSpecificAttributes => throw new NotImplementedException();
  }

  public class MeshDisplayAttributes
  {
    public Color AllMeshWiresColor => throw new NotImplementedException();
  }

  public class RhinoView
  {
    internal RhinoView(RhinoDoc doc) { }
    public RhinoViewport ActiveViewport => throw new NotImplementedException();
    public void Redraw() { }
    public Bitmap CaptureToBitmap(Size size) => throw new NotImplementedException();
  }

  public class RhinoViewport
  {
    public ViewportType ViewportType => throw new NotImplementedException();
    public DisplayModeDescription DisplayMode => throw new NotImplementedException();
    public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem) => throw new NotImplementedException();
    public System.Drawing.Point ScreenToClient(System.Drawing.Point screenPoint) => throw new NotImplementedException();
    public Plane ConstructionPlane() => throw new NotImplementedException();
  }

  public class DisplayPipeline
  {
    public static event EventHandler<DrawEventArgs> DrawOverlay;
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => throw new NotImplementedException();
    public void DrawMeshWires(Mesh mesh, Color color) => throw new NotImplementedException();
    public void DrawPolyline(Polyline polyline, Color color, int thickness) => throw new NotImplementedException();
    public void DrawLine(Line line, Color color) => throw new NotImplementedException();
  }

  public class DrawEventArgs : EventArgs
  {
    public DisplayPipeline Display => throw new NotImplementedException();
    public RhinoViewport Viewport => throw new NotImplementedException();
    public RhinoDoc RhinoDoc => throw new NotImplementedException();
  }

  public class CalculateBoundingBoxEventArgs : DrawEventArgs
  {
    public void IncludeBoundingBox(BoundingBox box) => throw new NotImplementedException();
  }

  public abstract class DisplayConduit
  {
    public bool Enabled { get; set; }
    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
  }
}
