/*
 * Runs a hidden Rhino command that turns picked meshes into SubD-based output: either a limit
 * surface mesh added to the document or NURBS patches gathered by a patch collector. RunCommand
 * clones the saved parameters, lets the user pick meshes, and then loops over a GetOption prompt
 * whose options are rebuilt on each pass from the current output type. It then calls
 * SubDFromMeshHelper once for each picked mesh. The helper can turn the input mesh object into a
 * control (wireframe display, grips on) and record history, so that ReplayHistory can later
 * rebuild the limit mesh from the parameters it reads back. Two nested option classes keep the
 * option index GetOption returned, so that a later pick can be matched back to them.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;

namespace MeshCommands
{
  [CommandStyle(Style.Hidden)]
  public class SubDFromMesh_RCCommand : Command
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently constructed command object, or
    /// null before any has been constructed.
    /// </summary>
    private static SubDFromMesh_RCCommand g_instance;

    public SubDFromMesh_RCCommand()
    {
      g_instance = this;
    }

    ///<summary>The only instance of the SubDFromMesh_RC command.</summary>
    public static SubDFromMesh_RCCommand Instance
    {
      get { return g_instance; }
    }

    public override string EnglishName
    {
      get { return "SubDFromMesh_RC"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Works on a clone of the saved parameters, so a cancelled run leaves the saved settings as
      // they were; only a successful run stores cp back through SetSaved.
      var cp = SubDFromMeshCommandParameters.GetSaved().Clone();
      // A single toggle is shared across loop passes, so its value survives each rebuild of the
      // options; its CurrentValue later decides whether the helper adds controls and history.
      var gopt_output_type_add_delete_cv = new OptionToggle(false, 
        Localization.LocalizeCommandOptionValue("No", 26),
        Localization.LocalizeCommandOptionValue("Yes", 27));

      var rc = Result.Failure;
      var gopt_crease_type = new CommandSubDCreaseOption();
      var gopt_output_type = new CommandSubDOutputOption();
      var display_density_opt_name = Localization.LocalizeCommandOptionName("DisplayDensity",21);
      // Clear sets each stored option index to -99, so neither ProcessOption can match a pick
      // before AddOption has registered its option.
      gopt_crease_type.Clear();
      gopt_output_type.Clear();

      var go0 = new Rhino.Input.Custom.GetObject();
      go0.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
      // GetMultiple(1, 0) asks for at least one mesh with no upper limit; any result other than
      // Success skips both the options loop and the output step.
      go0.GetMultiple(1, 0);
      rc = go0.CommandResult();
      if (rc == Result.Success)
      {
        int optionValue = 0;
        // Each pass builds a new GetOption because the option set depends on cp.OutputType, which
        // an earlier pass may have changed; the loop ends on cancel, on Enter, or on any result
        // that is neither a number nor an option.
        while (true)
        {
          var go1 = new Rhino.Input.Custom.GetOption();
          go1.SetCommandPrompt(Localization.LocalizeString("Subdivision options",15)); 
          gopt_crease_type.AddOption(cp.SubDFromMeshOptions, go1);
          gopt_output_type.AddOption(cp.OutputType, go1);

          // For SubD output this stays 0 and optionInteger stays null, which the number handler
          // below uses to ignore typed numbers.
          int optionValue_upperLimit = 0;
          OptionInteger optionInteger = null;
          switch(cp.OutputType)
          {
          case OutputType.SubD:
            go1.AddOptionToggle(Localization.LocalizeCommandOptionName("AddController",22), ref gopt_output_type_add_delete_cv);
            break;
          case OutputType.LimitSurfaceMesh:
            // A saved density above the maximum is reset before it seeds the integer option, whose
            // range is 0 to MaxLimitMeshDensity; with a maximum of 8, a saved 12 becomes 4.
            if (cp.LimitMeshDensity > SubDFromMeshCommandParameters.MaxLimitMeshDensity)
            {
              cp.LimitMeshDensity = 4;
              if (cp.LimitMeshDensity > SubDFromMeshCommandParameters.MaxLimitMeshDensity)
              {
                cp.LimitMeshDensity = SubDFromMeshCommandParameters.MaxLimitMeshDensity;
              }
            }
            optionValue = cp.LimitMeshDensity;
            optionValue_upperLimit = SubDFromMeshCommandParameters.MaxLimitMeshDensity;
            optionInteger = new OptionInteger(optionValue, 0, optionValue_upperLimit);
            go1.AddOptionInteger(display_density_opt_name, ref optionInteger);
            go1.AddOptionToggle(Localization.LocalizeCommandOptionName("AddController",23), ref gopt_output_type_add_delete_cv);
            // AcceptNumber lets the user type the density directly instead of clicking the option.
            go1.AcceptNumber(true, false);
            break;
          case OutputType.NurbsSurfaces:
            // The patch level is kept within 2 to MaxNurbsPatchLevel before it is shown; a saved 0
            // or 9 becomes 2, although the option itself accepts values from 0 upward.
            if (cp.NurbsPatchLevel < 2 || cp.NurbsPatchLevel > SubDFromMeshCommandParameters.MaxNurbsPatchLevel)
              cp.NurbsPatchLevel = 2;

            optionValue = cp.NurbsPatchLevel;
            optionValue_upperLimit = SubDFromMeshCommandParameters.MaxNurbsPatchLevel;

            optionInteger = new OptionInteger(optionValue, 0, optionValue_upperLimit);
            go1.AddOptionInteger(display_density_opt_name, ref optionInteger);
            go1.AcceptNumber(true, false);
            break;
          }

          // AcceptNothing lets Enter end the loop with Success, which is how the user accepts the
          // current options.
          go1.AcceptNothing(true);
          go1.Get();

          rc = go1.CommandResult();
          if (rc != Result.Success)
            break;

          // A typed number is taken only when it is whole and lies within 0 to the upper limit;
          // for example, 3.5, or 9 with a maximum of 8, is ignored and the prompt repeats with the
          // old value.
          if (go1.Result() == GetResult.Number)
          {
            // Current Display density was changed and we need to update its value
            if (optionInteger == null)
              continue; // Not using the integer option.
            if (optionValue_upperLimit <= 0)
              continue; // Not using the integer option.

            double d = go1.Number();
            if (d < 0.0)
              continue;
            if (Math.Floor(d) != d)
              continue;

            int dd = (int)d;
            if (dd < 0)
              continue;
            if (dd > optionValue_upperLimit)
              continue;

            optionValue = dd;
            switch(cp.OutputType)
            {
            case OutputType.LimitSurfaceMesh:
              cp.LimitMeshDensity = dd;
              break;
            case OutputType.NurbsSurfaces:
              cp.NurbsPatchLevel = dd;
              break;
            }
            continue;
          }

          // Any result other than an option ends the loop; together with AcceptNothing, this is
          // how Enter finishes the loop while rc is still Success.
          if (go1.Result() != GetResult.Option)
            break;

          // Process Crease Type
          if (go1.Option() != null)
          {
            // The crease handler is tried first; each ProcessOption returns false unless the
            // picked index equals the one it stored in AddOption, so only one handler acts on a
            // given pick.
            if (gopt_crease_type.ProcessOption(go1, cp.SubDFromMeshOptions))
              continue;

            OutputType outputType;
            if (gopt_output_type.ProcessOption(go1, out outputType))
            {
              cp.OutputType = outputType;
              continue;
            }

            // A pick that neither list handler claimed was the integer option or the AddController
            // toggle; the integer's CurrentValue is copied back in either case, and after a toggle
            // pick that value is unchanged.
            if (optionInteger != null)
            {
              switch(cp.OutputType)
              {
              case OutputType.LimitSurfaceMesh:
                cp.LimitMeshDensity = optionInteger.CurrentValue;
                break;
              case OutputType.NurbsSurfaces:
                cp.NurbsPatchLevel = optionInteger.CurrentValue;
                break;
              }
            }
          }
        }

        if (rc == Result.Success)
        {
          // All picked meshes reuse the same cp; SetInputObject rebinds it and returns true only
          // for mesh geometry, and the helper's result is ignored, so one failing mesh does not
          // stop the others.
          for (int i = 0; i < go0.ObjectCount; i++)
          {
            if (cp.SetInputObject(go0.Object(i).Object()))
              SubDFromMeshHelper(cp, gopt_output_type_add_delete_cv.CurrentValue, false);
          }
        }
      }
      // The redraw also runs after a cancel or a failure.
      doc.Views.Redraw();

      if (rc == Result.Success)
        SubDFromMeshCommandParameters.SetSaved(cp);

      return rc;
    }

    /// <summary>
    /// Builds output for the single mesh cp_in is bound to, in the document found by its stored
    /// serial number; returns false when the parameters are invalid, that document is gone, or no
    /// SubD or output mesh can be made.
    /// </summary>
    private bool SubDFromMeshHelper(SubDFromMeshCommandParameters cp_in, bool bAddLimitSurfaceControls, bool bSubDFromMeshLimitMeshCreate)
    {
      if (false == cp_in.IsValid(true))
        return false;

      var rhinodoc = RhinoDoc.FromRuntimeSerialNumber(cp_in.RhinoDocSerialNumber);
      if (null == rhinodoc)
        return false;

      // Stays the fallback parameter set unless the control setup below succeeds and replaces it
      // with cp_in.
      var cp = cp_in.Clone();
      MeshObject where_input_was_meshobject = null;
      var cp_in_with_changes = cp;

      if (bAddLimitSurfaceControls)
      {
        // Cleared here and set to true again only after the input object's attributes are modified
        // and rebinding succeeds, so history is written only when the input has become a control.
        bAddLimitSurfaceControls = false;
        if (cp_in.OutputType == OutputType.LimitSurfaceMesh ||
            cp_in.OutputType == OutputType.SubD)
        {
          var input_mesh_object = cp_in.InputObject as MeshObject;
          if (null != input_mesh_object)
          {
            var input_mesh = input_mesh_object.Geometry as Mesh;
            if (null != input_mesh)
            {
              var mesh_from_subd = input_mesh.DuplicateMesh();
              if (null != mesh_from_subd)
              {
                // The duplicate loses its user data, caches, texture and surface data, and vertex
                // colors; with MeshUvRequired its normals are recomputed, with any setting other
                // than MeshNormalRequired identical vertices are merged first, and with
                // MeshNormalRequired the copied normals are kept.
                mesh_from_subd.UserData.Purge();
                mesh_from_subd.DestroyTopology();
                mesh_from_subd.DestroyTree();
                mesh_from_subd.DestroyPartition();
                mesh_from_subd.ClearTextureData();
                mesh_from_subd.VertexColors.Destroy();
                mesh_from_subd.ClearSurfaceData();

                if (cp.SubDFromMeshOptions.InteriorCreaseTest == SubD.InteriorCreaseOption.MeshUvRequired)
                {
                  mesh_from_subd.Normals.Destroy();
                  mesh_from_subd.Normals.ComputeNormals();
                }
                else if (cp.SubDFromMeshOptions.InteriorCreaseTest != SubD.InteriorCreaseOption.MeshNormalRequired)
                {
                  mesh_from_subd.Normals.Destroy();
                  mesh_from_subd.Vertices.CombineIdentical(true, true);
                  mesh_from_subd.Normals.ComputeNormals();
                }

                // The stripped duplicate is not added anywhere; its validity alone decides whether
                // the input object is set up as a control.
                if (mesh_from_subd.IsValid)
                {
                  // Drops the object's user data and material references and forces wireframe
                  // display, then writes the attributes back with ModifyAttributes; if that write
                  // fails, the object is not treated as a control.
                  var attr = input_mesh_object.Attributes;
                  attr.UserData.Purge();
                  attr.MaterialRefs.Clear();
                  attr.SetDisplayModeOverride(Rhino.Display.DisplayModeDescription.GetDisplayMode(Rhino.Display.DisplayModeDescription.WireframeId));

                  where_input_was_meshobject = input_mesh_object;
                  if (false == rhinodoc.Objects.ModifyAttributes(input_mesh_object.Id, attr, true))
                    where_input_was_meshobject = null;
                  else
                  {
                    // cp_in_or refers to the same object as cp_in, not a copy, so SetInputObject
                    // here also rebinds the caller's parameters.
                    var cp_in_or = cp_in;
                    if (cp_in_or.SetInputObject(input_mesh_object))
                    {
                      cp_in_with_changes = cp_in_or;
                      bAddLimitSurfaceControls = true;
                    }
                    else
                      where_input_was_meshobject = null;
                  }
                }
              }
            }
          }
        }
      }

      // A new clone of whichever parameter set was chosen above supplies the mesh, the crease test
      // and the output settings.
      cp = cp_in_with_changes.Clone();
      var subd = cp.GetSubDFromInputMesh();
      if (null == subd)
        return false;

      GeometryBase output_geom = null;
      var output_attr = rhinodoc.CreateDefaultAttributes();

      // Only limit mesh and NURBS outputs produce anything here; SubD output falls through and
      // returns true without adding an object.
      if (cp.OutputType == OutputType.LimitSurfaceMesh)
      {
        if (cp.OutputType == OutputType.LimitSurfaceMesh)
        {
          // Generate a limit surface polygon mesh and add it to the document.
          var output_mesh = cp.GetOutputMeshFromSubD(subd);
          if (null == output_mesh)
            return false;

          // An invalid mesh throws instead of returning false, so it ends the command with an
          // exception.
          if (!output_mesh.IsValid)
            throw new InvalidOperationException("output_mesh is invalid.");

          output_geom = output_mesh;
        }

        if (null == output_geom)
          return false;

        // With controls on, the mesh is added together with a history record written from cp;
        // recording is switched on only around this Add and then set back to the user's setting,
        // and nothing is added if WriteHistory fails.
        if (bAddLimitSurfaceControls)
        {
          var history = new HistoryRecord(this, 0);
          if (cp.WriteHistory(history))
          {
            bool bOldRecord = ApplicationSettings.HistorySettings.RecordingEnabled;
            ApplicationSettings.HistorySettings.RecordingEnabled = true;
            rhinodoc.Objects.Add(output_geom, output_attr, history, false);
            ApplicationSettings.HistorySettings.RecordingEnabled = bOldRecord;
          }
        }
        else
        {
          rhinodoc.Objects.Add(output_geom, output_attr);
        }

        // The former input, now acting as the control, is selected and its grips are turned on.
        if (null != where_input_was_meshobject)
        {
          where_input_was_meshobject.Select(false, true, false, true, false, false);
          where_input_was_meshobject.GripsOn = true;
        }
      }
      else if (cp.OutputType == OutputType.NurbsSurfaces)
      {
        // Generate NURBS patches and add them to the document
        int output_nurbspatchlevel = (cp.NurbsPatchLevel <= SubDFromMeshCommandParameters.MaxNurbsPatchLevel)
          ? cp.NurbsPatchLevel
          :0;

        // A patch level above MaxNurbsPatchLevel has become 0 above; the resulting level is used
        // both as the display density for the limit surface request and as the density given to
        // the patch collector.
        var subdDisplayParameters = SubDDisplayParameters.CreateFromDisplayDensity(output_nurbspatchlevel);

        var patchGetter = new PatchGetter(subd, output_nurbspatchlevel, rhinodoc);
        subd.GetLimitSurfaceInPatches(subdDisplayParameters, patchGetter);

        // The message depends on the collector's counts: none collected, some collected with
        // XCount above zero (more at higher density), or just the count.
        if (0 == patchGetter.SCount)
          RhinoApp.Write(Localization.LocalizeString("No NURBS patches at this display density. Increase the display density to see some NURBS patches.\n", 18));
        else if (patchGetter.XCount > 0)
          RhinoApp.Write(Localization.LocalizeString("Created {0} NURBS patches. Increase the display density to see more.\n", 19), patchGetter.SCount);
        else
          RhinoApp.Write( Localization.LocalizeString("Created {0} NURBS patches.\n",20), patchGetter.SCount);
      }
      return true;
    }

    /// <summary>
    /// Reads the parameters back from the record; an unreadable record yields Unset, which fails
    /// IsValid because its output type is Unset. Only SubD and limit mesh outputs are rebuilt, and
    /// each replaces the first history result.
    /// </summary>
    protected override bool ReplayHistory(ReplayHistoryData replayData)
    {
      var cp = SubDFromMeshCommandParameters.CreateFromHistoryRecord(replayData);
      if (false == cp.IsValid(true))
        return false;
      if (OutputType.LimitSurfaceMesh != cp.OutputType && OutputType.SubD != cp.OutputType)
        return false;

      var subd = cp.GetSubDFromInputMesh();
      if (null == subd)
        return false;

      switch(cp.OutputType)
      {
        case OutputType.SubD:
          replayData.Results[0].UpdateToSubD(subd, null);
          break;

        case OutputType.LimitSurfaceMesh:
          var mesh = cp.GetOutputMeshFromSubD(subd);
          if (null == mesh)
            return false;
          if (!mesh.IsValid)
            return false;
          replayData.Results[0].UpdateToMesh(mesh, null);
          break;
      }

      return true;
    }
    /// <summary>
    /// Shows the interior crease setting as a Yes/No toggle: MeshNormalRequired and MeshUvRequired
    /// show as Yes, and any other setting shows as No.
    /// </summary>
    public class CommandSubDCreaseOption
    {
      private int m_gopt_crease_type_optdex;
      private OptionToggle m_toggle;

      internal void Clear()
      {
        m_gopt_crease_type_optdex = -99;
        m_toggle = null;
      }

      // Adds SubD creases option to go.
      internal void AddOption(SubDFromMeshOptions subDFromMeshOptions, GetOption gopt)
      {
        // Crease types.
        AddOptionAsYesNo(subDFromMeshOptions, gopt);
      }

      /// <summary>
      /// The options object is rewritten when the toggle is added, to MeshUvRequired for Yes and
      /// None for No, so the setting changes even if the user never touches the toggle.
      /// </summary>
      private int AddOptionAsYesNo(SubDFromMeshOptions subdFromMeshOptions, GetOption gopt)
      {
        Clear();
        m_toggle = new OptionToggle(subdFromMeshOptions.InteriorCreaseTest == SubD.InteriorCreaseOption.MeshNormalRequired || subdFromMeshOptions.InteriorCreaseTest == SubD.InteriorCreaseOption.MeshUvRequired, 
          Localization.LocalizeCommandOptionValue("No", 28), 
          Localization.LocalizeCommandOptionValue("Yes", 29));

        switch( subdFromMeshOptions.InteriorCreaseTest )
        {
        case SubD.InteriorCreaseOption.MeshNormalRequired:
        case SubD.InteriorCreaseOption.MeshUvRequired:
          subdFromMeshOptions.InteriorCreaseOption = SubD.InteriorCreaseOption.MeshUvRequired;
          break;

        default:
          subdFromMeshOptions.InteriorCreaseOption = SubD.InteriorCreaseOption.None;
          break;
        }

        int idx = gopt.AddOptionToggle(CommandSubDCreaseOption.OptionName, ref m_toggle);
        // The index is stored only when it is positive; otherwise the -99 from Clear remains and
        // ProcessOption never matches.
        if (idx > 0)
          m_gopt_crease_type_optdex = idx;

        return m_gopt_crease_type_optdex;
      }

      internal bool ProcessOption(GetOption gopt, SubDFromMeshOptions subDFromMeshOptions)
      {
        if (gopt.OptionIndex() != m_gopt_crease_type_optdex)
          return false;

        CommandLineOption currentOpt = gopt.Option();
        if (null == currentOpt)
          return false;
        if ( null == m_toggle )
          return false;

        // The pick must match both OptionIndex and the option's own Index before the toggle is
        // read.
        if (m_gopt_crease_type_optdex != currentOpt.Index)
          return false;

        // GetOption has already updated the toggle registered by ref, so CurrentValue holds the
        // user's new choice.
        if (m_toggle.CurrentValue)
          subDFromMeshOptions.InteriorCreaseOption = SubD.InteriorCreaseOption.MeshUvRequired;
        else
          subDFromMeshOptions.InteriorCreaseOption = SubD.InteriorCreaseOption.None;

        return true;
      }

      public static LocalizeStringPair OptionName
      {
        get
        {
          return Localization.LocalizeCommandOptionName("Creases", 24);
        }
      }
    }

    /// <summary>
    /// Offers exactly two choices, Mesh and Nurbs; list positions 0 and 1 map to output types
    /// through m_output_types.
    /// </summary>
    public class CommandSubDOutputOption
    {
      private int m_gopt_output_type_optdex;

      internal void Clear()
      {
        m_gopt_output_type_optdex = -99;
      }

      // Adds output type option to the command.
      internal int AddOption(OutputType outputType, GetOption gopt)
      {
        Clear();
        m_output_types.Clear();
        m_output_type_cov.Clear();
        m_output_types.Add(OutputType.LimitSurfaceMesh);
        m_output_type_cov.Add(Localization.LocalizeCommandOptionValue("Mesh", 31));
        m_output_types.Add(OutputType.NurbsSurfaces);
        m_output_type_cov.Add(Localization.LocalizeCommandOptionValue("Nurbs", 32));

        if (m_output_types.Count < 0)
          return m_gopt_output_type_optdex;

        int idx = -1;
        for (int i = 0; i < m_output_types.Count; i++)
        {
          if (m_output_types[i] == outputType)
          {
            idx = i;
            break;
          }
        }
        // When the current type is not in the list, as with SubD, the list starts at Mesh;
        // outputType is only a local parameter, so cp.OutputType does not change until the user
        // picks.
        if (idx < 0 || idx >= m_output_types.Count)
        {
          idx = 0;
          outputType = m_output_types[idx];
        }

        idx = gopt.AddOptionList((string)Localization.LocalizeCommandOptionName("Output",25), m_output_type_cov, idx);

        if (idx > 0)
          m_gopt_output_type_optdex = idx;

        return m_gopt_output_type_optdex;
      }

      private List<OutputType> m_output_types = new List<OutputType>();
      private List<string> m_output_type_cov = new List<string>();

      internal bool ProcessOption(GetOption gopt, out OutputType outputType)
      {
        outputType = OutputType.Unset;
        
        if (gopt.OptionIndex() != m_gopt_output_type_optdex)
          return false;

        if (m_output_types.Count == 0 || m_gopt_output_type_optdex <= 0)
          return false;
        CommandLineOption currentOpt = gopt.Option();
        if (null == currentOpt)
          return false;

        if (m_gopt_output_type_optdex != currentOpt.Index)
          return false;

        // CurrentListOptionIndex is a list position that is mapped to its output type; an
        // out-of-range position clears the stored index, so later picks are not matched until
        // AddOption runs again.
        int current_index = currentOpt.CurrentListOptionIndex;
        if (current_index >= 0 && current_index < m_output_types.Count)
        {
          outputType = m_output_types[current_index];
          return true;
        }

        Clear();
        return false;
      }
    }
  }
}
