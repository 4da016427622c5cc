// Stand-in for RhinoCommon's mesh kernel: repairs, pieces, measures and clean-up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino.FileIO;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
  public partial class Mesh
  {
    /// <summary>Drops corners that repeat the next one's point, faces left with fewer than three, and unused vertices.</summary>
    public bool Compact()
    {
      var faces = new List<MeshFace>();
      foreach (MeshFace f in m_faces)
      {
        var c = f.Corners.Where(i => i >= 0 && i < m_vertices.Count).ToList();
        for (int k = c.Count - 1; k >= 0 && c.Count > 1; k--)
          if (m_vertices[c[k]] == m_vertices[c[(k + 1) % c.Count]])
            c.RemoveAt(k);
        if (c.Count >= 3 && c.Select(i => m_vertices[i]).Distinct().Count() == c.Count)
          faces.Add(c.Count == 4 ? new MeshFace(c[0], c[1], c[2], c[3]) : new MeshFace(c[0], c[1], c[2]));
      }
      m_faces.Clear();
      m_faces.AddRange(faces);
      Reindex(Enumerable.Range(0, m_vertices.Count).ToArray());
      return true;
    }

    /// <summary>
    /// Keeps vertex i as vertex map[i] (the first vertex of that number wins), drops the vertices
    /// no face uses, and renumbers the faces.
    /// </summary>
    internal void Reindex(int[] map)
    {
      var used = new bool[m_vertices.Count];
      foreach (MeshFace f in m_faces)
        foreach (int i in f.Corners)
          used[map[i]] = true;
      var final = new int[m_vertices.Count];
      int n = 0;
      for (int i = 0; i < used.Length; i++)
        final[i] = used[i] ? n++ : -1;
      Func<int, bool> keep = i => used[i] && map[i] == i;
      bool normals = m_normals.Count == m_vertices.Count, colors = m_colors.Count == m_vertices.Count;
      var vertices = m_vertices.Where((p, i) => keep(i)).ToList();
      if (normals)
        Replace(m_normals, m_normals.Where((p, i) => keep(i)));
      if (colors)
        Replace(m_colors, m_colors.Where((p, i) => keep(i)));
      Replace(m_vertices, vertices);
      for (int fi = 0; fi < m_faces.Count; fi++)
      {
        MeshFace f = m_faces[fi];
        m_faces[fi] = new MeshFace(final[map[f.A]], final[map[f.B]], final[map[f.C]], final[map[f.D]]);
      }
      if (!normals)
        m_normals.Clear();
      if (!colors)
        m_colors.Clear();
      Changed();
      if (m_face_normals.Count > 0)
        FaceNormals.ComputeFaceNormals();
    }

    static void Replace<T>(List<T> list, IEnumerable<T> items)
    {
      var copy = items.ToList();
      list.Clear();
      list.AddRange(copy);
    }

    internal static int Find(int[] parent, int i)
    {
      while (parent[i] != i)
        i = parent[i] = parent[parent[i]];
      return i;
    }

    /// <summary>Faces grouped by edges (with manifoldOnly, only edges with exactly two faces).</summary>
    internal List<List<int>> Pieces(bool manifoldOnly)
    {
      int[] label = Enumerable.Repeat(-1, m_faces.Count).ToArray();
      Regions(label, manifoldOnly ? Topology.EdgeFaces.Select(faces => faces.Count != 2).ToArray() : null, 0);
      return Enumerable.Range(0, m_faces.Count).GroupBy(f => label[f]).Select(g => g.ToList()).ToList();
    }

    /// <summary>Makes the faces of each piece agree across their edges; closed pieces face out.</summary>
    public int UnifyNormals()
    {
      MeshTopology t = Topology;
      var flip = new int[m_faces.Count]; // 0 unseen, 1 keep, 2 flip
      int flipped = 0;
      foreach (List<int> piece in Pieces(true))
      {
        var queue = new Queue<int>();
        flip[piece[0]] = 1;
        queue.Enqueue(piece[0]);
        while (queue.Count > 0)
        {
          int f = queue.Dequeue();
          foreach (int e in t.FaceEdges[f])
          {
            if (t.EdgeFaces[e].Count != 2)
              continue;
            int g = t.EdgeFaces[e][0] == f ? t.EdgeFaces[e][1] : t.EdgeFaces[e][0];
            if (flip[g] != 0)
              continue;
            bool same = Direction(t, f, e) == Direction(t, g, e);
            flip[g] = same ? 3 - flip[f] : flip[f];
            queue.Enqueue(g);
          }
        }
        double volume = 0;
        foreach (int f in piece)
          foreach (Point3d[] p in FaceTriangles(f))
            volume += (flip[f] == 2 ? -1 : 1) * SignedVolume(p);
        bool closed = piece.SelectMany(f => t.FaceEdges[f]).All(e => t.EdgeFaces[e].Count >= 2);
        foreach (int f in piece)
          if ((flip[f] == 2) != (closed && volume < 0))
          {
            m_faces[f] = m_faces[f].Flip();
            flipped++;
          }
      }
      if (flipped > 0)
      {
        Changed();
        if (m_normals.Count > 0)
          Normals.ComputeNormals();
        if (m_face_normals.Count > 0)
          FaceNormals.ComputeFaceNormals();
      }
      return flipped;
    }

    /// <summary>Whether face f runs along edge e from its lower topology vertex to the higher.</summary>
    bool Direction(MeshTopology t, int f, int e) => t.Edges[e].I == t.VertexToTopology[m_faces[f].Corners[Array.IndexOf(t.FaceEdges[f], e)]];

    internal static double SignedVolume(Point3d[] p) => new Vector3d(p[0]) * Vector3d.CrossProduct(new Vector3d(p[1]), new Vector3d(p[2])) / 6;

    public void RebuildNormals()
    {
      Normals.ComputeNormals();
      FaceNormals.ComputeFaceNormals();
    }

    /// <summary>Corners around a vertex keep one vertex only across edges whose faces meet within the angle.</summary>
    public void Unweld(double angleToleranceRadians, bool modifyNormals)
    {
      MeshTopology t = Topology;
      var first = new int[m_faces.Count + 1];
      for (int f = 0; f < m_faces.Count; f++)
        first[f + 1] = first[f] + m_faces[f].Corners.Length;
      int[] parent = Enumerable.Range(0, first[m_faces.Count]).ToArray();
      for (int e = 0; e < t.Edges.Count; e++)
        foreach (int f in t.EdgeFaces[e])
          foreach (int g in t.EdgeFaces[e])
            if (f < g && Vector3d.VectorAngle(FaceNormal(f), FaceNormal(g)) <= angleToleranceRadians)
            {
              int[] cf = m_faces[f].Corners, cg = m_faces[g].Corners;
              for (int i = 0; i < cf.Length; i++)
                for (int j = 0; j < cg.Length; j++)
                {
                  int tv = t.VertexToTopology[cf[i]];
                  if (cf[i] == cg[j] && (tv == t.Edges[e].I || tv == t.Edges[e].J))
                    parent[Find(parent, first[f] + i)] = Find(parent, first[g] + j);
                }
            }
      var vertex_of = new Dictionary<int, int>();
      var old_normals = m_normals.Count == m_vertices.Count ? m_normals.ToList() : null;
      var old_vertices = m_vertices.ToList();
      m_vertices.Clear();
      m_normals.Clear();
      m_colors.Clear();
      for (int f = 0; f < m_faces.Count; f++)
      {
        int[] c = m_faces[f].Corners;
        for (int k = 0; k < c.Length; k++)
        {
          int root = Find(parent, first[f] + k);
          if (!vertex_of.TryGetValue(root, out int v))
          {
            v = vertex_of[root] = m_vertices.Count;
            m_vertices.Add(old_vertices[c[k]]);
            if (old_normals != null)
              m_normals.Add(old_normals[c[k]]);
          }
          c[k] = v;
        }
        m_faces[f] = c.Length == 4 ? new MeshFace(c[0], c[1], c[2], c[3]) : new MeshFace(c[0], c[1], c[2]);
      }
      Changed();
      if (modifyNormals || old_normals == null)
        Normals.ComputeNormals();
    }

    /// <summary>
    /// Moves the given vertices that lie within distance of each other (in chains) to their
    /// common centre; returns how many moved.
    /// </summary>
    internal int Gather(IEnumerable<int> which, double distance)
    {
      var vertices = which.Distinct().ToList();
      var points = vertices.Select(i => m_vertices[i]).Distinct().OrderBy(p => p.X).ToList();
      int[] parent = Enumerable.Range(0, points.Count).ToArray();
      for (int i = 0; i < points.Count; i++)
        for (int j = i + 1; j < points.Count && points[j].X - points[i].X <= distance; j++)
          if (points[i].DistanceTo(points[j]) <= distance)
            parent[Find(parent, j)] = Find(parent, i);
      var centres = new Dictionary<Point3d, Point3d>();
      foreach (var group in Enumerable.Range(0, points.Count).GroupBy(i => Find(parent, i)))
      {
        var sum = Point3d.Origin;
        foreach (int i in group)
          sum += points[i];
        foreach (int i in group)
          centres[points[i]] = sum / group.Count();
      }
      int moved = 0;
      foreach (int v in vertices)
        if (centres[m_vertices[v]] != m_vertices[v])
        {
          m_vertices[v] = centres[m_vertices[v]];
          moved++;
        }
      if (moved > 0)
        Changed();
      return moved;
    }

    /// <summary>The mesh vertices on naked edges.</summary>
    internal IEnumerable<int> NakedVertices()
    {
      MeshTopology t = Topology;
      return Enumerable.Range(0, t.Edges.Count).Where(e => t.EdgeFaces[e].Count == 1)
        .SelectMany(e => t.TopologyToVertices[t.Edges[e].I].Concat(t.TopologyToVertices[t.Edges[e].J])).Distinct().ToList();
    }

    /// <summary>Naked vertices within the distance of each other meet at their centre.</summary>
    public bool HealNakedEdges(double distance)
    {
      bool moved = Gather(NakedVertices(), distance) > 0;
      if (moved)
        Compact();
      return moved;
    }

    public bool FillHole(int topologyEdgeIndex) => FillLoops(new[] { topologyEdgeIndex }) > 0;

    public bool FillHoles() => FillLoops(Enumerable.Range(0, Topology.Edges.Count)) > 0;

    /// <summary>Fills the naked loops through the given edges with a fan around their centre; returns how many.</summary>
    int FillLoops(IEnumerable<int> edges)
    {
      MeshTopology t = Topology;
      var next = new Dictionary<int, int>();
      var start_of = new Dictionary<int, int>();
      for (int e = 0; e < t.Edges.Count; e++)
        if (t.EdgeFaces[e].Count == 1)
        {
          int f = t.EdgeFaces[e][0], k = Array.IndexOf(t.FaceEdges[f], e);
          int[] c = m_faces[f].Corners;
          int p = t.VertexToTopology[c[k]], q = t.VertexToTopology[c[(k + 1) % c.Length]];
          next[q] = p;
          start_of[e] = q;
        }
      var used = new HashSet<int>();
      int filled = 0;
      foreach (int e in edges.ToList())
      {
        if (!start_of.TryGetValue(e, out int start) || used.Contains(start))
          continue;
        var loop = new List<int> { start };
        int v = start;
        while (next.TryGetValue(v, out int w) && (v = w) != start && loop.Count <= next.Count)
          loop.Add(v);
        if (v != start || loop.Count < 3 || loop.Any(used.Contains))
          continue;
        used.UnionWith(loop);
        int[] corners = loop.Select(tv => t.TopologyToVertices[tv][0]).ToArray();
        if (corners.Length == 3)
          m_faces.Add(new MeshFace(corners[0], corners[1], corners[2]));
        else
        {
          int centre = m_vertices.Count;
          m_vertices.Add(corners.Aggregate(Point3d.Origin, (s, i) => s + m_vertices[i]) / corners.Length);
          for (int i = 0; i < corners.Length; i++)
            m_faces.Add(new MeshFace(centre, corners[i], corners[(i + 1) % corners.Length]));
        }
        filled++;
      }
      if (filled > 0)
        Refresh();
      return filled;
    }

    /// <summary>After faces or vertices were added: forgets the topology, recomputes the normals there were.</summary>
    void Refresh()
    {
      Changed();
      m_colors.Clear();
      if (m_normals.Count > 0)
        Normals.ComputeNormals();
      if (m_face_normals.Count > 0)
        FaceNormals.ComputeFaceNormals();
    }

    public Mesh[] SplitDisjointPieces() => Pieces(false).Select(SubMesh).ToArray();

    public Mesh[] SplitNon2Manifolds() => Pieces(true).Select(SubMesh).ToArray();

    public Mesh[] SplitNon2Manifolds(TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      if (cancel.IsCancellationRequested)
        return null;
      Mesh[] pieces = SplitNon2Manifolds();
      progress?.Report(1.0);
      return pieces;
    }

    public int DisjointMeshCount => Pieces(false).Count;

    public Point3d ClosestPoint(Point3d testPoint)
    {
      ClosestFace(testPoint, out Point3d closest);
      return closest;
    }

    public bool GetSelfIntersections(double tolerance, out Polyline[] intersections, bool overlapsPolylines,
      out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult,
      TextLog textLog, CancellationToken cancel, IProgress<double> progress)
    {
      return Intersection.Intersect(new[] { Tuple.Create(this, this) }, tolerance, out intersections, overlapsPolylines,
        out overlapsPolylinesResult, overlapsMesh, out overlapsMeshResult, textLog, cancel, progress);
    }

    /// <summary>Faces collapse under the tolerance when a corner repeats or they are thinner than it.</summary>
    bool Collapses(int face, double tolerance)
    {
      Point3d[] p = FacePoints(face);
      if (p.Distinct().Count() < p.Length)
        return true;
      double area = FaceTriangles(face).Sum(t => Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length);
      double longest = p.Select((q, i) => q.DistanceTo(p[(i + 1) % p.Length])).Max();
      return area / longest < tolerance;
    }

    /// <summary>A copy with the vertices closer than the tolerance joined and the collapsed faces gone; null if none were.</summary>
    Mesh CleanedUp(double tolerance)
    {
      Mesh copy = DuplicateMesh();
      int moved = copy.Gather(Enumerable.Range(0, m_vertices.Count), tolerance);
      copy.Compact();
      int faces = copy.m_faces.Count;
      for (int f = copy.m_faces.Count - 1; f >= 0; f--)
        if (copy.Collapses(f, tolerance))
          copy.m_faces.RemoveAt(f);
      if (moved == 0 && faces == copy.m_faces.Count && faces == m_faces.Count)
        return null;
      copy.Compact();
      return copy;
    }

    public static bool RequireIterativeCleanup(IEnumerable<Mesh> meshes, double tolerance) =>
      meshes.Any(m => m != null && m.CleanedUp(tolerance) != null);

    public static Mesh[] CreateFromIterativeCleanup(IEnumerable<Mesh> meshes, double tolerance) =>
      meshes.Select(m => m?.CleanedUp(tolerance)).ToArray();
  }

  public class AreaMassProperties : IDisposable
  {
    public double Area { get; private set; }

    public static AreaMassProperties Compute(Mesh mesh) => Compute(mesh, true, false, false, false);

    /// <summary>
    /// Only the area is summed, as half the cross-product length of each face triangle. The
    /// firstMoments, secondMoments and productMoments flags are ignored, whereas RhinoCommon also
    /// computes the centroid and moments they ask for.
    /// </summary>
    public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments)
    {
      if (mesh == null)
        return null;
      double sum = 0;
      for (int f = 0; f < mesh.m_faces.Count; f++)
        foreach (Point3d[] t in mesh.FaceTriangles(f))
          sum += Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length / 2;
      return new AreaMassProperties { Area = sum };
    }

    /// <summary>
    /// Empty here; RhinoCommon's Dispose frees the native object that holds the computed
    /// properties.
    /// </summary>
    public void Dispose() { }
  }

  public class VolumeMassProperties : IDisposable
  {
    /// <summary>Signed: negative when the faces face in.</summary>
    public double Volume { get; private set; }

    /// <summary>
    /// Only the signed volume is summed, from the tetrahedron each face triangle makes with the
    /// origin. The moment flags are ignored, while RhinoCommon also computes the centroid and
    /// moments they request.
    /// </summary>
    public static VolumeMassProperties Compute(Mesh mesh, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
    {
      if (mesh == null || !mesh.IsClosed)
        return null;
      double sum = 0;
      for (int f = 0; f < mesh.m_faces.Count; f++)
        foreach (Point3d[] t in mesh.FaceTriangles(f))
          sum += Mesh.SignedVolume(t);
      return new VolumeMassProperties { Volume = sum };
    }

    /// <summary>
    /// Empty here; RhinoCommon's Dispose frees the native object that holds the computed
    /// properties.
    /// </summary>
    public void Dispose() { }
  }

  public class RTreeEventArgs : EventArgs
  {
    public int Id { get; internal set; }
    public int IdB { get; internal set; }
    public object Tag { get; internal set; }
    public bool Cancel { get; set; }
  }

  /// <summary>A plain list of boxes, searched one by one.</summary>
  public class RTree : IDisposable
  {
    readonly List<Tuple<BoundingBox, int>> m_items = new List<Tuple<BoundingBox, int>>();

    public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);

    public bool Insert(BoundingBox box, int elementId)
    {
      m_items.Add(Tuple.Create(box, elementId));
      return true;
    }

    public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback) => Search(b => Gap(b, box) <= 0, callback, null);

    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback) => Search(sphere, callback, null);

    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback, object tag) =>
      Search(b => Gap(b, new BoundingBox(sphere.Center, sphere.Center)) <= sphere.Radius, callback, tag);

    bool Search(Func<BoundingBox, bool> hit, EventHandler<RTreeEventArgs> callback, object tag)
    {
      var args = new RTreeEventArgs { Tag = tag };
      foreach (var item in m_items.ToList())
        if (hit(item.Item1))
        {
          args.Id = item.Item2;
          callback(this, args);
          if (args.Cancel)
            break;
        }
      return true;
    }

    public bool SearchOverlaps(double tolerance, EventHandler<RTreeEventArgs> callback, object tag)
    {
      var args = new RTreeEventArgs { Tag = tag };
      for (int i = 0; i < m_items.Count; i++)
        for (int j = i + 1; j < m_items.Count; j++)
          if (Gap(m_items[i].Item1, m_items[j].Item1) <= tolerance)
          {
            args.Id = m_items[i].Item2;
            args.IdB = m_items[j].Item2;
            callback(this, args);
            if (args.Cancel)
              return true;
          }
      return true;
    }

    /// <summary>Distance between two boxes; zero or less where they meet.</summary>
    static double Gap(BoundingBox a, BoundingBox b)
    {
      double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
      double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
      double dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
      return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public void Dispose() { }
  }
}

namespace Rhino.Geometry.Collections
{
  public partial class MeshVertexList
  {
    /// <summary>Vertices at one point (with the same normal, unless ignored) become one.</summary>
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
      // ignoreAdditional is never read, so colours and texture coordinates are never compared.
      // RhinoCommon takes them into account when ignoreAdditional is false, and then keeps
      // vertices that differ in them apart.
      bool normals = !ignoreNormals && m_mesh.m_normals.Count == Count;
      var first = new Dictionary<Tuple<Point3d, Vector3d>, int>();
      var map = new int[Count];
      for (int i = 0; i < Count; i++)
      {
        var key = Tuple.Create(m_mesh.m_vertices[i], normals ? new Vector3d(m_mesh.m_normals[i]) : Vector3d.Zero);
        if (!first.TryGetValue(key, out map[i]))
          map[i] = first[key] = i;
      }
      m_mesh.Reindex(map);
      return true;
    }

    public int Align(double distance, bool[] whichVertices) => Align(distance, true, whichVertices);

    /// <summary>Chosen vertices within the distance of each other move to their common centre; returns how many moved.</summary>
    public int Align(double distance, bool includeNakedVertices, bool[] whichVertices)
    {
      var naked = includeNakedVertices ? new HashSet<int>() : new HashSet<int>(m_mesh.NakedVertices());
      return m_mesh.Gather(Enumerable.Range(0, Count).Where(i =>
        (whichVertices == null || (i < whichVertices.Length && whichVertices[i])) && !naked.Contains(i)), distance);
    }
  }
}
