/*
 * Splits each selected mesh along its own self-intersections, running one background task per
 * mesh, then replaces the split originals in the document with their pieces. Meshes go into
 * meshes0 together with their selection index, so every piece in the shared bag can be traced back
 * to its source object. All tasks share one cancellation token, text log and progress adapter. The
 * document is changed only after WaitAll returns, so a cancelled run leaves every object
 * untouched.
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
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeshCommands
{
  [CommandStyle(Style.None)]
  public class MeshSelfSplitCommand : Command
  {
    public override string EnglishName
    {
      get { return Rhino.UI.LOC.COMMANDNAME("MeshSelfSplit"); }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var go0 = new GetObject();
      go0.ClearObjects();
      go0.GroupSelect = true;
      // Objects selected before the command starts are accepted as well as ones picked at the
      // prompt.
      go0.EnablePreSelect(true, true);
      go0.SubObjectSelect = false;
      go0.GeometryFilter = ObjectType.Mesh;
      go0.SetCommandPrompt(Rhino.UI.Localization.LocalizeString("Select meshes to filter for self intersections", 67));
      go0.AppendAllOptions(false, true);

      if (!go0.AwaitResult())
        return Result.Cancel;

      // Starts empty and grows by the union of every extracted mesh's box; if no mesh is extracted
      // it stays invalid and the scaling below is skipped.
      var cull = BoundingBox.Empty;
      var meshes0 = new InvisibleTupleAdapter();
      for (int i = 0; i < go0.ObjectCount; i++)
      {
        var rhobj = go0.Object(i)?.Object();
        if (rhobj == null)
          continue;
        var mesh = rhobj.ExtractMeshFromObject();
        if (mesh != null)
        {
          // The selection index i is stored rather than the list position, because objects without
          // a mesh leave gaps: picks 0, 1 and 2 where 1 yields nothing give two entries whose
          // original indices are 0 and 2.
          meshes0.Add(i, mesh);
          cull.Union(mesh.GetBoundingBox(true));
        }
      }
      if (cull.IsValid)
      {
        // Enlarges the box by 5% about its center, e.g. x from 0..100 becomes -2.5..102.5.
        var xf = Transform.Scale(cull.Center, 1.05);
        cull.Transform(xf);
      }



      var results = new ConcurrentBag<Tuple<int, Mesh>>();
      var silence = Intersection.MeshIntersectionExecutionSilence;
      var getcancel = new GetCancel
      {
        ProgressReporting = !silence,
        ProgressMessage = Rhino.UI.Localization.LocalizeString("Performing splits. Press ESC to cancel.", 40),
      };
      // In silent mode the tasks get CancellationToken.None, so ESC cannot stop them.
      var cancellationToken = silence ? CancellationToken.None : getcancel.Token;

      var tolerance = doc.GetAdmendedTolerance();
      GetExtensions.CheckAndPerformAmendements(meshes0, tolerance);

      var textLog = silence ? null : TextLog.NewCommandLine();
      var parallel_progress = silence ? null : new ParallelProgressAdapter(getcancel.Progress, meshes0.Count);

      var tasks = new List<Task>();
      for (int i = 0; i < meshes0.Count; i++)
      {
        if (meshes0[i] == null)
          continue;

        // Copies the loop variable because a for-loop variable is shared by all closures, and each
        // task must see its own index.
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
            TextLog = silence ? null : textLog,
            CancellationToken = silence ? CancellationToken.None : cancellationToken,
            ProgressReporter = silence ? null : parallel_progress[current]
          };
          var pieces = meshes0[current].SelfSplit(split_options);

          // A null result adds nothing, so the source keeps is_split false and is not deleted.
          if (pieces == null)
            return;

          // Pieces finished after cancellation are disposed instead of being added to the
          // document.
          if (cancellationToken.IsCancellationRequested)
          {
            for (int j = 0; j < pieces.Length; j++)
              pieces[j].Dispose();
            return;
          }

          // A single piece means the mesh had no self-split, so with DiscardUnsplitMeshes on it is
          // dropped and the original stays.
          if (GetExtensions.DiscardUnsplitMeshesIsOn && pieces.Length == 1)
            return;

          foreach (var output_mesh in pieces)
            results.Add(Tuple.Create(meshes0.OriginalIndexAt(current), output_mesh));
        }, cancellationToken);
        tasks.Add(task);
      }
      // Returning here discards everything in results before any object is added or deleted.
      if (Result.Cancel == getcancel.WaitAll(tasks.ToArray(), doc))
        return getcancel.CommandResult();

      var num_groups = 0;
      var is_split = new bool[go0.ObjectCount];

      // Ids are captured now because go0 is disposed before the originals are deleted.
      var guids = new Guid[go0.ObjectCount];
      for (int i = 0; i < go0.ObjectCount; i++)
      {
        var objref = go0.Object(i);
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
        var attr = go0.Object(tuple.Item1)?.Object()?.Attributes?.Duplicate();
        // Pieces inherit the source's attributes but need a fresh id, since the source id still
        // exists until the delete below.
        attr.ObjectId = Guid.NewGuid();
        var id = doc.Objects.AddMesh(tuple.Item2, attr, null, false, false);
        out_ids.Add(id);
      }

      go0.Dispose();

      // Originals are deleted only after all their pieces have been added; sources that produced
      // no results stay.
      for (int i = 0; i < guids.Length; i++)
      {
        if (is_split[i])
          doc.Objects.Delete(guids[i], false);
      }

      if (num_groups > 0)
        RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("There are groups among the objects to be split. Some objects might be grouped after splitting.", 41));

      // Counts sources that produced any piece; with DiscardUnsplitMeshes off this includes meshes
      // returned as one piece. E.g. two sources giving 4 and 2 pieces print 2 and 6.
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

      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
