/*
 * A hidden command that splits a mesh with curves. It asks for one mesh and then for curves, pulls
 * each curve onto the mesh as a polyline, and splits the mesh along them on a background task with
 * cancel and progress. The pieces are added with the source mesh's attributes.
 * RequestMeshAndPulledCurves does the prompting and returns Result.Nothing to mean the input is
 * complete; RunCommand returns any other result as is.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.UI;
using System.Threading.Tasks;

namespace MeshCommands
{
    [CommandStyle(Style.Hidden)]
    public class NewSplitMeshWithCurveCommand : Command
    {
        public override string EnglishName => "NewMeshSplitWithCurve";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Computed from the stored Tolerance choice; the same value is used to pull the curves
            // and to split.
            var tolerance = GetExtensions.GetAdmendedTolerance(doc);
            var rc = RequestMeshAndPulledCurves(doc, tolerance,
                out Mesh mesh, out Rhino.DocObjects.ObjectAttributes obj_attributes,
                out RhinoList<PolylineCurve> pulled_curves);
            if (rc != Result.Nothing)
            {
                return rc;
            }
            var text_log = Rhino.FileIO.TextLog.NewCommandLine();
            GetCancel getCancel = new GetCancel
            {
                ProgressMessage = Localization.LocalizeString("Mesh partition in progress. Press ESC to cancel.", 18),
                ProgressReporting = true
            };
            Mesh[] meshes = null;

            // The split runs off the UI thread so GetCancel can show progress and respond to ESC.
            // meshes is written by the task and read only after Wait returns.
            var task = Task.Run(() =>
            {
                meshes = mesh.SplitWithProjectedPolylines(pulled_curves, tolerance, //
                    text_log, getCancel.Token, getCancel.Progress);
            });
            if (getCancel.Wait(task, doc) == Result.Cancel)
            {
                return Result.Cancel;
            }

            // A null or empty result ends the command with Nothing and adds no objects.
            if (meshes == null || meshes.Length == 0)
            {
                return Result.Nothing;
            }

            for (int i = 0; i < meshes.Length; i++)
            {
                doc.Objects.AddMesh(meshes[i], obj_attributes);
            }

            return Result.Success;
        }
        internal static Result RequestMeshAndPulledCurves(RhinoDoc doc, double mesh_tolerance,
            out Mesh mesh, out ObjectAttributes obj_attributes,
            out RhinoList<PolylineCurve> pulled_curves)
        {
            mesh = null;
            obj_attributes = null;
            pulled_curves = null;

            GetObject go = new GetObject
            {
                GroupSelect = true,
                SubObjectSelect = false,
                GeometryFilter = ObjectType.Mesh
            };
            go.EnablePreSelect(true, true);
            go.SetCommandPrompt(Localization.LocalizeString(
                    "Select mesh to pull curves to and then use to split:", 19));

            GetExtensions.AppendToleranceOptions(go);

            // A minimum and maximum of 1 require exactly one mesh.
            if (!GetExtensions.AwaitResult(go, 1, maxAmount: 1)) { return Result.Cancel; }

            mesh = go.Object(0)?.Mesh();
            if (mesh == null) { return Result.Failure; }

            // Falls back to the document's default attributes when the object has none.
            obj_attributes = go.Object(0).Object()?.Attributes;
            if (obj_attributes == null)
            {
                obj_attributes = doc.CreateDefaultAttributes();
            }

            GetObject go2 = new GetObject
            {
                GroupSelect = true,
                SubObjectSelect = false,
                GeometryFilter = ObjectType.Curve
            };

            go2.SetCommandPrompt(
                Localization.LocalizeString(
                        "Select curve to split:", 20));

            GetExtensions.AppendToleranceOptions(go2);

            // maxAmount 0 lets any number of curves be picked.
            if (!GetExtensions.AwaitResult(go2, 1, maxAmount: 0)) { return Result.Cancel; }

            pulled_curves = new RhinoList<PolylineCurve>();
            for (int i = 0; i < go2.ObjectCount; i++)
            {
                var curve = go2?.Object(i)?.Curve();
                if (curve != null)
                {
                    // Curves that fail to pull onto the mesh are skipped, so pulled_curves may
                    // hold fewer entries than were picked, or none.
                    var crv_flat = mesh.PullCurve(curve, mesh_tolerance);
                    if (crv_flat != null)
                    {
                        pulled_curves.Add(crv_flat);
                    }
                }
            }
            // Nothing signals success to RunCommand, which treats every other value as the
            // command's final result.
            return Result.Nothing;
        }
    }
}
