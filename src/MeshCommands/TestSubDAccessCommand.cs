/*
 * Times direct edits to SubD vertex positions: a picked SubD is duplicated, every vertex is nudged
 * along Y in 200 timed passes, the edited limit-surface mesh is added to the document, and the
 * elapsed milliseconds are printed.
 */
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;

namespace MeshCommands
{
  [System.Runtime.InteropServices.Guid("1968745e-6fd2-447e-8a9d-59daa61c8327")]
  [CommandStyle(Style.Hidden)]
  public class TestSubDAccessCommand : Command
  {
    public override string EnglishName => "TestSubDAccess";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      using (var go = new Rhino.Input.Custom.GetObject())
      {
        go.GeometryFilter = Rhino.DocObjects.ObjectType.SubD;
        if (go.Get() != Rhino.Input.GetResult.Object)
          return go.CommandResult();

        var subd = go.Object(0).SubD();

        var sw = new System.Diagnostics.Stopwatch();
        // Edits go to the duplicate, leaving the picked object's SubD unchanged.
        Rhino.Geometry.SubD edit_subd = subd.Duplicate() as Rhino.Geometry.SubD;

        sw.Start();
        List<object> temp_list = new List<object>();
        int n_it = 0;

        for (int k = 0; k < 200; k++)
        {
          // The walk follows Next until it reaches SubDVertexPtr.Default.
          for (var v = edit_subd.Vertices.First; v != Rhino.Geometry.SubDVertexPtr.Default; v = v.Next)
          {
            n_it++;
            var p = v.Location;
            // Each pass moves a vertex by 0.01, so 200 passes move it 2 units in total.
            v.Location = p + Rhino.Geometry.Vector3d.YAxis * 0.01;
            if (n_it % 123 == 0)
            {
              // Every 123rd visit keeps the vertex pointer referenced until the collection below.
              temp_list.Add(v);
            }   
          }
        }
        
        sw.Stop();

        var mesh = edit_subd.ToLimitSurfaceMesh(1, Rhino.Geometry.SubD.SubDType.QuadCatmullClark);

        doc.Objects.Add(mesh);

        RhinoApp.WriteLine("1 took: {0}", sw.ElapsedMilliseconds);

        GC.Collect();
        // Collecting again after finalizers run also reclaims objects freed by finalization.
        GC.WaitForPendingFinalizers();
        GC.Collect();
      }

      return Result.Success;
    }
  }
}
