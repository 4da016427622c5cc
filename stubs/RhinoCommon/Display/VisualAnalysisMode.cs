// Stand-in for RhinoCommon's visual analysis modes: false-colour modes that objects are put into.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
  public enum AnalysisStyle { Wireframe, FalseColor, Texture }

  public abstract class VisualAnalysisMode
  {
    static readonly Dictionary<Type, VisualAnalysisMode> g_modes = new Dictionary<Type, VisualAnalysisMode>();

    /// <summary>The one instance of the mode's type, made on the first call.</summary>
    public static VisualAnalysisMode Register(Type customAnalysisModeType)
    {
      lock (g_modes)
      {
        if (!g_modes.TryGetValue(customAnalysisModeType, out VisualAnalysisMode mode))
          g_modes[customAnalysisModeType] = mode = (VisualAnalysisMode)Activator.CreateInstance(customAnalysisModeType);
        return mode;
      }
    }

    public static VisualAnalysisMode Find(Type t)
    {
      lock (g_modes)
        return g_modes.TryGetValue(t, out VisualAnalysisMode mode) ? mode : null;
    }

    public abstract string Name { get; }
    public abstract AnalysisStyle Style { get; }
    public Guid Id => GetType().GUID;
    public virtual bool ShowIsoCurves => false;
    public virtual bool ObjectSupportsAnalysisMode(RhinoObject obj) => true;
    protected virtual void UpdateVertexColors(RhinoObject obj, Mesh[] meshes) { }

    /// <summary>Colours the object's meshes, which the view fills with their colours.</summary>
    internal void Apply(RhinoObject obj) => UpdateVertexColors(obj, obj.GetMeshes(MeshType.Analysis));

    /// <summary>Takes away the colours this mode gave the object's meshes.</summary>
    internal bool Remove(RhinoObject obj)
    {
      foreach (Mesh mesh in obj.GetMeshes(MeshType.Analysis))
        if (mesh.VertexColors.Tag?.Id == Id)
          mesh.VertexColors.Destroy();
      return true;
    }
  }
}
