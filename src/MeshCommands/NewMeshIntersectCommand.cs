/*
 * Computes intersection polylines between meshes, either across one or two selected sets or within
 * each mesh alone, and adds them to the document. MeshIntersect and MeshSelfIntersect both call
 * RunIntersection. They differ in the self-intersection flag and in whether the persisted
 * SecondSet option is offered. GetMeshSet handles each selection and converts surfaces,
 * polysurfaces, extrusions and SubDs to meshes in memory. The meshes are amended to a
 * document-derived tolerance and intersected on background tasks that fill a concurrent bag. After
 * the wait, the polylines and any coplanar-overlap meshes are added, selected and counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.PlugIns;

using System.Collections.Concurrent;

namespace MeshCommands
{
  [CommandStyle(Style.None)]
  public class NewMeshIntersectCommand : Command
  {
    public override string EnglishName => Rhino.UI.LOC.COMMANDNAME("MeshIntersect");

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return RunIntersection(doc, false, Settings);
    }

     internal static Result RunIntersection(RhinoDoc doc, bool searchSelfIntersections, PersistentSettings settings = null)
    {
      OptionToggle secondSetToggle = null;
      // SecondSet is offered only for MeshIntersect when settings are given. Its stored value
      // seeds the toggle, and the choice is written back after the first selection.
      if (!searchSelfIntersections && settings != null)
      {
        secondSetToggle = new OptionToggle(settings.GetBool("SecondSet", false), Localization.LocalizeCommandOptionValue("No", 48), Localization.LocalizeCommandOptionValue("Yes", 49));
      }

      RhinoList<Mesh> meshes;
      // Self-intersection needs one mesh; pairwise intersection needs two unless the user asks for
      // a second set.
      if (!GetMeshSet(Localization.LocalizeString("Select meshes or objects that will be converted to meshes in memory:", 35), true, searchSelfIntersections ? 1 : 2, out meshes, secondSetToggle))
      {
        return Result.Cancel;
      }

      bool twoSets = secondSetToggle != null && secondSetToggle.CurrentValue;
      if (secondSetToggle != null)
      {
        settings.SetBool("SecondSet", twoSets);
      }

      RhinoList<Mesh> meshesB = null;
      if (twoSets)
      {
        // The second set needs at least one object and skips preselection, so the first set's
        // picks are not taken again.
        if (!GetMeshSet(Localization.LocalizeString("Select second set of meshes or objects that will be converted to meshes in memory:", 68), false, 1, out meshesB))
        {
          return Result.Cancel;
        }
        doc.Objects.UnselectAll();
        // Conversion can drop objects, so a set may end up empty; that case is reported as zero
        // intersections with Result.Nothing.
        if (meshes.Count == 0 || meshesB.Count == 0)
        {
          doc.Views.Redraw();
          RhinoApp.WriteLine(Localization.LocalizeString("A total of {0} intersections were computed.", 37), 0);
          return Result.Nothing;
        }
      }

      var result_concurrent_bag = new ConcurrentBag<Tuple<int, Polyline[], Mesh>>();


      GetCancel gs = new GetCancel
      {
        ProgressReporting = true,
        ProgressMessage = Localization.LocalizeString("Press ESC to cancel intersection.", 36)
      };

      double tolerance = doc.GetAdmendedTolerance();
      // The sets are amended with the same tolerance that is then used for intersecting, so the
      // computation works on the corrected meshes.
      meshes.CheckAndPerformAmendements(tolerance, meshesB, null);

      TextLog textLog = TextLog.NewCommandLine();

      var tasks = new List<System.Threading.Tasks.Task>();

      if (searchSelfIntersections)
      {
        var parallel_adapter = new ParallelProgressAdapter(gs.Progress, meshes.Count);
        for (int i = 0; i < meshes.Count; ++i)
        {
          var current = i;
          // A missing mesh reports full progress for its slot so the combined progress can still
          // reach completion.
          if (meshes[current] == null)
          {
            parallel_adapter[current].Report(1.0);
            continue;
          }

          var t = System.Threading.Tasks.Task.Run(() =>
          {
            var token = gs.Token;

            if (token.IsCancellationRequested)
            {
              return;
            }

            // The coplanar setting decides which extra output is requested: Internal asks for
            // overlap regions as a mesh, Border asks for their outlines as polylines.
            if (meshes[current].GetSelfIntersections(tolerance, out var polylines, (GetExtensions.CurrentCoplanarResult == Intersection.CoplanarResult.Internal), out var border_polylines, (GetExtensions.CurrentCoplanarResult == Intersection.CoplanarResult.Border), out Mesh coplanar, textLog, gs.Token, parallel_adapter[current]))
            {
              // Two entries per mesh: the intersection polylines with the coplanar mesh, then the
              // border polylines with no mesh. The output loop accepts null arrays and null
              // meshes.
              result_concurrent_bag.Add(Tuple.Create(current, polylines, coplanar));
              result_concurrent_bag.Add(Tuple.Create(current, border_polylines, (Mesh)null));
            }
          });

          tasks.Add(t);
        }      
      }
      else
      {
        // Without self-intersection, all meshes go to a single call on one task, which reports to
        // the shared progress directly.
        tasks.Add(System.Threading.Tasks.Task.Run(() =>
        {
          if (gs.Token.IsCancellationRequested)
          {
            return;
          }

          bool result;
          Polyline[] curves, border_curves;
          Mesh coplanar;
          if (twoSets)
          {
            result = Intersection.MeshMeshTwoSets(meshes, meshesB, tolerance, out curves, (GetExtensions.CurrentCoplanarResult == Intersection.CoplanarResult.Internal), out border_curves, (GetExtensions.CurrentCoplanarResult == Intersection.CoplanarResult.Border), out coplanar, textLog, gs.Token, gs.Progress);
          }
          else
          {
            result = Intersection.MeshMesh(meshes, tolerance, out curves, (GetExtensions.CurrentCoplanarResult == Intersection.CoplanarResult.Internal), out border_curves, (GetExtensions.CurrentCoplanarResult == Intersection.CoplanarResult.Border), out coplanar, textLog, gs.Token, gs.Progress);
          }

          if (result)
          {
            result_concurrent_bag.Add(Tuple.Create(0, curves, coplanar));
            result_concurrent_bag.Add(Tuple.Create(0, border_curves, (Mesh)null));
          }
        }));
      }

      var wait_result = gs.WaitAll(tasks.ToArray(), doc);
      if (wait_result == Rhino.Commands.Result.Cancel)
      {
        return gs.CommandResult();
      }

      var attributes = doc.CreateDefaultAttributes();

      // Counts every object actually added, curves and coplanar meshes alike; for example, 3
      // polylines plus 1 coplanar mesh report 4 intersections.
      int total = 0;
      foreach (var res in result_concurrent_bag)
      {
        var curves = res.Item2;
        if (curves != null)
        {
          for (int o = 0; o < curves.Length; o++)
          {
            var id = doc.Objects.AddPolyline(curves[o], attributes);
            if (id != Guid.Empty)
            {
              total++;
              doc.Objects.Select(id);
            }
          }
        }

        var mesh = res.Item3;
        if (mesh != null)
        {
          var id = doc.Objects.AddMesh(mesh, attributes);
          if (id != Guid.Empty)
          {
            total++;
            doc.Objects.Select(id);
          }
        }
      }

      RhinoApp.WriteLine(Localization.LocalizeString("A total of {0} intersections were computed.", 37), total);
      doc.Views.Redraw();
      return Result.Success;
    }

    private static bool GetMeshSet(
      string prompt, 
      bool firstSet, 
      int minimumCount, 
      out RhinoList<Mesh> meshes, 
      OptionToggle secondSetToggle = null
    )
    {
      // Stays null when the selection is cancelled.
      meshes = null;
      using (var go = new Rhino.Input.Custom.GetObject())
      {
        go.ClearObjects();
        go.GroupSelect = true;
        go.EnablePreSelect(firstSet, true);
        go.SubObjectSelect = false;
        // For the second set, objects already selected (the first set) cannot be picked, and that
        // selection is kept rather than cleared.
        if (!firstSet)
        {
          go.AlreadySelectedObjectSelect = false;
          go.DeselectAllBeforePostSelect = false;
        }
        go.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Extrusion | ObjectType.SubD | ObjectType.Surface;
        go.SetCommandPrompt(prompt);
        go.AppendAllOptions(resultIsOnlyMesh : true, supportsSplitBoundary : false);
        if (secondSetToggle != null)
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("SecondSet", 69), ref secondSetToggle);

        // With the toggle present, the minimum is given as a function, so it follows the toggle's
        // current value: one object if SecondSet is Yes, otherwise minimumCount.
        var result = (secondSetToggle == null)
          ? go.AwaitResult(minimumCount)
          : go.AwaitResult(() => (secondSetToggle.CurrentValue ? 1 : minimumCount), (_, __) => true);
        if (!result)
          return false;

        // Objects that yield no mesh are skipped, so the list can be shorter than the selection,
        // or empty while still returning true.
        meshes = new RhinoList<Mesh>(go.ObjectCount);
        for (int i = 0; i < go.ObjectCount; i++)
        {
          var ob = go.Object(i)?.Object();
          if (ob != null)
          {
            var mesh = ob.ExtractMeshFromObject();
            if (mesh != null)
              meshes.Add(mesh);
          }
        }
        return true;
      }
    }
  }

  [CommandStyle(Style.None)]
  public class NewMeshSelfIntersectCommand : Command
  {
    public override string EnglishName => Rhino.UI.LOC.COMMANDNAME("MeshSelfIntersect");

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // No settings are passed, so the SecondSet option never appears here.
      return NewMeshIntersectCommand.RunIntersection(doc, true);
    }
  }
}
