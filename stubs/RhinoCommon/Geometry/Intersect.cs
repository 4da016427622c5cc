// Stand-in for RhinoCommon's Intersection class: mesh-line and mesh-mesh intersections, and
// the switches of the intersection code.
using System;
using System.Collections.Generic;
using System.Linq;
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
      TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      var list = meshes.Where(m => m != null).ToList();
      var pairs = list.SelectMany((a, i) => list.Skip(i + 1).Select(b => Tuple.Create(a, b))).ToList();
      return Intersect(pairs, tolerance, out intersections, overlapsPolylines, out overlapsPolylinesResult,
        overlapsMesh, out overlapsMeshResult, textLog, cancel, progress);
    }

    public static bool MeshMeshTwoSets(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet, double tolerance, out Polyline[] intersections,
      bool overlapsPolylines, out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult,
      TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      var second = secondSet.Where(m => m != null).ToList();
      var pairs = firstSet.Where(m => m != null)
        .SelectMany(a => second.Where(b => !ReferenceEquals(a, b)).Select(b => Tuple.Create(a, b))).ToList();
      return Intersect(pairs, tolerance, out intersections, overlapsPolylines, out overlapsPolylinesResult,
        overlapsMesh, out overlapsMeshResult, textLog, cancel, progress);
    }

    /// <summary>
    /// Crosses the faces of each pair (a pair of one mesh twice: the mesh with itself, leaving out
    /// faces that share a vertex), chains the segments into polylines, and gives the faces of the
    /// first of a pair that overlap a coplanar face of the second as a mesh or by their outline.
    /// </summary>
    internal static bool Intersect(IList<Tuple<Mesh, Mesh>> pairs, double tolerance, out Polyline[] intersections,
      bool overlapsPolylines, out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult,
      TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      TextLog log = PrintMeshIntersectionErrors ? textLog : null;
      intersections = overlapsPolylinesResult = null;
      overlapsMeshResult = null;
      if (log != null)
        foreach (Mesh m in pairs.SelectMany(p => new[] { p.Item1, p.Item2 }).Distinct())
        {
          int bad = Enumerable.Range(0, m.m_faces.Count).Count(f => m.FaceTriangles(f).All(t => Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length < 1e-14));
          if (bad > 0)
            log.PrintLine(string.Format("{0} degenerate faces of a mesh of {1} faces could not be intersected.", bad, m.m_faces.Count));
        }
      var segments = new List<Line>();
      var overlapping = new Dictionary<Mesh, HashSet<int>>();
      for (int p = 0; p < pairs.Count && !cancel.IsCancellationRequested; p++)
      {
        Mesh a = pairs[p].Item1;
        if (!overlapping.ContainsKey(a))
          overlapping[a] = new HashSet<int>();
        Cross(a, pairs[p].Item2, tolerance, (i, j, segment) => segments.Add(segment), overlapsPolylines || overlapsMesh ? overlapping[a] : null, cancel,
          x => progress?.Report((p + x) / pairs.Count));
      }
      if (cancel.IsCancellationRequested)
      {
        log?.PrintLine("The intersection was cancelled before it was complete.");
        return false;
      }
      var overlaps = new Mesh();
      foreach (var faces in overlapping.Where(o => o.Value.Count > 0))
        overlaps.Append(faces.Key.SubMesh(faces.Value.OrderBy(f => f)));
      double join = Math.Max(tolerance, 1e-9);
      intersections = TriangleMath.Chain(Distinct(segments, join), join).ToArray();
      if (overlapsPolylines)
      {
        MeshTopology t = overlaps.Topology;
        var outline = Enumerable.Range(0, t.Edges.Count).Where(e => t.EdgeFaces[e].Count == 1)
          .Select(e => new Line(t.TopologyPoints[t.Edges[e].I], t.TopologyPoints[t.Edges[e].J]));
        overlapsPolylinesResult = TriangleMath.Chain(outline, join).ToArray();
      }
      if (overlapsMesh && overlaps.Faces.Count > 0)
        overlapsMeshResult = overlaps;
      progress?.Report(1.0);
      return true;
    }

    /// <summary>
    /// Hands each crossing of a face i of a with a face j of b, with its segment, to crossed; with
    /// a mesh and itself, faces that share a vertex are left out.
    /// </summary>
    internal static void Cross(Mesh a, Mesh b, double tolerance, Action<int, int, Line> crossed, HashSet<int> overlapping,
      CancellationToken cancel, Action<double> report)
    {
      bool self = ReferenceEquals(a, b);
      Point3d[][][] ta = Triangles(a), tb = self ? ta : Triangles(b);
      BoundingBox[] ba = Boxes(ta, tolerance), bb = self ? ba : Boxes(tb, tolerance);
      int[] topology = a.Topology.VertexToTopology;
      // Sweep along x: only faces of b whose boxes start within the widest box of b before a's box ends.
      int[] order = Enumerable.Range(0, tb.Length).OrderBy(j => bb[j].Min.X).ToArray();
      double[] start = order.Select(j => bb[j].Min.X).ToArray();
      double width = bb.Select(box => box.Max.X - box.Min.X).DefaultIfEmpty(0).Max();
      for (int i = 0; i < ta.Length && !cancel.IsCancellationRequested; i++)
      {
        report((double)i / ta.Length);
        int k = Array.BinarySearch(start, ba[i].Min.X - width);
        for (k = k < 0 ? ~k : k; k > 0 && start[k - 1] >= ba[i].Min.X - width; k--) { }
        for (; k < order.Length && start[k] <= ba[i].Max.X; k++)
        {
          int j = order[k];
          if ((self && j <= i) || !Meets(ba[i], bb[j]))
            continue;
          if (self && a.m_faces[i].Corners.Any(x => a.m_faces[j].Corners.Any(y => topology[x] == topology[y])))
            continue;
          foreach (Point3d[] s in ta[i])
            foreach (Point3d[] t in tb[j])
              if (TriangleMath.TriangleTriangle(s, t, tolerance, out Line segment))
                crossed(i, j, segment);
              else if (overlapping != null && CoplanarOverlap(s, t, tolerance))
                overlapping.Add(i);
        }
      }
    }

    static bool Meets(BoundingBox a, BoundingBox b) =>
      a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

    static Point3d[][][] Triangles(Mesh mesh) =>
      Enumerable.Range(0, mesh.m_faces.Count).Select(f => mesh.FaceTriangles(f).ToArray()).ToArray();

    static BoundingBox[] Boxes(Point3d[][][] faces, double tolerance) => faces.Select(f =>
    {
      var box = new BoundingBox(f.SelectMany(t => t));
      box.Inflate(tolerance);
      return box;
    }).ToArray();

    /// <summary>Triangles in one plane that share more than a border (their projections on every edge normal overlap).</summary>
    static bool CoplanarOverlap(Point3d[] s, Point3d[] t, double tolerance)
    {
      Vector3d n = Vector3d.CrossProduct(s[1] - s[0], s[2] - s[0]);
      if (!n.Unitize() || t.Any(p => Math.Abs((p - s[0]) * n) > tolerance))
        return false;
      foreach (Point3d[] edge in new[] { s, t })
        for (int i = 0; i < 3; i++)
        {
          Vector3d axis = Vector3d.CrossProduct(n, edge[(i + 1) % 3] - edge[i]);
          if (!axis.Unitize())
            continue;
          Func<Point3d[], IEnumerable<double>> along = tri => tri.Select(p => (p - edge[i]) * axis);
          if (Math.Min(along(s).Max(), along(t).Max()) - Math.Max(along(s).Min(), along(t).Min()) <= tolerance)
            return false;
        }
      return true;
    }

    /// <summary>The segments without repeats (the same ends, either way round).</summary>
    static List<Line> Distinct(List<Line> segments, double tolerance)
    {
      var kept = new List<Line>();
      foreach (Line s in segments)
        if (!kept.Any(k => (k.From.DistanceTo(s.From) <= tolerance && k.To.DistanceTo(s.To) <= tolerance) ||
          (k.From.DistanceTo(s.To) <= tolerance && k.To.DistanceTo(s.From) <= tolerance)))
          kept.Add(s);
      return kept;
    }
  }
}
