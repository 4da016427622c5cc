/*
 * Plugs Loop subdivision into the inherited crease-edge refinement command and adds a Formula
 * option. The chosen LoopFormula is kept in m_formula, offered on the command line by
 * OptionsAddAdditional, updated by OptionsOnSwitch, and passed with the settings to
 * Mesh.CreateRefinedLoopMesh.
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
  [Guid("A2A32145-0EF8-48A5-98BC-FF0118F336BE")]
  [CommandStyle(Style.ScriptRunner)]
  public class MeshRefineLoopCommand : RefinementCommandWithCreaseEdgeOptions
  {
    private LoopFormula m_formula = LoopFormula.LoopSchweiger;
    /// <summary>
    /// Option index returned when Formula was added; OptionsOnSwitch compares against it to detect
    /// a Formula change.
    /// </summary>
    private int m_formula_option_index;

    public override string EnglishName { get { return "TestMeshRefineLoop"; } }

    protected override Mesh RunCommandSpecialization(Mesh mesh, RefinementSettings ops)
    {
      return Mesh.CreateRefinedLoopMesh(mesh, m_formula, ops);
    }

    protected override void OptionsAddAdditional(GetObject go)
    {
      // Base options are added first, so they come before Formula.
      base.OptionsAddAdditional(go);
      m_formula_option_index = go.AddOptionEnumList<LoopFormula>("Formula", m_formula);
    }

    protected override void OptionsOnSwitch(GetObject go, CommandLineOption commandLineOption, int optionIndex)
    {
      base.OptionsOnSwitch(go, commandLineOption, optionIndex);
      if (optionIndex == m_formula_option_index)
        m_formula = go.GetSelectedEnumValue<LoopFormula>();
    }
  }
}
