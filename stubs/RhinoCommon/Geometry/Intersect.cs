// Stand-in for RhinoCommon's Intersection class: mesh-line and mesh-mesh intersections, and
// the switches of the intersection code.
using System;
using System.Collections.Generic;
using System.Threading;
using Rhino.FileIO;

namespace Rhino.Geometry.Intersect
{
  public static class Intersection
  {
    const int DebugOptionCount = 19;
    static readonly bool[] g_debug_options = new bool[DebugOptionCount];

    /// <summary>What the coplanar overlaps of an intersection come out as.</summary>
    public static class CoplanarResult
    {
      public const int Border = 1;
      public const int Internal = 2;
    }

    /// <summary>The share of the document tolerance that the intersections use on Auto.</summary>
    public static double MeshIntersectionsTolerancesCoefficient => 0.5;

    /// <summary>When on, the mesh commands run without progress, cancelling or logs.</summary>
    public static bool MeshIntersectionExecutionSilence { get; set; }

    /// <summary>When on, the intersection code prints what it could not do.</summary>
    public static bool PrintMeshIntersectionErrors { get; set; }

    /// <summary>Reads (get) or writes the debug option; returns its value before the call.</summary>
    public static bool GetSet_MX_DebugOptions(int index, bool get, bool value)
    {
      if (index < 0 || index >= DebugOptionCount)
        throw new ArgumentOutOfRangeException(nameof(index));
      lock (g_debug_options)
      {
        bool old = g_debug_options[index];
        if (!get)
          g_debug_options[index] = value;
        return old;
      }
    }

    /// <summary>Where the line segment crosses the mesh, from its start on.</summary>
    public static Point3d[] MeshLine(Mesh mesh, Line line)
    {
      List<double> hits = TriangleMath.LineHits(mesh, line);
      var points = new Point3d[hits.Count];
      for (int i = 0; i < points.Length; i++)
        points[i] = line.PointAt(hits[i]);
      return points;
    }

    public static bool MeshMesh(IEnumerable<Mesh> meshes, double tolerance, out Polyline[] intersections,
      bool overlapsPolylines, out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult,
      TextLog textLog, CancellationToken cancel, IProgress<double> progress) => throw new NotImplementedException();

    public static bool MeshMeshTwoSets(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet, double tolerance, out Polyline[] intersections,
      bool overlapsPolylines, out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult,
      TextLog textLog, CancellationToken cancel, IProgress<double> progress) => throw new NotImplementedException();
  }
}
