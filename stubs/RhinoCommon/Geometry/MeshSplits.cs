// Stand-in for RhinoCommon's mesh booleans, splits and curve operations: face-level, plain.
using System;
using System.Collections.Generic;
using System.Threading;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.Geometry
{
  public class MeshBooleanOptions
  {
    public double Tolerance { get; set; }
    public IProgress<double> ProgressReporter { get; set; }
    public CancellationToken CancellationToken { get; set; }
    public TextLog TextLog { get; set; }
    public bool RequestOpenCutEnds { get; set; }
    public bool RequestReport { get; set; }
    public Point3d[] OpenCutEnds { get; internal set; }
    public IndexPair[] UnmergedResultPairs { get; internal set; }
    public int[] OpenResults { get; internal set; }
    public IndexPair[] FailedInputPairs { get; internal set; }
  }

  public class MeshSplitOptions
  {
    public double Tolerance { get; set; }
    public bool SplitAtCoplanar { get; set; }
    public bool CreateNgons { get; set; }
    public bool CompleteOpenCuts { get; set; }
    public bool RequestOpenCutEnds { get; set; }
    public TextLog TextLog { get; set; }
    public CancellationToken CancellationToken { get; set; }
    public IProgress<double> ProgressReporter { get; set; }
    public Point3d[] OpenCutEnds { get; internal set; }
  }

  public partial class Mesh
  {
    public static Mesh[] CreateBooleanUnion(IEnumerable<Mesh> meshes, MeshBooleanOptions options, out Result commandResult) => throw new NotImplementedException();
    public static Mesh[] CreateBooleanDifference(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet, MeshBooleanOptions options, out Result commandResult) => throw new NotImplementedException();
    public static Mesh[] CreateBooleanIntersection(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet, MeshBooleanOptions options, out Result commandResult) => throw new NotImplementedException();
    public static Mesh[] CreateBooleanSplit(IEnumerable<Mesh> meshesToSplit, IEnumerable<Mesh> meshSplitters, MeshBooleanOptions options, out Result commandResult) => throw new NotImplementedException();
    public Mesh[] Split(IEnumerable<Mesh> meshes, MeshSplitOptions options) => throw new NotImplementedException();
    public Mesh[] SelfSplit(MeshSplitOptions options) => throw new NotImplementedException();
    public Mesh[] SelfSplit(double tolerance, bool splitAtCoplanar, bool createNgons, TextLog textLog, CancellationToken cancel, IProgress<double> progress) => throw new NotImplementedException();
    public Mesh[] SplitWithProjectedPolylines(IEnumerable<PolylineCurve> curves, double tolerance, TextLog textLog, CancellationToken cancel, IProgress<double> progress) => throw new NotImplementedException();
    public PolylineCurve PullCurve(Curve curve, double tolerance) => throw new NotImplementedException();
    public static Mesh CreateFromCurveExtrusion(Curve curve, Vector3d direction, MeshingParameters parameters, BoundingBox boundingBox) => throw new NotImplementedException();
    public static Mesh CreateFromLines(Curve[] lines, int maxFaceValence, double tolerance) => throw new NotImplementedException();
  }
}
