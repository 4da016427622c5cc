using Rhino;
using Rhino.Geometry;

namespace MeshCommands
{
  /// <summary>
  /// Adds the NURBS patches of a SubD's limit surface to the document, and counts them
  /// and the faces that gave no patch.
  /// </summary>
  class PatchGetter : SubDPatchGetter
  {
    private readonly RhinoDoc m_doc;

    public PatchGetter(SubD subd, int patchLevel, RhinoDoc doc)
    {
      m_doc = doc;
    }

    public int SCount { get; private set; }
    public int XCount { get; private set; }

    public override bool AddPatch(NurbsSurface patch)
    {
      // A null patch and one the document fails to add both count in XCount, as do faces with no
      // patch.
      if (null == patch || System.Guid.Empty == m_doc.Objects.Add(patch))
      {
        XCount++;
        return false;
      }
      SCount++;
      return true;
    }

    public override void NoPatch(int faceIndex)
    {
      XCount++;
    }
  }
}
