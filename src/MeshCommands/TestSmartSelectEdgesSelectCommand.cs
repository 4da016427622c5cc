/*
 * A hidden command that passes every mesh in the document and the stored viewport to the shared
 * edge-extension routine, with SelectEdges as its callback.
 */
using System;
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
  public class TestSmartSelectEdgesSelectCommand : Command
  {
    public override string EnglishName => "TestSmartSelect_Edges_Select";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var meshList = doc.Objects.GetObjectList(ObjectType.Mesh);
      // The callback takes the document as object, which SelectEdges casts back to RhinoDoc.
      var doThis = new Action<object, int[], Mesh, Guid>(SelectEdges);

      TestSmartSelectEdgesCommand.EvalPositionAndExtend(TestSmartSelectEdgesCommand.LastViewport, doc, meshList, doThis, true);

      return Result.Success;
    }

    private static void SelectEdges(object doc, int[] extension, Mesh mesh, Guid id)
    {
      RhinoObject rhobj = ((RhinoDoc)doc).Objects.Find(id);
      // Each index is treated as a mesh topology edge and added to the selection.
      for (int i = 0; i < extension.Length; i++)
        rhobj.SelectSubObject(new ComponentIndex(ComponentIndexType.MeshTopologyEdge, extension[i]), true, true, true);
    }
  }
}
