/*
 * Test command that repairs selected meshes with CheckAndPerformAmendements and puts the repaired
 * versions in place of the originals. The tolerance starts from the model's absolute tolerance and
 * is then kept in a static field, so later runs in the same session reuse the last value. Meshes
 * and their object ids are collected into parallel lists. After amending, each mesh flagged as
 * changed is validated and added, even if still invalid. Its original is then deleted, and a
 * status line is printed per mesh.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;
using System.Collections.Concurrent;
using Rhino.Collections;

using Rhino.FileIO;
using Rhino.PlugIns;

using System.Runtime.InteropServices;


namespace MeshCommands
{
    [CommandStyle(Style.Hidden)]
    public class TestNewMeshCleanUpCommand : Command
    {
      /// <summary>
      /// Shared by all runs; null until the first run stores a value, after which it replaces the
      /// model tolerance as the default.
      /// </summary>
      static double? overriden_tolerance = null;

      public override string EnglishName => "TestNewMeshCleanUp";

      protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject();
        go.ClearObjects();

        go.GroupSelect = true;
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        go.GeometryFilter = ObjectType.Mesh;
        go.SetCommandPrompt(Localization.LocalizeString("Select meshes to clean up:", 21));

        double tolerance;
        tolerance = overriden_tolerance != null ? overriden_tolerance.GetValueOrDefault() : doc.ModelAbsoluteTolerance;
        OptionDouble tolerance_setting = new OptionDouble(tolerance);

        go.AddOptionDouble(Localization.LocalizeCommandOptionName("Tolerance", 26), ref tolerance_setting);

        {
          // At least one object is required; the callback copies the option value into the static
          // field each time it runs.
          var result = go.AwaitResult(
            1, 
            (_, __) =>
            {
              tolerance = tolerance_setting.CurrentValue;
              overriden_tolerance = tolerance_setting.CurrentValue;
              return true;
            }
          );
          if(!result)
            return Rhino.Commands.Result.Cancel;
        }

        var meshes_to_fix = new RhinoList<Mesh>();
        var ids_of_meshes_to_fix = new RhinoList<Guid>();
        // Both lists grow together, so an index into one matches the other even when objects are
        // skipped.
        for (int i = 0; i < go.ObjectCount; i++)
        {
          var ob_ref = go.Object(i);
          if(ob_ref == null)
            continue;
          var ob = ob_ref.Object();
          if(ob == null)
            continue;
          var mesh = ob.ExtractMeshFromObject();
          if(mesh == null)
            continue;
          meshes_to_fix.Add(mesh);
          ids_of_meshes_to_fix.Add(go.Object(i).ObjectId);
        }

        tolerance = tolerance_setting.CurrentValue;
        overriden_tolerance = tolerance;
        
        // Filled by the amend call; an entry is true when that mesh was changed.
        bool[] array_of_fixed = new bool[meshes_to_fix.Count];
        
        bool are_all_meshes_well_formed = meshes_to_fix.CheckAndPerformAmendements(tolerance, null, array_of_fixed);

        // Exponential format; for example, 0.001 prints as 1.000000e-003.
        RhinoApp.WriteLine("Tolerance {0:e}. ", tolerance);

        if(are_all_meshes_well_formed)
        {
          RhinoApp.WriteLine("All meshes are OK.");
        }
        else
        {
          for (int i = 0; i < meshes_to_fix.Count; i++)
          {
            // Unchanged meshes are reported by their position in the list, which differs from the
            // selection index once objects have been skipped.
            if (!array_of_fixed[i] || meshes_to_fix[i] == null)
            {
              RhinoApp.WriteLine("Mesh {0} is OK.", i.ToString());
            }
            else
            {
              Guid id;
              // Text log string, in case this mesh had errors.
              string text_log;
              if(meshes_to_fix[i].IsValidWithLog(out text_log))
              {
                id = doc.Objects.AddMesh(meshes_to_fix[i]);
                RhinoApp.WriteLine("Mesh {0} was broken. Fixed with {1}.", i.ToString(), id.ToString());
              }
              else
              {
                // requireValidMesh is false, so a mesh that is still invalid is added anyway and
                // the validation log is printed with its id.
                id = doc.Objects.AddMesh(meshes_to_fix[i], null, null, false, false);
                RhinoApp.WriteLine("Mesh {0} was and is still broken: id {1}. Error: {2}.", i.ToString(), id.ToString(), text_log);
              }

              // The original object is deleted only when its replacement was actually added.
              if (id != Guid.Empty)
                doc.Objects.Delete(ids_of_meshes_to_fix[i], true);
            }
          }
        }

        return Rhino.Commands.Result.Success;
      }
      
    }
}
