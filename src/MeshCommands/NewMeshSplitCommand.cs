/*
 * Splits selected meshes, or meshes extracted from breps, surfaces, SubDs and extrusions, either
 * by a second set of cutting objects or, with WithEachOther, by each other. The first selection
 * fills meshes0, the cutter selection fills meshes1; with WithEachOther both lists come from the
 * same GetObject, so every target is also a cutter. One task per target runs Split against all
 * cutters and pushes pieces and open cut end points into concurrent bags. After all tasks finish,
 * pieces are added with copied attributes, split originals are deleted and any collected open cut
 * ends are marked.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MeshCommands
{
  [CommandStyle(Style.None)]
  public class NewMeshSplitCommand : Command
  {
    public override string EnglishName
    {
      get { return Rhino.UI.LOC.COMMANDNAME("MeshSplit"); }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      #region options gathering
      var goptions = new GetObject();
      goptions.ClearObjects();
      goptions.GroupSelect = true;
      goptions.EnablePreSelect(true, true);
      goptions.SubObjectSelect = false;
      // Non-mesh targets are turned into meshes by ExtractMeshFromObject below.
      goptions.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface | ObjectType.SubD | ObjectType.Extrusion;
      goptions.SetCommandPrompt(Rhino.UI.Localization.LocalizeString("Select objects to split", 38));
      goptions.AppendAllOptions(false, true);
      goptions.AppendMarkOpenCutsOption();

      // The index is kept so the callback can tell when this option was clicked.
      var withEachOtherOptionIndex = goptions.AddOption(Rhino.UI.Localization.LocalizeCommandOptionName("WithEachOther", 43));
      var withEachOther = false;

      // When WithEachOther is clicked, the callback sets the flag and rebuilds the option list
      // with tolerance, coplanar, split boundary and open cut options; it returns true in every
      // case.
      if (!goptions.AwaitResult(withEachOther ? 2 : 1, (oi, i) =>
      {
        if (oi == withEachOtherOptionIndex)
        {
          withEachOther = true;
          RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("Select multiple meshes that split each other...", 66));
          goptions.ClearCommandOptions();
          goptions.AppendToleranceOptions();
          goptions.AppendCoplanarOptions(false);
          goptions.AppendSplitBoundaryOptions();
          goptions.AppendMarkOpenCutsOption();
        }
        return true;
      }))
        return Result.Cancel;

      GetObject goptions1;

      if (!withEachOther)
      {
        goptions1 = new GetObject();
        goptions1.ClearObjects();
        goptions1.GroupSelect = true;
        // Preselected objects are not taken as cutters, so cutters must be picked at this prompt.
        goptions1.EnablePreSelect(false, true);
        goptions1.SubObjectSelect = false;
        // Keeps the target selection highlighted while cutters are picked.
        goptions1.DeselectAllBeforePostSelect = false;
        goptions1.SetCommandPrompt(Rhino.UI.Localization.LocalizeString("Select cutting objects", 39));
        // Curves are accepted as cutters, though not as targets.
        goptions1.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface | ObjectType.SubD | ObjectType.Extrusion | ObjectType.Curve;
        goptions1.AppendCoplanarOptions(false);
        goptions1.AppendSplitBoundaryOptions();
        goptions1.AppendMarkOpenCutsOption();

        if (!goptions1.AwaitResult())
          return Result.Cancel;
      }
      else
      {
        // Targets and cutters are the same selection here, so each mesh is split by all selected
        // meshes.
        goptions1 = goptions;
      }
      #endregion

      #region gathering the geometry
      var cull = BoundingBox.Empty;
      var meshes0 = new InvisibleTupleAdapter();
      for (int i = 0; i < goptions.ObjectCount; i++)
      {
        var rhobj = goptions.Object(i)?.Object();
        if (rhobj == null)
          continue;
        var mesh = rhobj.ExtractMeshFromObject();
        if (mesh != null)
        {
          meshes0.Add(i, mesh);
          cull.Union(mesh.GetBoundingBox(true));
        }
      }
      // The enlarged box (e.g. x 0..100 becomes -2.5..102.5) is passed to the cutter extraction
      // below.
      if (cull.IsValid)
      {
        var xf = Transform.Scale(cull.Center, 1.05);
        cull.Transform(xf);
      }
      var meshes1 = new List<Mesh>();
      for (int i = 0; i < goptions1.ObjectCount; i++)
      {
        var objref = goptions1.Object(i);
        var rhobj = objref?.Object();
        if (rhobj == null)
          continue;
        // Normal of the construction plane in the view where the cutter was picked; the ?. chain
        // yields null when no view or viewport is available.
        var cplane = objref?.SelectionView()?.ActiveViewport?.ConstructionPlane().Normal;
        var mesh = rhobj.ExtractMeshFromObject(cull, cplane, rhobj.GetRenderMeshParameters());
        if (mesh != null)
          meshes1.Add(mesh);
      }
      #endregion

      var results = new ConcurrentBag<Tuple<int, Mesh>>();
      var openCutEnds = new ConcurrentBag<Point3d>();
      // Read once before the tasks start, so every task and the final report use the same value.
      var markOpenCuts = GetExtensions.MarkOpenCutsIsOn;
      // Tasks increment this concurrently, hence Interlocked.Increment below.
      int meshesLeftInOnePiece = 0;
      var silence = Intersection.MeshIntersectionExecutionSilence;
      var getcancel = new GetCancel
      {
        ProgressReporting = !silence,
        ProgressMessage = Rhino.UI.Localization.LocalizeString("Performing splits. Press ESC to cancel.", 40),
      };
      var cancellationToken = silence ? CancellationToken.None : getcancel.Token;

      var tolerance = doc.GetAdmendedTolerance();
      // Targets and cutters are amended with the same tolerance the split uses.
      GetExtensions.CheckAndPerformAmendements(meshes0, tolerance, meshes1);

      var textLog = silence ? null : TextLog.NewCommandLine();
      var parallel_progress = silence ? null : new ParallelProgressAdapter(getcancel.Progress, meshes0.Count);

      var tasks = new List<Task>();
      for (int i = 0; i < meshes0.Count; i++)
      {
        if (meshes0[i] == null)
          continue;

        var current = i;
        var task = Task.Run(() =>
        {
          if (cancellationToken.IsCancellationRequested)
            return;

          var split_options = new MeshSplitOptions
          {
            Tolerance = tolerance,
            SplitAtCoplanar = GetExtensions.CurrentCoplanarResult > 0,
            CreateNgons = GetExtensions.CreateNgonsIsOn,
            CompleteOpenCuts = GetExtensions.CompleteOpenCutsIsOn,
            RequestOpenCutEnds = markOpenCuts,
            TextLog = silence ? null : textLog,
            CancellationToken = silence ? CancellationToken.None : cancellationToken,
            ProgressReporter = silence ? null : parallel_progress[current]
          };
          var pieces = meshes0[current].Split(meshes1, split_options);

          // Open cut ends are collected before the null and cancellation checks, so they are kept
          // even when no pieces are added.
          if (split_options.OpenCutEnds != null)
            foreach (var end in split_options.OpenCutEnds)
              openCutEnds.Add(end);

          if (pieces == null)
            return;

          // Counted before the cancellation and discard checks, so every one-piece result feeds
          // the hint at the end.
          if (pieces.Length == 1)
            Interlocked.Increment(ref meshesLeftInOnePiece);

          if (cancellationToken.IsCancellationRequested)
          {
            for (int j = 0; j < pieces.Length; j++)
              pieces[j].Dispose();
            return;
          }

          // An uncut mesh is dropped here and its original stays in the document.
          if (GetExtensions.DiscardUnsplitMeshesIsOn && pieces.Length == 1)
            return;

          foreach (var output_mesh in pieces)
            results.Add(Tuple.Create(meshes0.OriginalIndexAt(current), output_mesh));
        }, cancellationToken);
        tasks.Add(task);
      }
      // Leaves before any document change; collected pieces and open cut ends are discarded.
      if (Result.Cancel == getcancel.WaitAll(tasks.ToArray(), doc))
        return getcancel.CommandResult();

      var num_groups = 0;
      var is_split = new bool[goptions.ObjectCount];

      // Ids are captured before the GetObjects are disposed.
      var guids = new Guid[goptions.ObjectCount];
      for (int i = 0; i < goptions.ObjectCount; i++)
      {
        var objref = goptions.Object(i);
        var rhobj = objref?.Object();
        if (rhobj == null)
        {
          guids[i] = Guid.Empty;
          continue;
        }
        guids[i] = rhobj.Id;
        if (rhobj.GroupCount > 0)
          num_groups += 1;
      }

      var out_ids = new List<Guid>();
      foreach (var tuple in results)
      {
        is_split[tuple.Item1] = true;
        var attr = goptions.Object(tuple.Item1)?.Object()?.Attributes?.Duplicate();
        // A fresh id is needed because the source object still exists until it is deleted below.
        attr.ObjectId = Guid.NewGuid();
        var id = doc.Objects.AddMesh(tuple.Item2, attr, null, false, false);
        out_ids.Add(id);
      }

      goptions.Dispose();
      goptions1.Dispose();

      // Only sources that produced at least one added piece are deleted.
      for (int i = 0; i < guids.Length; i++)
      {
        if (is_split[i])
          doc.Objects.Delete(guids[i], false);
      }

      if (num_groups > 0)
        RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("There are groups among the objects to be split. Some objects might be grouped after splitting.", 41));

      // E.g. two sources giving 3 and 2 pieces report 2 meshes split into a total of 5.
      var split_count = is_split.Count(s => s);
      if (results.Count > 0)
      {
        if (split_count == 1)
          RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("One mesh was split into a total of {0} meshes.", 42), results.Count);
        else if (split_count > 1)
          RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("{0} meshes were split into a total of {1} meshes.", 50), split_count, results.Count);
      }
      else
      {
        if (GetExtensions.DiscardUnsplitMeshesIsOn)
          RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("No meshes were split. Try setting DiscardUnsplitMeshes=No to get the intermediate results.", 47));
      }

      if (!openCutEnds.IsEmpty)
      {
        // Points reported by several tasks are reduced with Distinct and sorted by X, then Y, then
        // Z: (1,2,0), (0,5,0), (1,2,0) become (0,5,0), (1,2,0).
        doc.MarkOpenCutEnds(openCutEnds.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToArray());
      }
      else if (!markOpenCuts && meshesLeftInOnePiece > 0)
      {
        RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("The cutting objects do not separate a mesh. Set MarkOpenCuts=Yes to mark where the intersection stops.", 80));
      }

      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
