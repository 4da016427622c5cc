/*
 * Splits each selected mesh along its non-manifold edges and replaces the source object with the
 * resulting pieces. Each extracted mesh is stored with its index in the selection. One task per
 * mesh then runs SplitNon2Manifolds and drops the pieces into a shared concurrent bag, tagged with
 * that index. After all tasks finish, the bag is drained on the calling thread: each piece is
 * added with a copy of its source's attributes, sources that produced pieces are deleted, and a
 * summary is printed. When MeshIntersectionExecutionSilence is set, progress reporting,
 * cancellation and logging are all switched off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;

namespace MeshCommands
{
  [CommandStyle(Style.None)]
  public class MeshSplitNon2ManifoldsCommand : Command
  {
    public override string EnglishName => Rhino.UI.LOC.COMMANDNAME("MeshSplitNon2Manifolds");

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var getObject = new Rhino.Input.Custom.GetObject();
      getObject.ClearObjects();

      getObject.GroupSelect = true;
      getObject.EnablePreSelect(true, true);
      getObject.SubObjectSelect = false;
      getObject.GeometryFilter = ObjectType.Mesh;
      getObject.SetCommandPrompt(Rhino.UI.Localization.LocalizeString("Select meshes to split", 67));
      getObject.AppendAllOptions(resultIsOnlyMesh : false, supportsSplitBoundary : true);
      

      if (!getObject.AwaitResult())
      {
        getObject.Dispose();
        return Rhino.Commands.Result.Cancel;
      }


      BoundingBox bbox = BoundingBox.Empty;

      // Pairs each extracted mesh with its selection index, so results can be traced back to the
      // right object even when earlier objects yield no mesh and are skipped.
      InvisibleTupleAdapter meshes_with_local_ids = new InvisibleTupleAdapter();
      for (int i = 0; i < getObject.ObjectCount; i++)
      {
        var of = getObject.Object(i);
        if (of == null)
          continue;
        var ob = of.Object();
        if (ob == null)
          continue;
        var mesh = ob.ExtractMeshFromObject();
        if (mesh == null)
          continue;

        meshes_with_local_ids.Add(i, mesh);
        bbox.Union(mesh.GetBoundingBox(true));
      }

      // IsValid is false when no mesh was extracted, so an empty box is left unscaled.
      if (bbox.IsValid)
      {
        // Grows the box by 5% about its centre; for example, a 10-unit box becomes 10.5 units.
        var xf = Transform.Scale(bbox.Center, 1.05);
        bbox.Transform(xf);
      }


      // Filled from worker threads; ConcurrentBag gives no ordering, so pieces reach the document
      // in arbitrary order.
      var results = new ConcurrentBag<Tuple<int, Mesh>>();
      var silence = Intersection.MeshIntersectionExecutionSilence;

      var get_cancel = new GetCancel
      {
        ProgressReporting = !silence,
        ProgressMessage = Rhino.UI.Localization.LocalizeString("Performing splits. Press ESC to cancel.", 40)
      };

      // In silent mode the tasks get a token that never fires and no log or progress, so ESC
      // cannot stop the splitting.
      var token = silence ? System.Threading.CancellationToken.None : get_cancel.Token;
      TextLog text_log = silence ? null : TextLog.NewCommandLine();

      // One progress slot per mesh, indexed the same way as the adapter, so each task reports its
      // own share.
      var parallel_progress =
        silence
        ? null
        : new ParallelProgressAdapter(get_cancel.Progress, meshes_with_local_ids.Count);

      var tasks = new List<System.Threading.Tasks.Task>();

      for (int i = 0; i < meshes_with_local_ids.Count; ++i)
      {
        // Each iteration gets its own variable, so every lambda reads its own mesh rather than the
        // final loop value.
        int current;

        if (meshes_with_local_ids[i] == null)
        {
          continue;
        }

        current = i;

        // Passing the token to Task.Run means tasks that have not yet started when ESC is pressed
        // are cancelled without running.
        var t = System.Threading.Tasks.Task.Run(
          () =>
          {
            if (token.IsCancellationRequested)
            {
              return;
            }

            Mesh[] split_meshes;
            if(!silence)
            {
              split_meshes = meshes_with_local_ids[current].SplitNon2Manifolds(text_log, token, parallel_progress[current]);
            }
            else
            {
              split_meshes = meshes_with_local_ids[current].SplitNon2Manifolds(null, System.Threading.CancellationToken.None, null);
            }

            // A null result gives no pieces, so the source is never flagged and stays in the
            // document.
            if(split_meshes == null)
              return;
            
            // Splitting may finish after ESC; those pieces are disposed instead of being added, so
            // a cancelled run leaves the document unchanged.
            if(token.IsCancellationRequested)
            {
              for(int m = 0; m < split_meshes.Length; ++m)
                split_meshes[m].Dispose();

              return;
            }

            // A single piece means the mesh was not split; with DiscardUnsplitMeshes on it is
            // dropped, and its source stays because it is never flagged as split.
            if (GetExtensions.DiscardUnsplitMeshesIsOn && (split_meshes.Length == 1))
              return;
            
            foreach(var result_mesh in split_meshes)
              results.Add(Tuple.Create(meshes_with_local_ids.OriginalIndexAt(current), result_mesh));
          }, token
        );

        tasks.Add(t);
      }

      // Blocks until every task ends or the user cancels; on cancel the command returns before
      // anything is added or deleted.
      var wait_result = get_cancel.WaitAll(tasks.ToArray(), doc);
      if (wait_result == Rhino.Commands.Result.Cancel)
      {
        return get_cancel.CommandResult();
      }
      var num_groups = 0;

      // Both arrays are indexed by selection index, the same value stored in each result's Item1.
      bool[] was_a_split_made = new bool[getObject.ObjectCount];
      Guid[] src_object_id = new Guid[getObject.ObjectCount];

      for (int i = 0; i < getObject.ObjectCount; ++i)
      {

        var rhino_object = getObject.Object(i)?.Object();
        if (rhino_object == null)
        {
          src_object_id[i] = Guid.Empty;
          continue;
        }
  
        src_object_id[i] = rhino_object.Id;
        // Counts selected objects that belong to at least one group; the count is used only to
        // decide whether to print the grouping warning.
        if(rhino_object.GroupCount > 0)
        {
          ++num_groups;
        }
      }

      var add_list = new List<Guid>();
      foreach (var res in results)
      {
        was_a_split_made[res.Item1] = true;

        Guid id;
        // The attributes are duplicated so the source object's attributes are not changed. Each
        // piece then gets a fresh ObjectId instead of the source's id.
        var attr = getObject.Object(res.Item1)?.Object().Attributes;
        if(attr != null)
        {
          attr = attr.Duplicate();
        }
        attr.ObjectId = Guid.NewGuid();

        id = doc.Objects.AddMesh(res.Item2, attr);
        add_list.Add(id);
      }

      getObject.Dispose();

      // Sources are deleted only after all pieces are added, and only those that produced at least
      // one piece.
      for (int i = 0; i < src_object_id.Length; ++i)
      {
        if(was_a_split_made[i])
          doc.Objects.Delete(src_object_id[i], false);
      }

      if (num_groups > 0)
      {
        RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("There are groups among the objects to be split. Some objects might be grouped after splitting.", 41));
      }

      // split_count counts distinct sources and results.Count counts pieces. For example, two
      // meshes split into 3 and 4 pieces print "2 meshes were split into a total of 7 meshes."
      var split_count = was_a_split_made.Count(s => s);
      if(results.Count > 0)
      {
        if (split_count == 1)
        {
          RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("One mesh was split into a total of {0} meshes.", 42), results.Count);
        }
        else
        {
          if (split_count > 1)
          {
            RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("{0} meshes were split into a total of {1} meshes.", 50), split_count, results.Count);
          }
        }
      }
      else
      {
        // With no pieces at all, the hint is printed only when DiscardUnsplitMeshes may have
        // removed single-piece results.
        if (GetExtensions.DiscardUnsplitMeshesIsOn)
        {
          RhinoApp.WriteLine(Rhino.UI.Localization.LocalizeString("No meshes were split. Try setting DiscardUnsplitMeshes=No to get the intermediate results.", 47));
        }
      }

      doc.Views.Redraw();

      return Rhino.Commands.Result.Success;

    }
  }
}
