// Stand-in for RhinoCommon's mesh booleans, splits and curve operations: face-level, plain.
using System;
using System.Collections.Generic;
using System.Linq;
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
    #region booleans
    public static Mesh[] CreateBooleanUnion(IEnumerable<Mesh> meshes, MeshBooleanOptions options, out Result commandResult)
    {
      Mesh[] all = meshes.ToArray();
      return Boolean(all, options, out commandResult, (table, inside) =>
      {
        // Inputs that reach into each other make one result: the faces of each outside all others.
        int[] group = Enumerable.Range(0, all.Length).ToArray();
        Func<int, int> root = null;
        root = i => group[i] == i ? i : root(group[i]);
        for (int p = 0; p < all.Length; p++)
          for (int k = 0; k < all.Length; k++)
            if (table[p][k].Any(x => x))
              group[root(p)] = root(k);
        return Enumerable.Range(0, all.Length).GroupBy(root).Select(g =>
        {
          var result = new Mesh();
          foreach (int p in g)
            Gather(result, all[p], f => !inside(p, f, 0, all.Length), false);
          return result;
        });
      });
    }

    public static Mesh[] CreateBooleanDifference(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet, MeshBooleanOptions options, out Result commandResult)
    {
      Mesh[] a = firstSet.ToArray(), all = a.Concat(secondSet).ToArray();
      return Boolean(all, options, out commandResult, (table, inside) => Enumerable.Range(0, a.Length).Select(p =>
      {
        var result = new Mesh();
        Gather(result, all[p], f => !inside(p, f, a.Length, all.Length), false);
        for (int k = a.Length; k < all.Length; k++)
          Gather(result, all[k], f => table[k][p][f] && !inside(k, f, a.Length, all.Length), true);
        return result;
      }));
    }

    public static Mesh[] CreateBooleanIntersection(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet, MeshBooleanOptions options, out Result commandResult)
    {
      Mesh[] a = firstSet.ToArray(), all = a.Concat(secondSet).ToArray();
      return Boolean(all, options, out commandResult, (table, inside) => Enumerable.Range(0, a.Length).Select(p =>
      {
        var result = new Mesh();
        Gather(result, all[p], f => inside(p, f, a.Length, all.Length) && !inside(p, f, 0, a.Length), false);
        for (int k = a.Length; k < all.Length; k++)
          Gather(result, all[k], f => table[k][p][f] && !inside(k, f, a.Length, all.Length), false);
        return result;
      }));
    }

    public static Mesh[] CreateBooleanSplit(IEnumerable<Mesh> meshesToSplit, IEnumerable<Mesh> meshSplitters, MeshBooleanOptions options, out Result commandResult)
    {
      Mesh[] a = meshesToSplit.ToArray(), all = a.Concat(meshSplitters).ToArray();
      return Boolean(all, options, out commandResult, (table, inside) => Enumerable.Range(0, a.Length).SelectMany(p =>
      {
        // The input's faces inside the splitters and those outside, each closed by the splitters' faces inside it.
        Mesh inner = new Mesh(), outer = new Mesh();
        Gather(inner, all[p], f => inside(p, f, a.Length, all.Length), false);
        Gather(outer, all[p], f => !inside(p, f, a.Length, all.Length), false);
        for (int k = a.Length; k < all.Length; k++)
        {
          Gather(inner, all[k], f => table[k][p][f] && !inside(k, f, a.Length, all.Length), false);
          Gather(outer, all[k], f => table[k][p][f] && !inside(k, f, a.Length, all.Length), true);
        }
        return inner.m_faces.Count == 0 ? new[] { all[p].DuplicateMesh() } : new[] { inner, outer };
      }));
    }

    /// <summary>
    /// Runs a face-level boolean: table[p][k][f] tells whether the centre of face f of input p
    /// lies inside the closed input k; inside(p, f, from, to) whether inside any of from..to-1.
    /// </summary>
    static Mesh[] Boolean(Mesh[] all, MeshBooleanOptions options, out Result commandResult,
      Func<bool[][][], Func<int, int, int, int, bool>, IEnumerable<Mesh>> pick)
    {
      var failed = new List<IndexPair>();
      var table = new bool[all.Length][][];
      try
      {
        for (int p = 0; p < all.Length; p++)
        {
          table[p] = new bool[all.Length][];
          for (int k = 0; k < all.Length; k++)
          {
            Mesh mesh = all[p], other = all[k];
            table[p][k] = new bool[mesh.m_faces.Count];
            if (k == p || !BoundingBox.Intersection(mesh.GetBoundingBox(true), other.GetBoundingBox(true)).IsValid)
              continue;
            if (!other.IsClosed)
            {
              if (!failed.Any(x => x.I == Math.Min(p, k) && x.J == Math.Max(p, k)))
                failed.Add(new IndexPair(Math.Min(p, k), Math.Max(p, k)));
              continue;
            }
            for (int f = 0; f < mesh.m_faces.Count; f++)
            {
              options?.CancellationToken.ThrowIfCancellationRequested();
              // Each face is kept or dropped whole, by whether its centre lies inside the other
              // mesh. No face is cut along the intersection, unlike RhinoCommon's mesh booleans,
              // which split faces where the meshes cross.
              table[p][k][f] = TriangleMath.IsInside(other, mesh.Faces.GetFaceCenter(f));
            }
          }
          options?.ProgressReporter?.Report((p + 1.0) / all.Length);
        }
      }
      catch (OperationCanceledException)
      {
        commandResult = Result.Cancel;
        return null;
      }
      Func<int, int, int, int, bool> inside = (p, f, from, to) =>
      {
        for (int k = from; k < to; k++)
          if (k != p && table[p][k][f])
            return true;
        return false;
      };
      Mesh[] results = pick(table, inside).Where(m => m.m_faces.Count > 0).ToArray();
      if (options != null && options.RequestReport)
      {
        bool closed = all.All(m => m.IsClosed);
        options.OpenResults = Enumerable.Range(0, results.Length).Where(i => closed && !results[i].IsClosed).ToArray();
        options.FailedInputPairs = failed.ToArray();
        options.UnmergedResultPairs = new IndexPair[0];
      }
      commandResult = results.Length == 0 && failed.Count > 0 ? Result.Failure : Result.Success;
      return results;
    }

    /// <summary>Appends the faces of source that pass, flipped if asked.</summary>
    static void Gather(Mesh result, Mesh source, Func<int, bool> take, bool flip)
    {
      Mesh part = source.SubMesh(Enumerable.Range(0, source.m_faces.Count).Where(take));
      if (flip)
      {
        part.m_normals.Clear();
        for (int i = 0; i < part.m_faces.Count; i++)
          part.m_faces[i] = part.m_faces[i].Flip();
      }
      if (part.m_faces.Count > 0)
        result.Append(part);
    }
    #endregion

    #region splits
    public Mesh[] Split(IEnumerable<Mesh> meshes, MeshSplitOptions options)
    {
      // CreateNgons and TextLog are never read, so no ngons are made and nothing is logged.
      // RhinoCommon builds ngons in the results when CreateNgons is set.
      var o = options ?? new MeshSplitOptions();
      double tolerance = Math.Max(o.Tolerance, 1e-9);
      BoundingBox box = GetBoundingBox(true);
      box.Inflate(tolerance);
      Mesh[] cutters = meshes.Where(c => c != null && !GeometryEquals(c, this) &&
        BoundingBox.Intersection(box, c.GetBoundingBox(true)).IsValid).ToArray();
      // Pieces part only along existing topology edges marked in this array, and a face the cutter
      // passes through is not divided. RhinoCommon's Mesh.Split instead cuts the faces along the
      // intersection with the cutters.
      var barrier = new bool[Topology.Edges.Count];
      var ends = new List<Point3d>();
      for (int ci = 0; ci < cutters.Length; ci++)
      {
        if (o.CancellationToken.IsCancellationRequested)
          return null;
        Mesh c = cutters[ci];
        bool[] cut = Crossings(c);
        if (!c.IsClosed && cut.Any(x => x))
        {
          if (o.CompleteOpenCuts)
            cut = Barrier(f => c.SideOf(Faces.GetFaceCenter(f)));
          else if (o.RequestOpenCutEnds)
            ends.AddRange(c.Topology.EdgeFaces.Select((faces, e) => faces.Count == 1 ? Intersect.Intersection.MeshLine(this, c.TopologyEdges.EdgeLine(e)) : new Point3d[0]).SelectMany(x => x));
        }
        for (int e = 0; e < barrier.Length; e++)
          barrier[e] |= cut[e];
        o.ProgressReporter?.Report((ci + 1.0) / cutters.Length);
      }
      if (o.SplitAtCoplanar && cutters.Length > 0)
      {
        BoundingBox[] boxes = cutters.Select(c => { BoundingBox b = c.GetBoundingBox(true); b.Inflate(tolerance); return b; }).ToArray();
        bool[] on = Barrier(f => cutters.Where((c, i) => boxes[i].Contains(Faces.GetFaceCenter(f))).Any(c => c.Touches(Faces.GetFaceCenter(f), FaceNormal(f), tolerance)) ? 1 : 0);
        for (int e = 0; e < barrier.Length; e++)
          barrier[e] |= on[e];
      }
      o.OpenCutEnds = ends.Distinct().ToArray();
      return Pieces(barrier);
    }

    public Mesh[] SelfSplit(MeshSplitOptions options) =>
      SelfSplit(options.Tolerance, options.SplitAtCoplanar, options.CreateNgons, options.TextLog, options.CancellationToken, options.ProgressReporter);

    public Mesh[] SelfSplit(double tolerance, bool splitAtCoplanar, bool createNgons, TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      // Faces that cross a face they share no vertex with are the seam.
      MeshTopology top = Topology;
      // createNgons and textLog are never read. Faces that cross are only regrouped, never cut,
      // whereas RhinoCommon divides faces along the self-intersections.
      int n = m_faces.Count;
      var label = new int[n];
      Intersect.Intersection.Cross(this, this, tolerance, (f, g, segment) =>
      {
        if (segment.Length > tolerance)
          label[f] = label[g] = -2;
      }, null, cancel, x => progress?.Report(x));
      if (cancel.IsCancellationRequested)
        return null;
      progress?.Report(1.0);
      for (int f = 0; f < n; f++)
        label[f] = label[f] == -2 ? -2 : -1;
      int count = Regions(label, null, 0);
      // Each seam face goes with a neighbouring region.
      for (bool grown = true; grown;)
      {
        grown = false;
        for (int f = 0; f < n; f++)
          if (label[f] == -2)
            foreach (int g in top.FaceEdges[f].SelectMany(e => top.EdgeFaces[e]))
              if (label[g] >= 0)
              {
                label[f] = label[g];
                grown = true;
                break;
              }
      }
      for (int f = 0; f < n; f++)
        if (label[f] == -2)
          label[f] = -1;
      return Pieces(label, Regions(label, null, count));
    }

    public Mesh[] SplitWithProjectedPolylines(IEnumerable<PolylineCurve> curves, double tolerance, TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      // Each polyline raised into a ribbon along the mesh normal, a face size high either side.
      double h = FaceSize();
      var ribbons = new List<Mesh>();
      foreach (PolylineCurve curve in curves)
      {
        var ribbon = new Mesh();
        for (int i = 0; i < curve.PointCount; i++)
        {
          Point3d p = curve.Point(i);
          Vector3d normal = FaceNormal(ClosestFace(p, out _));
          ribbon.m_vertices.Add(p - normal * h);
          ribbon.m_vertices.Add(p + normal * h);
          if (i > 0)
            ribbon.m_faces.Add(new MeshFace(2 * i - 2, 2 * i, 2 * i + 1, 2 * i - 1));
        }
        ribbons.Add(ribbon);
      }
      return Split(ribbons, new MeshSplitOptions { Tolerance = tolerance, TextLog = textLog, CancellationToken = cancel, ProgressReporter = progress });
    }

    public PolylineCurve PullCurve(Curve curve, double tolerance)
    {
      // A curve that is not a polyline gives null here; RhinoCommon pulls any curve onto the mesh.
      if (curve == null || !curve.TryGetPolyline(out Polyline polyline) || polyline.Count < 2 || m_faces.Count == 0)
        return null;
      // Samples half a face size apart, each moved to its closest point on the mesh.
      double step = FaceSize() / 2;
      var pulled = new Polyline();
      for (int i = 0; i < polyline.Count; i++)
      {
        int parts = i == 0 ? 1 : Math.Max(1, (int)Math.Ceiling(polyline[i - 1].DistanceTo(polyline[i]) / step));
        for (int j = i == 0 ? 0 : 1; j <= (i == 0 ? 0 : parts); j++)
        {
          ClosestFace(i == 0 ? polyline[0] : Point3d.Interpolate(polyline[i - 1], polyline[i], (double)j / parts), out Point3d q);
          if (pulled.Count == 0 || pulled[pulled.Count - 1].DistanceTo(q) > tolerance)
            pulled.Add(q);
        }
      }
      return pulled.Count < 2 ? null : new PolylineCurve(pulled);
    }
    #endregion

    #region meshes from curves
    public static Mesh CreateFromCurveExtrusion(Curve curve, Vector3d direction, MeshingParameters parameters, BoundingBox boundingBox)
    {
      // parameters is never read, and a curve that is not a polyline gives null. RhinoCommon
      // meshes any curve, using the meshing parameters to approximate it.
      if (curve == null || !curve.TryGetPolyline(out Polyline polyline) || polyline.Count < 2 || !direction.Unitize() || !boundingBox.IsValid)
        return null;
      // Each point runs along the direction from one side of the box to the other.
      Point3d[] corners = boundingBox.GetCorners();
      var mesh = new Mesh();
      for (int i = 0; i < polyline.Count; i++)
      {
        Point3d p = polyline[i];
        double[] t = corners.Select(c => (c - p) * direction).ToArray();
        mesh.m_vertices.Add(p + direction * t.Min());
        mesh.m_vertices.Add(p + direction * t.Max());
        if (i > 0)
          mesh.m_faces.Add(new MeshFace(2 * i - 2, 2 * i, 2 * i + 1, 2 * i - 1));
      }
      return mesh;
    }

    public static Mesh CreateFromLines(Curve[] lines, int maxFaceValence, double tolerance)
    {
      // The lines' ends joined within tolerance make a graph; its chordless cycles are the faces.
      var points = new List<Point3d>();
      var adjacent = new List<HashSet<int>>();
      Func<Point3d, int> node = p =>
      {
        int i = points.FindIndex(q => q.DistanceTo(p) <= tolerance);
        if (i >= 0)
          return i;
        points.Add(p);
        adjacent.Add(new HashSet<int>());
        return points.Count - 1;
      };
      foreach (Curve line in lines)
        if (line != null && line.TryGetPolyline(out Polyline pl) && pl.Count >= 2)
        {
          int a = node(pl.First), b = node(pl.Last);
          if (a != b)
          {
            adjacent[a].Add(b);
            adjacent[b].Add(a);
          }
        }
      var cycles = new List<int[]>();
      var path = new List<int>();
      Action extend = null;
      extend = () =>
      {
        foreach (int w in adjacent[path[path.Count - 1]])
        {
          if (w <= path[0] || path.Contains(w) || path.Skip(1).Take(path.Count - 2).Any(adjacent[w].Contains))
            continue;
          if (path.Count >= 2 && adjacent[w].Contains(path[0]))
          {
            if (path[1] < w)
              cycles.Add(path.Concat(new[] { w }).ToArray());
          }
          else if (path.Count + 1 < maxFaceValence)
          {
            path.Add(w);
            extend();
            path.RemoveAt(path.Count - 1);
          }
        }
      };
      for (int v = 0; v < points.Count; v++)
      {
        path.Add(v);
        extend();
        path.Clear();
      }
      OrientCycles(cycles);
      var all = new Mesh();
      all.m_vertices.AddRange(points);
      foreach (int[] c in cycles)
        if (c.Length == 4)
          all.m_faces.Add(new MeshFace(c[0], c[1], c[2], c[3]));
        else
          for (int i = 2; i < c.Length; i++)
            all.m_faces.Add(new MeshFace(c[0], c[i - 1], c[i]));
      return all.SubMesh(Enumerable.Range(0, all.m_faces.Count));
    }

    /// <summary>Reverses cycles so that neighbours run through their shared edge in opposite directions.</summary>
    static void OrientCycles(List<int[]> cycles)
    {
      var done = new bool[cycles.Count];
      Func<int[], int, long> edge = (c, i) => ((long)c[i] << 32) | (uint)c[(i + 1) % c.Length];
      for (int s = 0; s < cycles.Count; s++)
      {
        if (done[s])
          continue;
        done[s] = true;
        var queue = new Queue<int>(new[] { s });
        while (queue.Count > 0)
        {
          int[] c = cycles[queue.Dequeue()];
          var own = new HashSet<long>(Enumerable.Range(0, c.Length).Select(i => edge(c, i)));
          for (int d = 0; d < cycles.Count; d++)
          {
            int[] other = cycles[d];
            if (done[d] || !Enumerable.Range(0, other.Length).Any(i => own.Contains(edge(other, i)) || own.Contains(((long)other[(i + 1) % other.Length] << 32) | (uint)other[i])))
              continue;
            if (Enumerable.Range(0, other.Length).Any(i => own.Contains(edge(other, i))))
              Array.Reverse(other);
            done[d] = true;
            queue.Enqueue(d);
          }
        }
      }
    }
    #endregion

    #region face-level helpers
    /// <summary>Edges whose two faces have different states.</summary>
    bool[] Barrier(Func<int, int> state)
    {
      int[] s = Enumerable.Range(0, m_faces.Count).Select(state).ToArray();
      return Topology.EdgeFaces.Select(faces => faces.Any(f => s[f] != s[faces[0]])).ToArray();
    }

    /// <summary>
    /// Edges that the cutter passes through: the path from one face's centre through the edge's
    /// middle to the other's crosses the cutter an odd number of times.
    /// </summary>
    bool[] Crossings(Mesh cutter)
    {
      MeshTopology top = Topology;
      BoundingBox box = cutter.GetBoundingBox(true);
      return top.EdgeFaces.Select((faces, e) =>
      {
        Point3d mid = (top.TopologyPoints[top.Edges[e].I] + top.TopologyPoints[top.Edges[e].J]) / 2;
        Point3d a = Faces.GetFaceCenter(faces[0]);
        return faces.Skip(1).Any(g =>
        {
          Point3d b = Faces.GetFaceCenter(g);
          if (!BoundingBox.Intersection(box, new BoundingBox(new[] { a, mid, b })).IsValid)
            return false;
          List<double> first = TriangleMath.LineHits(cutter, new Line(a, mid)), second = TriangleMath.LineHits(cutter, new Line(mid, b));
          int count = first.Count + second.Count;
          if (first.Count > 0 && second.Count > 0 && first[first.Count - 1] > 1 - 1e-9 && second[0] < 1e-9)
            count--;
          return count % 2 == 1;
        });
      }).ToArray();
    }

    /// <summary>The side of the plane of the face nearest to the point: 1 in front, 0 behind.</summary>
    int SideOf(Point3d point)
    {
      int f = Enumerable.Range(0, m_faces.Count).OrderBy(i => Faces.GetFaceCenter(i).DistanceToSquared(point)).First();
      return (point - Faces.GetFaceCenter(f)) * FaceNormal(f) >= 0 ? 1 : 0;
    }

    /// <summary>Whether the point lies on a face of this mesh that is parallel to the normal's plane.</summary>
    bool Touches(Point3d point, Vector3d normal, double tolerance) => Enumerable.Range(0, m_faces.Count).Any(f =>
    {
      Vector3d n = FaceNormal(f);
      return Math.Abs(n * normal) > 1 - 1e-6 && FaceTriangles(f).Any(t => TriangleMath.RayTriangle(point, n, t[0], t[1], t[2], out double d) && Math.Abs(d) <= tolerance);
    });

    /// <summary>The mean length of the edges.</summary>
    double FaceSize()
    {
      MeshTopology top = Topology;
      return top.Edges.Count == 0 ? 1 : top.Edges.Average(e => top.TopologyPoints[e.I].DistanceTo(top.TopologyPoints[e.J]));
    }

    Mesh[] Pieces(bool[] barrier)
    {
      int[] label = Enumerable.Repeat(-1, m_faces.Count).ToArray();
      return Pieces(label, Regions(label, barrier, 0));
    }

    Mesh[] Pieces(int[] label, int count) =>
      Enumerable.Range(0, count).Select(r => SubMesh(Enumerable.Range(0, label.Length).Where(f => label[f] == r))).ToArray();
    #endregion
  }
}
