// Stand-in for RhinoCommon's smart edge selection on meshes.
using System;

namespace Rhino.Geometry
{
  public partial class Mesh
  {
    public int[] ExtendSelectionByEdgeRidge(int[] previousSelection, int newEdge, bool iterativeExtension) => throw new NotImplementedException();
  }
}
