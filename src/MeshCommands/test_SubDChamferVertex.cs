/*
 * Asks for one SubD object and a vertex index, chamfers that vertex on a copy, prints the validity
 * log when the result is invalid, and then puts the copy in place of the selected object.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;
using Rhino.DocObjects;

namespace MeshCommands
{
    [
      Guid("35d210bb-cb35-4d7c-8eb7-a2d27C767864"),
      CommandStyle(Style.Hidden)
    ]
    public class TestSubDChamferVertexCommand : Command
    {
        public TestSubDChamferVertexCommand()
        {
        }
        
        public override string EnglishName => "TestSubDChamferVertex";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = Rhino.DocObjects.ObjectType.SubD;
                switch (go.Get())
                {
                    case GetResult.Object:
                        break;
                    default:
                        return go.CommandResult();
                }
                // Five is only the default offered at the prompt, and the typed value is not
                // compared with the vertex count here.
                int index = 5;
                Result rc = Rhino.Input.RhinoGet.GetInteger("Select index of vertex", false, ref index);
                // Any result other than success, including an entered cancel, ends the command as
                // Cancel.
                if (rc != Result.Success)
                    return Result.Cancel;


                Rhino.DocObjects.ObjRef objref = go.Object(0);
                // The chamfer is applied to a duplicate, so the document's object stays unchanged
                // until Replace.
                SubD sub = objref.SubD().Duplicate() as SubD;
                sub.ChamferVertex(index, DistancingMode.CommonDistance, 0.25);
                string log;
                if( !sub.IsValidWithLog(out log))
                {
                    RhinoApp.WriteLine("The reason this SubD is invalid is: ");
                    RhinoApp.WriteLine(log);
                }
                // The replacement runs whether or not the validity check passed.
                doc.Objects.Replace(objref, sub);
                doc.Views.Redraw();
                return Result.Success;
            }
        }
    }
}
