// Stand-in for RhinoCommon's display: the view, its viewport, display pipeline and conduits.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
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
    static readonly DisplayModeDescription g_wireframe = new DisplayModeDescription(new Guid("1c3a58fb-bd4e-4f8c-9d2b-a5e4a1c0a1f0"), false);
    internal static readonly DisplayModeDescription Shaded = new DisplayModeDescription(new Guid("6e2d1a3c-7f4b-4c1e-8a0d-2b9c5e7f3a11"), true);
    readonly Guid m_id;

    DisplayModeDescription(Guid id, bool shaded)
    {
      m_id = id;
      ShadedPipelineRequired = shaded;
    }

    public static Guid WireframeId => g_wireframe.m_id;
    /// <summary>
    /// Only the two modes made in this stub can be found, and any other id gives null, whereas
    /// Rhino looks the id up among all installed display modes.
    /// </summary>
    public static DisplayModeDescription GetDisplayMode(Guid id) => id == g_wireframe.m_id ? g_wireframe : id == Shaded.m_id ? Shaded : null;
    public bool WireframePipelineRequired => true;
    public bool ShadedPipelineRequired { get; }
    public DisplayPipelineAttributes DisplayAttributes { get; } = new DisplayPipelineAttributes();
  }

  public class DisplayPipelineAttributes
  {
    /// <summary>
    /// These attribute values are fixed here, while Rhino lets each display mode set them.
    /// </summary>
    public bool ShowCurves => true;
    public bool IgnoreHighlights => false;
    public MeshDisplayAttributes MeshSpecificAttributes { get; } = new MeshDisplayAttributes();
  }

  public class MeshDisplayAttributes
  {
    /// <summary>
    /// Fixed at black in this stub, where Rhino lets each display mode set this colour.
    /// </summary>
    public Color AllMeshWiresColor => Color.Black;
  }

  /// <summary>The one top view, rendered in software into a bitmap that the window shows.</summary>
  public class RhinoView
  {
    readonly RhinoDoc m_doc;

    internal RhinoView(RhinoDoc doc)
    {
      m_doc = doc;
    }

    public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

    /// <summary>The last picture Redraw rendered; lock the view to use it.</summary>
    internal Bitmap Image { get; private set; }

    public void Redraw()
    {
      try
      {
        lock (this)
        {
          Bitmap old = Image;
          Image = Render(ActiveViewport, ViewWindow.ClientSize);
          old?.Dispose();
        }
        ViewWindow.Invalidate(this);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("The view could not be drawn: {0}", ex.Message);
      }
    }

    public Bitmap CaptureToBitmap(Size size)
    {
      // This renders through a new viewport fitted to the scene, not the view's own viewport, so
      // it can differ from what the view shows, whereas Rhino captures the view as displayed.
      lock (this)
        return Render(new RhinoViewport(), size);
    }

    /// <summary>Objects, then the enabled conduits, then the overlay, fitted to what they draw.</summary>
    Bitmap Render(RhinoViewport viewport, Size size)
    {
      var bitmap = new Bitmap(size.Width, size.Height);
      using (Graphics graphics = Graphics.FromImage(bitmap))
      {
        graphics.Clear(Color.FromArgb(190, 190, 190));
        var pipeline = new DisplayPipeline(graphics, viewport);
        var bounds = new CalculateBoundingBoxEventArgs(pipeline, viewport, m_doc);
        RhinoObject[] objects = m_doc.Objects.ToArray();
        foreach (RhinoObject obj in objects)
          bounds.IncludeBoundingBox(obj.Geometry.GetBoundingBox(true));
        DisplayConduit[] conduits = DisplayConduit.EnabledConduits;
        foreach (DisplayConduit conduit in conduits)
          conduit.Bounds(bounds);
        viewport.Fit(bounds.Box, size);
        var e = new DrawEventArgs(pipeline, viewport, m_doc);
        foreach (RhinoObject obj in objects)
          pipeline.DrawObject(obj, e);
        foreach (DisplayConduit conduit in conduits)
          conduit.PostDraw(e);
        DisplayPipeline.RaiseDrawOverlay(e);
      }
      return bitmap;
    }
  }

  public class RhinoViewport
  {
    Transform m_world_to_screen = Transform.Identity;

    public ViewportType ViewportType => ViewportType.StandardModelingViewport;
    /// <summary>
    /// Every viewport here reports the shaded mode and a standard modelling type, and nothing can
    /// change them, unlike Rhino, where each viewport's display mode can be set.
    /// </summary>
    public DisplayModeDescription DisplayMode => DisplayModeDescription.Shaded;

    /// <summary>World to Screen (the viewport's pixels) is the one mapping asked for.</summary>
    public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
    {
      if (sourceSystem == destinationSystem)
        return Transform.Identity;
      if (sourceSystem == CoordinateSystem.World && destinationSystem == CoordinateSystem.Screen)
        return m_world_to_screen;
      // Any other pair of coordinate systems throws in this stub, whereas Rhino maps between all
      // of them.
      throw new NotSupportedException("This viewport maps World to Screen only.");
    }

    public System.Drawing.Point ScreenToClient(System.Drawing.Point screenPoint) =>
      new System.Drawing.Point(screenPoint.X - ViewWindow.Origin.X, screenPoint.Y - ViewWindow.Origin.Y);

    /// <summary>
    /// Always the world XY plane here, whereas Rhino returns the viewport's own construction plane.
    /// </summary>
    public Plane ConstructionPlane() => Plane.WorldXY;

    /// <summary>Looks down on the box from above, centred, filling 90% of the size.</summary>
    internal void Fit(BoundingBox box, Size size)
    {
      if (!box.IsValid || box.Diagonal.X + box.Diagonal.Y < 1e-9)
        box.Inflate(1);
      if (!box.IsValid)
        box = new BoundingBox(new Point3d(-1, -1, -1), new Point3d(1, 1, 1));
      double scale = 0.9 * Math.Min(size.Width / Math.Max(box.Diagonal.X, 1e-9), size.Height / Math.Max(box.Diagonal.Y, 1e-9));
      Point3d c = box.Center;
      Transform t = Transform.Identity;
      t.M00 = scale;
      t.M03 = size.Width / 2.0 - scale * c.X;
      t.M11 = -scale;
      t.M13 = size.Height / 2.0 + scale * c.Y;
      t.M22 = scale;
      t.M23 = -scale * c.Z;
      m_world_to_screen = t;
    }
  }

  public class DisplayPipeline
  {
    readonly Graphics m_graphics;
    readonly RhinoViewport m_viewport;

    internal DisplayPipeline(Graphics graphics, RhinoViewport viewport)
    {
      m_graphics = graphics;
      m_viewport = viewport;
    }

    public static event EventHandler<DrawEventArgs> DrawOverlay;

    internal static void RaiseDrawOverlay(DrawEventArgs e) => DrawOverlay?.Invoke(e.Display, e);

    PointF[] Screen(IEnumerable<Point3d> points)
    {
      Transform t = m_viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
      return points.Select(p => t * p).Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
    }

    /// <summary>Faces from the lowest up; each corner's part of a face gets that corner's colour.</summary>
    void Fill(Mesh mesh, Func<int, int, Color> colour)
    {
      foreach (int f in Enumerable.Range(0, mesh.Faces.Count).OrderBy(f => mesh.Faces.GetFaceCenter(f).Z))
      {
        PointF[] p = Screen(mesh.FacePoints(f));
        var centre = new PointF(p.Average(q => q.X), p.Average(q => q.Y));
        Func<int, int, PointF> middle = (a, b) => new PointF((p[a].X + p[b].X) / 2, (p[a].Y + p[b].Y) / 2);
        for (int i = 0, n = p.Length; i < n; i++)
          using (var brush = new SolidBrush(colour(f, i)))
            m_graphics.FillPolygon(brush, new[] { p[i], middle(i, (i + 1) % n), centre, middle(i, (i + n - 1) % n) });
      }
    }

    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material)
    {
      Color c = material.Diffuse;
      Fill(mesh, (f, corner) =>
      {
        double light = 0.4 + 0.6 * Math.Abs(mesh.FaceNormal(f).Z);
        return Color.FromArgb((int)(c.R * light), (int)(c.G * light), (int)(c.B * light));
      });
    }

    public void DrawMeshWires(Mesh mesh, Color color)
    {
      using (var pen = new Pen(color))
        for (int f = 0; f < mesh.Faces.Count; f++)
          m_graphics.DrawPolygon(pen, Screen(mesh.FacePoints(f)));
    }

    public void DrawPolyline(Polyline polyline, Color color, int thickness)
    {
      if (polyline.Count >= 2)
        using (var pen = new Pen(color, thickness))
          m_graphics.DrawLines(pen, Screen(polyline));
    }

    public void DrawLine(Line line, Color color) => DrawPolyline(new Polyline { line.From, line.To }, color, 1);

    /// <summary>An object of the document: selected ones in yellow, their selected edges thick.</summary>
    internal void DrawObject(RhinoObject obj, DrawEventArgs e)
    {
      Color wire = obj.IsSelected(false) != 0 ? Color.Yellow : Color.Black;
      if (obj is CustomMeshObject custom)
        custom.Draw(e);
      else if (obj.Geometry is Curve curve && curve.TryGetPolyline(out Polyline polyline))
        DrawPolyline(polyline, wire, 1);
      else if (obj.Geometry is Geometry.Point point)
      {
        PointF at = Screen(new[] { point.Location })[0];
        using (var brush = new SolidBrush(wire))
          m_graphics.FillRectangle(brush, at.X - 2, at.Y - 2, 5, 5);
      }
      else
        foreach (Mesh mesh in obj.GetMeshes(MeshType.Default))
        {
          if (mesh.VertexColors.Count == mesh.Vertices.Count && mesh.Vertices.Count > 0 && obj.Attributes.DisplayModeOverride?.ShadedPipelineRequired != false)
            Fill(mesh, (f, corner) => mesh.VertexColors[mesh.Faces[f].Corners[corner]]);
          DrawMeshWires(mesh, wire);
        }
      ComponentIndex[] edges = obj.GetSelectedSubObjects();
      if (edges != null && obj.Geometry is Mesh edged)
        foreach (Line line in edges.Select(c => edged.TopologyEdges.EdgeLine(c.Index)))
          DrawPolyline(new Polyline { line.From, line.To }, Color.Yellow, 3);
    }
  }

  public class DrawEventArgs : EventArgs
  {
    internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc)
    {
      Display = display;
      Viewport = viewport;
      RhinoDoc = doc;
    }

    public DisplayPipeline Display { get; }
    public RhinoViewport Viewport { get; }
    public RhinoDoc RhinoDoc { get; }
  }

  public class CalculateBoundingBoxEventArgs : DrawEventArgs
  {
    internal CalculateBoundingBoxEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc) : base(display, viewport, doc) { }

    internal BoundingBox Box = BoundingBox.Empty;

    public void IncludeBoundingBox(BoundingBox box) => Box.Union(box);
  }

  /// <summary>Draws into every view while it is enabled.</summary>
  public abstract class DisplayConduit
  {
    static readonly Runtime.EnabledList<DisplayConduit> g_enabled = new Runtime.EnabledList<DisplayConduit>();

    public bool Enabled
    {
      get => g_enabled.Contains(this);
      set => g_enabled.Set(this, value);
    }

    internal static DisplayConduit[] EnabledConduits => g_enabled.ToArray();

    internal void Bounds(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
    internal void PostDraw(DrawEventArgs e) => PostDrawObjects(e);
    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
  }
}
