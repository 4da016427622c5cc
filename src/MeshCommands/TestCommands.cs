/*
 * Defines two hidden Rhino test commands. One flips a global switch that decides whether mesh
 * intersection errors get printed, then reports the new setting. The other asks the user to pick a
 * splitter mesh and then a mesh to split, and cancels if either pick does not succeed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;

namespace MeshCommands
{
    [CommandStyle(Style.Hidden)]
    public class TestPrintMeshIntersectionErrorsCommand : Command
    {
        public override string EnglishName { get { return "TestPrintMeshIntersectionErrors"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Toggles rather than sets, so each run reverses the previous one; the message below
            // reads the flag back after the flip.
            Intersection.PrintMeshIntersectionErrors = !Intersection.PrintMeshIntersectionErrors;
            if (Intersection.PrintMeshIntersectionErrors)
                RhinoApp.WriteLine("Mesh intersection errors are getting printed.");
            else
                RhinoApp.WriteLine("Mesh intersection errors are silenced.");
            return Result.Success;
        }
    }

    [CommandStyle(Style.Hidden | Style.ScriptRunner)]
    public class TestRemoveJustBeforeMeshSplitCommand : Command
    {
        public override string EnglishName { get { return "TestRemoveJustBeforeMeshSplit"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var gs = new GetObject { GeometryFilter = Rhino.DocObjects.ObjectType.Mesh};
            gs.SetCommandPrompt("Splitter");
            gs.Get();
            // Any non-success pick result is returned as Cancel, so the second prompt is never
            // shown.
            if (gs.CommandResult() != Result.Success)
                return Result.Cancel;
            var gt = new GetObject { GeometryFilter = Rhino.DocObjects.ObjectType.Mesh };
            gt.SetCommandPrompt("Split");
            gt.Get();
            if (gt.CommandResult() != Result.Success)
                return Result.Cancel;

            return Result.Success;
        }
    }
}
