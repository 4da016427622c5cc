// Stand-in for RhinoCommon's mesh refinement and crease information.
using System;

namespace Rhino.Geometry.MeshRefinements
{
  public enum CreaseEdges { Auto, MarkedCreases, MarkedAndNakedCreases, AutoAndMarked }
  public enum LoopFormula { Loop, LoopSchweiger, Warren }

  public class RefinementSettings
  {
    public int Level { get; set; } = 1;
    public CreaseEdges NakedEdgeMode { get; set; }
  }
}

namespace Rhino.Geometry
{
  public partial class Mesh
  {
    public static Mesh CreateRefinedCatmullClarkMesh(Mesh mesh, MeshRefinements.RefinementSettings settings) => throw new NotImplementedException();
    public static Mesh CreateRefinedLoopMesh(Mesh mesh, MeshRefinements.LoopFormula formula, MeshRefinements.RefinementSettings settings) => throw new NotImplementedException();
    public int[] ComputeAutoCreaseInformation() => throw new NotImplementedException();
  }
}

namespace Rhino.PrivateMeshCommands.MeshTypes
{
  [Flags]
  public enum LogicVertexType
  {
    Unknown = 0,
    ValenceE4 = 1,
    ValenceE5 = 2,
    ValenceE6 = 4,
    ValenceE8 = 8,
    ConditionSingular = 16,
    CreaseSmooth = 32,
    CreaseSharp = 64,
    CreaseFirmness = 128
  }

  public enum CreaseAnalysisStyle
  {
    Topology = 31,
    Creasing = 224,
    All = 255
  }
}

namespace Rhino.PrivateMeshCommands
{
  [AttributeUsage(AttributeTargets.Field)]
  public class HelpInfoAttribute : Attribute
  {
    public HelpInfoAttribute(string description)
    {
      Description = description;
    }

    public string Description { get; }

    public static HelpInfoAttribute HelpValue(object value) => throw new NotImplementedException();
  }
}

namespace Rhino.Render
{
  public class MappingTag
  {
    public Guid Id { get; set; }
    public Geometry.Transform MeshTransform { get; set; }
    public uint MappingCRC { get; set; }
  }
}
