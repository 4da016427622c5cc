/*
 * Base classes for mesh refinement commands. RefinementCommandBase runs a shared selection loop
 * with persisted Level and Replace options, then calls RunCommandSpecialization once per picked
 * mesh and either replaces the object or adds the result beside it. Subclasses extend the prompt
 * through hooks called in a fixed order: OptionsAddAdditional before the first prompt,
 * OptionsOnSwitch for each option the base does not own, OptionsRead once after selection and
 * before refining, and OptionsDispose after all meshes are written.
 * RefinementCommandWithCreaseEdgeOptions uses these hooks to add a persisted CreaseEdges choice
 * that is copied into NakedEdgeMode.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.MeshRefinements;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace MeshCommands
{
  public abstract class RefinementCommandBase : Command
  {
    internal const string g_level_setting_string = "Refinement Level";
    internal const int g_level_setting_default = 1;
    internal const string g_replace_setting_string = "Refinement Replace Result";
    internal const bool g_replace_setting_default = true;

    public RefinementCommandBase()
    {
      // The validator cancels any attempt to store a negative level, so the stored setting stays
      // at 0 or above.
      Settings.RegisterSettingsValidator<int>(
        g_level_setting_string,
        (o, args) => { if (args.NewValue < 0) args.Cancel = true; });
      Settings.SetDefault<int>(g_level_setting_string, g_level_setting_default);
      Settings.SetDefault<bool>(g_replace_setting_string, g_replace_setting_default);
    }

    protected sealed override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The command line limits the level to 0 through 7, while the settings validator only
      // forbids negatives.
      OptionInteger optionLevel = new OptionInteger(Level, 0, 7);

      OptionToggle optionMode = new OptionToggle(Replace, Localization.LocalizeCommandOptionValue("Add", 13), Localization.LocalizeCommandOptionValue("Replace", 14));

      using (GetObject go = new GetObject())
      {
        go.SetCommandPrompt("Select meshes to refine");
        go.GeometryFilter = ObjectType.Mesh;
        go.GroupSelect = true;
        go.SubObjectSelect = false;
        // Keeping objects on entry and not deselecting them on exit lets preselected meshes
        // survive option clicks.
        go.EnableClearObjectsOnEntry(false);
        go.EnableUnselectObjectsOnExit(false);
        go.DeselectAllBeforePostSelect = false;

        int optionLevelIndex = go.AddOptionInteger(Localization.LocalizeCommandOptionName("Level", 11), ref optionLevel);
        int optionModeIndex = go.AddOptionToggle(Localization.LocalizeCommandOptionName("Mode", 12), ref optionMode);
        RefinementSettings ops = new RefinementSettings();

        OptionsAddAdditional(go);

        bool bHadPreselectedObjects = false;
        while (true)
        {
          // At least one object is required, and there is no upper limit.
          GetResult res = go.GetMultiple(1, 0);

          if (res == GetResult.Option)
          {
            // After any option click, preselection is turned off so that later picks are made
            // interactively; the objects already gathered are kept.
            go.EnablePreSelect(false, true);
            int option_index = go.OptionIndex();
            if (option_index == optionLevelIndex)
              Level = optionLevel.CurrentValue;
            else if (option_index == optionModeIndex)
              Replace = optionMode.CurrentValue;
            else
              OptionsOnSwitch(go, go.Option(), option_index);

            continue;
          }
          else if (res == GetResult.Object)
          {
            // Interactive picks end the loop. A preselected set goes round once more so the user
            // can still change options before confirming.
            if (!go.ObjectsWerePreselected)
              break;

            bHadPreselectedObjects = true;
            go.EnablePreSelect(false, true);
            continue;
          }

          // Cancel and every other result end the command with failure, and OptionsDispose is not
          // called on this path.
          return Result.Failure;
        }

        if (bHadPreselectedObjects)
        {
          // Preselected objects stayed selected throughout the loop, so they are deselected here.
          for (int i = 0; i < go.ObjectCount; i++)
          {
            RhinoObject rhObj = go.Object(i).Object();
            if (rhObj != null)
              rhObj.Select(false);
          }
          doc.Views.Redraw();
        }

        // Level is read after the loop, so the last value chosen on the command line is the one
        // used.
        ops.Level = Level;

        OptionsRead(go, ops);

        for (int i = 0; i < go.ObjectCount; i++)
        {
          ObjRef pObjRef = go.Object(i);
          Mesh pMesh = pObjRef.Mesh();
          Mesh pMeshRefined = RunCommandSpecialization(pMesh, ops);
          if (Replace)
            doc.Objects.Replace(pObjRef, pMeshRefined);
          else
            doc.Objects.AddMesh(pMeshRefined, pObjRef.Object().Attributes.Duplicate());
        }

        OptionsDispose(go);
      }

      doc.Views.Redraw();
      return Result.Success;
    }
    protected int Level
    {
      // The getter returns 1 when no level has been stored.
      get { return Settings.GetInteger(g_level_setting_string, g_level_setting_default); }
      set { Settings.SetInteger(g_level_setting_string, value); }
    }
    protected bool Replace
    {
      get { return Settings.GetBool(g_replace_setting_string, g_replace_setting_default); }
      set { Settings.SetBool(g_replace_setting_string, value); }
    }

    protected abstract Mesh RunCommandSpecialization(Mesh mesh, RefinementSettings ops);

    protected virtual void OptionsAddAdditional(GetObject go)
    {
    }
    protected virtual void OptionsOnSwitch(GetObject go, CommandLineOption commandLineOption, int optionIndex)
    {
    }
    protected virtual void OptionsRead(GetObject go, RefinementSettings ops)
    {
    }
    protected virtual void OptionsDispose(GetObject go)
    {
    }
  }

  public abstract class RefinementCommandWithCreaseEdgeOptions : RefinementCommandBase
  {
    internal const string g_CreasesSettingString = "Creases Mode";
    internal const CreaseEdges g_CreasesSettingDefault = CreaseEdges.MarkedCreases;

    int m_creaseEdgesIndex;

    protected override void OptionsAddAdditional(GetObject go)
    {
      base.OptionsAddAdditional(go);

      // Without auto-crease support, the list is restricted to the enum's default value and the
      // two marked-crease choices.
      if (AutoCreasesSupported)
        m_creaseEdgesIndex = go.AddOptionEnumList("CreaseEdges", Creases);
      else
        m_creaseEdgesIndex = go.AddOptionEnumList("CreaseEdges", Creases, new CreaseEdges[] { default, CreaseEdges.MarkedCreases, CreaseEdges.MarkedAndNakedCreases });
    }
    protected override void OptionsOnSwitch(GetObject go, CommandLineOption commandLineOption, int optionIndex)
    {
      base.OptionsOnSwitch(go, commandLineOption, optionIndex);
      // The base calls this hook only for options it does not handle itself, so this index never
      // collides with Level or Mode.
      if (optionIndex == m_creaseEdgesIndex)
        Creases = go.GetSelectedEnumValue<CreaseEdges>();
    }
    protected override void OptionsRead(GetObject go, RefinementSettings ops)
    {
      base.OptionsRead(go, ops);
      // The persisted choice is copied into the settings once, just before refining.
      ops.NakedEdgeMode = Creases;
    }

    protected virtual bool AutoCreasesSupported { get { return false; } }

    protected CreaseEdges Creases
    {
      // MarkedCreases is used until a value has been stored.
      get { return Settings.GetEnumValue<CreaseEdges>(g_CreasesSettingString, CreaseEdges.MarkedCreases); }
      set { Settings.SetEnumValue<CreaseEdges>(g_CreasesSettingString, value); }
    }
  }
}
