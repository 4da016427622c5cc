// Stand-in for RhinoCommon's document objects: the objects of the object table, references
// to them, their attributes and their selection, as MeshCommands and the host call them.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  [Flags]
  public enum ObjectType : uint
  {
    None = 0,
    Point = 1,
    Curve = 2,
    Surface = 4,
    Brep = 8,
    Mesh = 16,
    SubD = 32,
    Extrusion = 64,
    PolysrfFilter = 128,
    AnyObject = 0xFFFFFFFF
  }

  public enum CoordinateSystem { World, Camera, Clip, Screen }

  public class RhinoObject
  {
    static uint g_next_serial_number;
    static readonly Dictionary<uint, WeakReference<RhinoObject>> g_by_serial_number = new Dictionary<uint, WeakReference<RhinoObject>>();

    readonly HashSet<int> m_selected_edges = new HashSet<int>();
    readonly List<VisualAnalysisMode> m_analysis_modes = new List<VisualAnalysisMode>();

    internal RhinoObject(GeometryBase geometry)
    {
      Geometry = geometry;
      Attributes = new ObjectAttributes();
      lock (g_by_serial_number)
      {
        RuntimeSerialNumber = ++g_next_serial_number;
        g_by_serial_number[RuntimeSerialNumber] = new WeakReference<RhinoObject>(this);
      }
    }

    internal static RhinoObject Create(GeometryBase geometry)
    {
      switch (geometry)
      {
        case Mesh _: return new MeshObject(geometry);
        case Curve _: return new CurveObject(geometry);
        case SubD _: return new SubDObject(geometry);
        case Brep _: return new BrepObject(geometry);
        case Point _: return new PointObject(geometry);
        default: return new RhinoObject(geometry);
      }
    }

    public static RhinoObject FromRuntimeSerialNumber(uint serialNumber)
    {
      lock (g_by_serial_number)
      {
        if (g_by_serial_number.TryGetValue(serialNumber, out var reference) && reference.TryGetTarget(out RhinoObject obj) && obj.Document != null)
          return obj;
      }
      return null;
    }

    public GeometryBase Geometry { get; internal set; }

    public ObjectAttributes Attributes { get; set; }

    public Guid Id => Attributes.ObjectId;

    public RhinoDoc Document { get; internal set; }

    public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;

    public uint RuntimeSerialNumber { get; }

    internal HistoryRecord History { get; set; }

    internal bool IsSelectedFlag { get; set; }

    public int GroupCount => 0;

    public bool GripsOn { get; set; }

    /// <summary>A closed mesh or a closed SubD bounds a solid.</summary>
    public bool IsSolid => (Geometry as Mesh)?.IsClosed ?? (Geometry as SubD)?.IsSolid ?? (Geometry as Brep)?.IsSolid ?? false;

    #region selection
    /// <summary>
    /// Returns 1 both when selecting and when clearing, and never refuses; RhinoCommon's Select
    /// gives 0 when the object ends up unselected or could not be selected, and 2 for a persistent
    /// selection.
    /// </summary>
    public int Select(bool on)
    {
      IsSelectedFlag = on;
      return 1;
    }

    /// <summary>
    /// The five flags are ignored in this stub, so locked or hidden layers and grips do not block
    /// selection, unlike RhinoCommon, which honours them.
    /// </summary>
    public int Select(bool on, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility) => Select(on);

    /// <summary>0: not selected; 1: selected; 2: some of its parts are selected.</summary>
    public int IsSelected(bool checkSubObjects)
    {
      if (IsSelectedFlag)
        return 1;
      lock (m_selected_edges)
        return checkSubObjects && m_selected_edges.Count > 0 ? 2 : 0;
    }

    public ComponentIndex[] GetSelectedSubObjects()
    {
      lock (m_selected_edges)
      {
        if (m_selected_edges.Count == 0)
          return null;
        return m_selected_edges.OrderBy(i => i).Select(i => new ComponentIndex(ComponentIndexType.MeshTopologyEdge, i)).ToArray();
      }
    }

    public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight, bool persistentSelect)
    {
      // Only mesh topology edges can be picked in this stub, and any other component kind gives 0,
      // whereas RhinoCommon also selects faces, vertices and other sub-objects.
      if (componentIndex.ComponentIndexType != ComponentIndexType.MeshTopologyEdge || !(Geometry is Mesh mesh) ||
          componentIndex.Index < 0 || componentIndex.Index >= mesh.TopologyEdges.Count)
        return 0;
      lock (m_selected_edges)
      {
        if (select)
          m_selected_edges.Add(componentIndex.Index);
        else
          m_selected_edges.Remove(componentIndex.Index);
      }
      return 1;
    }

    internal void ClearSubObjectSelection()
    {
      lock (m_selected_edges)
        m_selected_edges.Clear();
    }
    #endregion

    #region meshes
    /// <summary>The meshes that stand for the object in a view or a render.</summary>
    public Mesh[] GetMeshes(MeshType meshType)
    {
      // The mesh type is ignored and the meshes are made anew on each call, whereas RhinoCommon
      // hands back the object's cached meshes of that type, which may be none until they are made.
      switch (Geometry)
      {
        case Mesh mesh: return new[] { mesh };
        case SubD subd: return new[] { subd.ToLimitSurfaceMesh(SubDDisplayParameters.CreateFromDisplayDensity(SubDDisplayParameters.DefaultDensity)) };
        case Brep brep: return new[] { brep.ToMesh() };
        default: return new Mesh[0];
      }
    }

    /// <summary>
    /// No meshing happens here and the parameters are ignored; the count is only the length of what
    /// GetMeshes gives.
    /// </summary>
    public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => GetMeshes(meshType).Length;

    public MeshingParameters GetRenderMeshParameters() => new MeshingParameters();
    #endregion

    #region analysis modes
    internal IEnumerable<VisualAnalysisMode> AnalysisModes
    {
      get { lock (m_analysis_modes) return m_analysis_modes.ToArray(); }
    }

    public bool InVisualAnalysisMode(VisualAnalysisMode mode)
    {
      lock (m_analysis_modes)
        return m_analysis_modes.Contains(mode);
    }

    public bool EnableVisualAnalysisMode(VisualAnalysisMode mode, bool enable)
    {
      if (mode == null)
        return false;
      lock (m_analysis_modes)
      {
        if (!enable)
          return m_analysis_modes.Remove(mode) && mode.Remove(this);
        if (m_analysis_modes.Contains(mode) || !mode.ObjectSupportsAnalysisMode(this))
          return false;
        m_analysis_modes.Add(mode);
      }
      mode.Apply(this);
      return true;
    }
    #endregion
  }

  public class MeshObject : RhinoObject
  {
    internal MeshObject(GeometryBase geometry) : base(geometry) { }
  }

  public class CurveObject : RhinoObject
  {
    internal CurveObject(GeometryBase geometry) : base(geometry) { }
  }

  public class PointObject : RhinoObject
  {
    internal PointObject(GeometryBase geometry) : base(geometry) { }
  }

  public class SubDObject : RhinoObject
  {
    internal SubDObject(GeometryBase geometry) : base(geometry) { }
  }

  public class BrepObject : RhinoObject
  {
    internal BrepObject(GeometryBase geometry) : base(geometry) { }
  }

  /// <summary>A reference to a document object, as a getter hands it back.</summary>
  public class ObjRef
  {
    readonly RhinoObject m_object;

    public ObjRef(RhinoObject rhinoObject)
    {
      m_object = rhinoObject;
      ObjectId = rhinoObject?.Id ?? Guid.Empty;
    }

    internal ObjRef(RhinoObject rhinoObject, RhinoView view) : this(rhinoObject)
    {
      View = view;
    }

    RhinoView View { get; }

    public Guid ObjectId { get; }

    /// <summary>The object, or the one that replaced it under the same id.</summary>
    public RhinoObject Object()
    {
      if (m_object?.Document != null)
        return m_object;
      return m_object == null ? null : RhinoDoc.OpenDocuments.Select(d => d.Objects.Find(ObjectId)).FirstOrDefault(o => o != null);
    }

    public GeometryBase Geometry() => Object()?.Geometry;
    public Mesh Mesh() => Geometry() as Mesh;
    public Curve Curve() => Geometry() as Curve;
    public SubD SubD() => Geometry() as SubD;
    public RhinoView SelectionView() => View ?? Object()?.Document?.Views.ActiveView;
  }

  public class ObjectAttributes
  {
    public Guid ObjectId { get; set; }
    public int LayerIndex { get; set; }
    public string Name { get; set; }
    public Geometry.Collections.UserDataList UserData { get; } = new Geometry.Collections.UserDataList();
    public List<int> MaterialRefs { get; private set; } = new List<int>();
    internal DisplayModeDescription DisplayModeOverride { get; private set; }

    public ObjectAttributes Duplicate()
    {
      var copy = (ObjectAttributes)MemberwiseClone();
      copy.MaterialRefs = new List<int>(MaterialRefs);
      return copy;
    }

    public bool SetDisplayModeOverride(DisplayModeDescription mode)
    {
      DisplayModeOverride = mode;
      return mode != null;
    }
  }
}

namespace Rhino.DocObjects.Custom
{
  /// <summary>A mesh object whose drawing is the plug-in's own.</summary>
  public abstract class CustomMeshObject : MeshObject
  {
    protected CustomMeshObject() : base(null) { }
    protected CustomMeshObject(Mesh mesh) : base(mesh) { }

    protected virtual void OnDraw(DrawEventArgs e) { }

    internal void Draw(DrawEventArgs e) => OnDraw(e);
  }
}
