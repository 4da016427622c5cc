/*
 * Defines a Rhino plug-in that loads at startup and keeps its constructed object in a static
 * property.
 */
using Rhino.PlugIns;

namespace MeshCommands
{
  public class MeshCommandsPlugIn : Rhino.PlugIns.PlugIn
  {
    public MeshCommandsPlugIn()
    {
      // Instance stays null until this constructor runs, and each later construction replaces it.
      Instance = this;
    }

    public override Rhino.PlugIns.PlugInLoadTime LoadTime
    {
      get { return PlugInLoadTime.AtStartup; }
    }

    public static MeshCommandsPlugIn Instance
    {
      get; private set;
    }
  }

}
