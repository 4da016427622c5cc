namespace MeshCommands
{
  /// <summary>
  /// The choices of one TestMeshUntangle run, read from and written back to the command's
  /// settings, and handed to each UntangleSession.
  /// </summary>
  internal class UntangleSettings
  {
    /// <summary>Largest distance the surface may move; 0 lets the session choose.</summary>
    public double MaxDistance { get; set; }

    /// <summary>Most rounds one Advance may run.</summary>
    public int MaxIterations { get; set; }

    /// <summary>
    /// A new instance leaves every flag false and every distance and count at zero, so MaxDistance
    /// and MaxHoleSize start in the "let the session choose" state.
    /// </summary>
    public bool UseSelfSplit { get; set; }

    public bool FillHoles { get; set; }

    /// <summary>Largest hole that may be closed; 0 lets the session choose.</summary>
    public double MaxHoleSize { get; set; }

    public bool KeepFragments { get; set; }

    public bool DeleteInput { get; set; }

    public bool MarkRemaining { get; set; }

    public bool Preview { get; set; }

    public bool Interactive { get; set; }

    /// <summary>Distance under which points count as one, in model units.</summary>
    public double Tolerance { get; set; }
  }
}
