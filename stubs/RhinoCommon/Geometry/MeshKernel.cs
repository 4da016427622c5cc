// Stand-in for RhinoCommon's mesh kernel: repairs, pieces, measures and clean-up.
using System;
using System.Collections.Generic;
using System.Threading;
using Rhino.FileIO;

namespace Rhino.Geometry
{
  public partial class Mesh
  {
    public bool Compact() => throw new NotImplementedException();
    public int UnifyNormals() => throw new NotImplementedException();
    public void RebuildNormals() => throw new NotImplementedException();
    public void Unweld(double angleToleranceRadians, bool modifyNormals) => throw new NotImplementedException();
    public bool HealNakedEdges(double distance) => throw new NotImplementedException();
    public bool FillHole(int topologyEdgeIndex) => throw new NotImplementedException();
    public bool FillHoles() => throw new NotImplementedException();
    public Mesh[] SplitDisjointPieces() => throw new NotImplementedException();
    public Mesh[] SplitNon2Manifolds() => throw new NotImplementedException();
    public Mesh[] SplitNon2Manifolds(TextLog textLog, CancellationToken cancel, IProgress<double> progress) => throw new NotImplementedException();
    public int DisjointMeshCount => throw new NotImplementedException();
    public Point3d ClosestPoint(Point3d testPoint) => throw new NotImplementedException();

    public bool GetSelfIntersections(double tolerance, out Polyline[] intersections, bool overlapsPolylines,
      out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult,
      TextLog textLog, CancellationToken cancel, IProgress<double> progress) => throw new NotImplementedException();

    public static bool RequireIterativeCleanup(IEnumerable<Mesh> meshes, double tolerance) => throw new NotImplementedException();
    public static Mesh[] CreateFromIterativeCleanup(IEnumerable<Mesh> meshes, double tolerance) => throw new NotImplementedException();
  }

  public class AreaMassProperties : IDisposable
  {
    public double Area => throw new NotImplementedException();
    public static AreaMassProperties Compute(Mesh mesh) => throw new NotImplementedException();
    public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments) => throw new NotImplementedException();
    public void Dispose() { }
  }

  public class VolumeMassProperties : IDisposable
  {
    public double Volume => throw new NotImplementedException();
    public static VolumeMassProperties Compute(Mesh mesh, bool volume, bool firstMoments, bool secondMoments, bool productMoments) => throw new NotImplementedException();
    public void Dispose() { }
  }

  public class RTreeEventArgs : EventArgs
  {
    public int Id { get; internal set; }
    public int IdB { get; internal set; }
    public object Tag { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class RTree : IDisposable
  {
    public bool Insert(Point3d point, int elementId) => throw new NotImplementedException();
    public bool Insert(BoundingBox box, int elementId) => throw new NotImplementedException();
    public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback) => throw new NotImplementedException();
    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback) => throw new NotImplementedException();
    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback, object tag) => throw new NotImplementedException();
    public bool SearchOverlaps(double tolerance, EventHandler<RTreeEventArgs> callback, object tag) => throw new NotImplementedException();
    public void Dispose() { }
  }
}

namespace Rhino.Geometry.Collections
{
  public partial class MeshVertexList
  {
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional) => throw new NotImplementedException();
    public int Align(double distance, bool[] whichVertices) => throw new NotImplementedException();
    public int Align(double distance, bool includeNakedVertices, bool[] whichVertices) => throw new NotImplementedException();
  }
}
