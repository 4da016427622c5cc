/*
 * Plugs Catmull-Clark refinement into the inherited crease-edge refinement command by overriding
 * its specialization hook, which passes the given mesh and settings straight to RhinoCommon's
 * Mesh.CreateRefinedCatmullClarkMesh.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.MeshRefinements;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Runtime.InteropServices;

namespace MeshCommands.Commands
{
  [Guid("03953f74-5b41-416d-b11f-775cfae9e6c8")]
  [CommandStyle(Style.ScriptRunner)]
  public class MeshRefineCatmullClarkCommand : RefinementCommandWithCreaseEdgeOptions
  {
    public override string EnglishName { get { return "TestMeshRefineCatmullClark"; } }

    protected override Mesh RunCommandSpecialization(Mesh mesh, RefinementSettings ops)
    {
      return Mesh.CreateRefinedCatmullClarkMesh(mesh, ops);
    }

    /// <summary>
    /// Returns true unconditionally; the Loop command in this project does not override it.
    /// </summary>
    protected override bool AutoCreasesSupported { get{ return true; } }
  }
}
