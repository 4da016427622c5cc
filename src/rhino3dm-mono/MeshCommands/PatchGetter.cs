using Rhino;
using Rhino.Geometry;

namespace MeshCommands
{
  class PatchGetter : SubDPatchGetter
  {
    public PatchGetter(SubD subd, int patchLevel, RhinoDoc doc) { }
    public int SCount { get; private set; }
    public int XCount { get; private set; }
  }
}
