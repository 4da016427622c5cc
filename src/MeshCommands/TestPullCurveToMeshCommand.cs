/*
 * Hidden test command that reuses the mesh-and-curve prompt of the split-with-curve command, with
 * the document's amended tolerance. It adds each curve pulled onto the mesh to the document so the
 * pulled result can be inspected. A Nothing result from the helper means input is ready; any other
 * result ends the command with that result.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace MeshCommands
{
    [CommandStyle(Style.Hidden)]
    public class TestPullCurveToMeshCommand : Command
    {
        public override string EnglishName
        {
            get { return "TestPullCurveToMesh"; }
        }
        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double tolerance = doc.GetAdmendedTolerance();
            Mesh mesh;
            ObjectAttributes attributes;
            Rhino.Collections.RhinoList<PolylineCurve> pulled_curves_list;
            var rc = NewSplitMeshWithCurveCommand.RequestMeshAndPulledCurves(doc, tolerance, out mesh, out attributes, out pulled_curves_list);
            if (rc != Result.Nothing)
                return rc;
            
            for(int i=0;i< pulled_curves_list.Count; i++)
                doc.Objects.AddCurve(pulled_curves_list[i]);


            return Rhino.Commands.Result.Success;
        }
    }
}
