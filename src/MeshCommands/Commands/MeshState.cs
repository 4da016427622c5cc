using System.Globalization;

namespace MeshCommands
{
  /// <summary>
  /// The faults of a mesh at one moment of an untangle session, as UntangleSession.Inspect
  /// finds them.
  /// </summary>
  internal class MeshState
  {
    public int Faces { get; set; }

    /// <summary>Disjoint pieces.</summary>
    public int Pieces { get; set; }

    public bool Closed { get; set; }

    /// <summary>Edges with one face.</summary>
    public int NakedEdges { get; set; }

    /// <summary>Edges with more than two faces.</summary>
    public int NonManifoldEdges { get; set; }

    /// <summary>Intersection curves of the mesh with itself.</summary>
    public int Tangles { get; set; }

    /// <summary>False if the tangle search gave up part way through.</summary>
    public bool Reliable { get; set; }

    /// <summary>Enclosed volume; zero unless the mesh is closed.</summary>
    public double Volume { get; set; }

    /// <summary>No tangles and no non-manifold edges.</summary>
    public bool IsClean
    {
      get { return Tangles == 0 && NonManifoldEdges == 0; }
    }

    public string Describe()
    {
      string text = string.Format(CultureInfo.CurrentCulture,
        Rhino.UI.Localization.LocalizeString("{0} faces in {1} pieces, {2} tangles, {3} non-manifold edges, {4} naked edges", 132),
        Faces, Pieces, Tangles, NonManifoldEdges, NakedEdges);
      if (Closed)
        text += string.Format(CultureInfo.CurrentCulture,
          Rhino.UI.Localization.LocalizeString(", closed, volume {0:G6}", 133), Volume);
      return text;
    }
  }
}
