/*
 * A hidden command that lists numbered debug switches with their current On/Off state, asks for a
 * switch number, shows its value and sets it to True or False. Intersection.GetSet_MX_DebugOptions
 * is called with true and false to read a switch, as the listing does, and with false and the new
 * value to set it. Switch numbers are positions in g_names.
 */
using System;
using System.Text;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.Geometry.Intersect;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MeshCommands
{
  [CommandStyle(Style.Hidden)]
  public class TestMXDebug : Command
  {
    /// <summary>
    /// Position i labels switch i in both the listing and the range check, so the order of this
    /// list is what ties each name to its number.
    /// </summary>
    private static readonly string[] g_names = new string[]
        { "MX print level: Minimal (default)",
            "MX print level: Silent", "MX print level: Verbose",
            "Dike", "ColorSpreadDebug",
            "NewMeshIntersect&MeshSplit", "NewMeshBooleansInSDKFunctions",
            "DebugBreak", "NGonDebug", "BooleanDebug", "DikeDebug", "SpeedTrace", "Parallel",
            "RejoinIslands", "DirectionDebug", "Overlaps", "NewMeshMeshFast",
            "UntangleVertices", "UntangleBoxes"
        };
    ///<inheritdoc/>
    public override string EnglishName => nameof(TestMXDebug);

    ///<inheritdoc/>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      GetInteger gi = new GetInteger();

      var sb = new StringBuilder();
      for(int idbg=0; idbg<g_names.Length; idbg++)
      {
        // Each entry starts on a new line, and every entry after the first is preceded by a
        // semicolon.
        if (idbg != 0)
          sb.Append("; ");
        sb.AppendLine();
        var old_setting = Intersection.GetSet_MX_DebugOptions(idbg, true, false);
        sb.Append(idbg.ToString(CultureInfo.InvariantCulture) + ": ");
        sb.Append(g_names[idbg]);
        sb.Append(old_setting ? " (now On)" : " (now Off)");
      }
      
      RhinoApp.WriteLine($"MxDebug available options: {sb}.");

      gi.SetCommandPrompt($"Select debug option number, an integer between 0 and {g_names.Length - 1}");
      if (gi.Get() != Rhino.Input.GetResult.Number)
        return gi.CommandResult();
      
      int id = gi.Number();
      // A number outside 0 to g_names.Length - 1 ends the command with Cancel before anything is
      // read or set.
      if (id < 0 || id >= g_names.Length)
      {
        RhinoApp.WriteLine($"Option number {id} is unknown.");
        return Result.Cancel;
      }

      var old_value = Intersection.GetSet_MX_DebugOptions(id, true, false);
      var name_of = g_names[id];

      RhinoApp.WriteLine($"Option number {id}/{name_of} is currently {old_value}.");

      GetOption go = new GetOption();
      go.SetCommandPrompt("Set new debug option value, or Cancel");
      int iTrue = go.AddOption("True");
      go.AddOption("False");
      if (go.Get() != Rhino.Input.GetResult.Option)
      {
        return go.CommandResult();
      }

      // Picking False, the only other option, sets the switch off.
      var option = go.Option().Index == iTrue;
      Intersection.GetSet_MX_DebugOptions(id, false, option);
      RhinoApp.WriteLine(
          $"Debug option {id}/'{name_of}' was {old_value} and is now set to {option}.");

      return Result.Success;
    }
  }
}
