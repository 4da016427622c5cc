// Stand-in for RhinoCommon's mesh: vertices, faces, normals, colours and the topology that
// coincident vertices make. The kernel's operations on it live in the files beside this one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
  public enum MeshType { Default, Render, Analysis, Preview, Any }

  public class MeshingParameters : IDisposable
  {
    public double Tolerance { get; set; }
    public bool JaggedSeams { get; set; }
    public void Dispose() { }
  }

  public struct MeshFace
  {
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }

    public MeshFace(int a, int b, int c, int d)
    {
      A = a;
      B = b;
      C = c;
      D = d;
    }

    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsTriangle => C == D;
    public bool IsQuad => C != D;

    /// <summary>The corners, three for a triangle, four for a quad.</summary>
    internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };

    public MeshFace Flip() => IsQuad ? new MeshFace(A, D, C, B) : new MeshFace(A, C, B);
  }

  public partial class Mesh : GeometryBase
  {
    internal readonly List<Point3d> m_vertices = new List<Point3d>();
    internal readonly List<MeshFace> m_faces = new List<MeshFace>();
    internal readonly List<Vector3f> m_normals = new List<Vector3f>();
    internal readonly List<Vector3f> m_face_normals = new List<Vector3f>();
    internal readonly List<Color> m_colors = new List<Color>();
    MeshTopology m_topology;

    public Mesh()
    {
      Vertices = new MeshVertexList(this);
      Faces = new MeshFaceList(this);
      Normals = new MeshVertexNormalList(this);
      FaceNormals = new MeshFaceNormalList(this);
      VertexColors = new MeshVertexColorList(this);
      Ngons = new MeshNgonList();
    }

    public override ObjectType ObjectType => ObjectType.Mesh;

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshFaceNormalList FaceNormals { get; }
    public MeshVertexColorList VertexColors { get; }
    public MeshNgonList Ngons { get; }
    public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(Topology);

    internal MeshTopology Topology
    {
      get
      {
        MeshTopology topology = m_topology;
        if (topology == null)
          m_topology = topology = new MeshTopology(this);
        return topology;
      }
    }

    /// <summary>Forgets what is computed from the vertices and faces.</summary>
    internal void Changed()
    {
      m_topology = null;
    }

    public Mesh DuplicateMesh()
    {
      var copy = new Mesh();
      copy.m_vertices.AddRange(m_vertices);
      copy.m_faces.AddRange(m_faces);
      copy.m_normals.AddRange(m_normals);
      copy.m_face_normals.AddRange(m_face_normals);
      copy.m_colors.AddRange(m_colors);
      copy.VertexColors.Tag = VertexColors.Tag;
      return copy;
    }

    public override GeometryBase Duplicate() => DuplicateMesh();

    public override bool IsValid
    {
      get { return IsValidWithLog(out _); }
    }

    public bool IsValidWithLog(out string log)
    {
      log = string.Empty;
      if (m_faces.Count == 0)
        log = "The mesh has no faces.";
      else if (m_vertices.Any(p => !p.IsValid))
        log = "A vertex is not a valid point.";
      else if (m_faces.Any(f => f.Corners.Any(i => i < 0 || i >= m_vertices.Count)))
        log = "A face refers to a vertex that is not there.";
      else if (m_faces.Any(f => f.Corners.Distinct().Count() != f.Corners.Length))
        log = "A face repeats a vertex.";
      return log.Length == 0;
    }

    /// <summary>Closed: every edge has two faces or more, and there are faces.</summary>
    public bool IsClosed => m_faces.Count > 0 && Topology.EdgeFaces.All(f => f.Count >= 2);

    /// <summary>Manifold: no edge has more than two faces.</summary>
    public bool IsManifold() => Topology.EdgeFaces.All(f => f.Count <= 2);

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(m_vertices);

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < m_vertices.Count; i++)
      {
        Point3d p = m_vertices[i];
        p.Transform(xform);
        m_vertices[i] = p;
      }
      Changed();
      if (m_normals.Count > 0)
        Normals.ComputeNormals();
      if (m_face_normals.Count > 0)
        FaceNormals.ComputeFaceNormals();
      return true;
    }

    /// <summary>
    /// This stub drops vertex colours and face normals on every append, and vertex normals unless
    /// both meshes have one per vertex, where Rhino carries this data along when both meshes have
    /// it.
    /// </summary>
    public void Append(Mesh other)
    {
      if (other == null)
        return;
      int offset = m_vertices.Count;
      bool normals = m_normals.Count == m_vertices.Count && other.m_normals.Count == other.m_vertices.Count;
      m_vertices.AddRange(other.m_vertices);
      m_faces.AddRange(other.m_faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
      if (normals)
        m_normals.AddRange(other.m_normals);
      else
        m_normals.Clear();
      m_face_normals.Clear();
      m_colors.Clear();
      Changed();
    }

    public void Append(IEnumerable<Mesh> meshes)
    {
      foreach (Mesh mesh in meshes)
        Append(mesh);
    }

    public void DestroyTopology() => Changed();
    /// <summary>
    /// These are empty here because this mesh keeps no search tree, partition, texture or surface
    /// data, whereas in Rhino they discard that data.
    /// </summary>
    public void DestroyTree() { }
    public void DestroyPartition() { }
    public void ClearTextureData() { }
    public void ClearSurfaceData() { }

    /// <summary>Corner points of a face.</summary>
    internal Point3d[] FacePoints(int face) => m_faces[face].Corners.Select(i => m_vertices[i]).ToArray();

    /// <summary>The unit normal of a face from its corners (Newell's method).</summary>
    internal Vector3d FaceNormal(int face)
    {
      Point3d[] p = FacePoints(face);
      var n = Vector3d.Zero;
      for (int i = 0; i < p.Length; i++)
      {
        Point3d a = p[i], b = p[(i + 1) % p.Length];
        n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
      }
      n.Unitize();
      return n;
    }

    /// <summary>The face's corners as triangles: one for a triangle, two for a quad.</summary>
    internal IEnumerable<Point3d[]> FaceTriangles(int face)
    {
      MeshFace f = m_faces[face];
      yield return new[] { m_vertices[f.A], m_vertices[f.B], m_vertices[f.C] };
      if (f.IsQuad)
        yield return new[] { m_vertices[f.A], m_vertices[f.C], m_vertices[f.D] };
    }

    /// <summary>The face nearest to the point, and the closest point on it.</summary>
    internal int ClosestFace(Point3d point, out Point3d closest)
    {
      int best = -1;
      closest = Point3d.Unset;
      double distance = double.MaxValue;
      for (int f = 0; f < m_faces.Count; f++)
        foreach (Point3d[] t in FaceTriangles(f))
        {
          Point3d q = TriangleMath.ClosestPoint(point, t[0], t[1], t[2]);
          if (q.DistanceTo(point) < distance)
          {
            distance = q.DistanceTo(point);
            closest = q;
            best = f;
          }
        }
      return best;
    }

    /// <summary>Labels the faces marked -1 by edge-connected region, not across barrier edges; returns the count.</summary>
    internal int Regions(int[] label, bool[] barrier, int count)
    {
      MeshTopology top = Topology;
      for (int s = 0; s < label.Length; s++)
      {
        if (label[s] != -1)
          continue;
        var stack = new Stack<int>(new[] { s });
        label[s] = count;
        while (stack.Count > 0)
          foreach (int e in top.FaceEdges[stack.Pop()])
            if (barrier == null || !barrier[e])
              foreach (int g in top.EdgeFaces[e])
                if (label[g] == -1)
                {
                  label[g] = count;
                  stack.Push(g);
                }
        count++;
      }
      return count;
    }

    /// <summary>A new mesh with the given faces of this one, and only the vertices they use.</summary>
    internal Mesh SubMesh(IEnumerable<int> faces)
    {
      var piece = new Mesh();
      var map = new Dictionary<int, int>();
      bool normals = m_normals.Count == m_vertices.Count;
      bool colors = m_colors.Count == m_vertices.Count;
      foreach (int fi in faces)
      {
        MeshFace f = m_faces[fi];
        int[] c = f.Corners.Select(i =>
        {
          if (!map.TryGetValue(i, out int j))
          {
            j = map[i] = piece.m_vertices.Count;
            piece.m_vertices.Add(m_vertices[i]);
            if (normals)
              piece.m_normals.Add(m_normals[i]);
            if (colors)
              piece.m_colors.Add(m_colors[i]);
          }
          return j;
        }).ToArray();
        piece.m_faces.Add(c.Length == 4 ? new MeshFace(c[0], c[1], c[2], c[3]) : new MeshFace(c[0], c[1], c[2]));
      }
      return piece;
    }
  }

  /// <summary>
  /// Coincident vertices form one topology vertex; edges join topology vertices, each with
  /// the faces that use it.
  /// </summary>
  class MeshTopology
  {
    public readonly int[] VertexToTopology;
    public readonly List<List<int>> TopologyToVertices = new List<List<int>>();
    public readonly List<Point3d> TopologyPoints = new List<Point3d>();
    public readonly List<IndexPair> Edges = new List<IndexPair>();
    public readonly List<List<int>> EdgeFaces = new List<List<int>>();
    public readonly Dictionary<long, int> EdgeIndex = new Dictionary<long, int>();
    public readonly List<int[]> FaceEdges = new List<int[]>();

    public MeshTopology(Mesh mesh)
    {
      VertexToTopology = new int[mesh.m_vertices.Count];
      var by_point = new Dictionary<Point3d, int>();
      for (int i = 0; i < mesh.m_vertices.Count; i++)
      {
        Point3d p = mesh.m_vertices[i];
        if (!by_point.TryGetValue(p, out int t))
        {
          t = by_point[p] = TopologyPoints.Count;
          TopologyPoints.Add(p);
          TopologyToVertices.Add(new List<int>());
        }
        VertexToTopology[i] = t;
        TopologyToVertices[t].Add(i);
      }
      for (int fi = 0; fi < mesh.m_faces.Count; fi++)
      {
        int[] corners = mesh.m_faces[fi].Corners;
        var edges = new int[corners.Length];
        for (int k = 0; k < corners.Length; k++)
        {
          int a = VertexToTopology[corners[k]], b = VertexToTopology[corners[(k + 1) % corners.Length]];
          long key = Key(a, b);
          if (!EdgeIndex.TryGetValue(key, out int e))
          {
            e = EdgeIndex[key] = Edges.Count;
            Edges.Add(new IndexPair(Math.Min(a, b), Math.Max(a, b)));
            EdgeFaces.Add(new List<int>());
          }
          EdgeFaces[e].Add(fi);
          edges[k] = e;
        }
        FaceEdges.Add(edges);
      }
    }

    public static long Key(int a, int b) => ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
  }

  public abstract class GeometryBase : IDisposable
  {
    public abstract ObjectType ObjectType { get; }
    public virtual bool IsValid => true;
    public UserDataList UserData { get; } = new UserDataList();
    public abstract GeometryBase Duplicate();
    public abstract BoundingBox GetBoundingBox(bool accurate);
    /// <summary>
    /// Point and Brep here keep this default, so transforming them leaves them unchanged and
    /// returns false, whereas Rhino moves both.
    /// </summary>
    public virtual bool Transform(Transform xform) => false;
    /// <summary>
    /// Empty in this stub, whereas Rhino releases the underlying native object.
    /// </summary>
    public void Dispose() { }

    /// <summary>The control net that Export writes and List counts, for geometry that has one.</summary>
    internal virtual Mesh ControlNet() => null;

    /// <summary>Same geometry: same type and the same points and faces.</summary>
    public static bool GeometryEquals(GeometryBase first, GeometryBase second)
    {
      if (ReferenceEquals(first, second))
        return true;
      if (first is Mesh a && second is Mesh b)
        return a.m_vertices.SequenceEqual(b.m_vertices) && a.m_faces.SequenceEqual(b.m_faces);
      // Apart from two meshes or one object passed twice, this stub treats every pair as
      // different, including two equal points or boxes, while Rhino compares other geometry types
      // too.
      return false;
    }
  }

  public enum ComponentIndexType { InvalidType, MeshVertex, MeshTopologyVertex, MeshTopologyEdge, MeshFace }

  public struct ComponentIndex
  {
    public ComponentIndex(ComponentIndexType type, int index)
    {
      ComponentIndexType = type;
      Index = index;
    }

    public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    public ComponentIndexType ComponentIndexType { get; }
    public int Index { get; }
  }

  public class Point : GeometryBase
  {
    public Point(Point3d location)
    {
      Location = location;
    }

    public Point3d Location { get; set; }
    public override ObjectType ObjectType => ObjectType.Point;
    public override GeometryBase Duplicate() => new Point(Location);
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
  }

  public abstract class Curve : GeometryBase
  {
    public override ObjectType ObjectType => ObjectType.Curve;

    public abstract bool TryGetPolyline(out Polyline polyline);

    /// <summary>Linear: every point lies within tolerance of the line from start to end.</summary>
    public bool IsLinear(double tolerance)
    {
      if (!TryGetPolyline(out Polyline polyline) || polyline.Count < 2)
        return false;
      var line = new Line(polyline.First, polyline.Last);
      return line.Length > tolerance && polyline.All(p => line.DistanceTo(p, true) <= tolerance);
    }
  }

  public class PolylineCurve : Curve
  {
    readonly Polyline m_points;

    public PolylineCurve(IEnumerable<Point3d> points)
    {
      m_points = new Polyline(points);
    }

    public int PointCount => m_points.Count;
    public Point3d Point(int index) => m_points[index];
    public override bool TryGetPolyline(out Polyline polyline)
    {
      polyline = m_points.Duplicate();
      return true;
    }

    public override bool IsValid => m_points.Count >= 2;
    public override GeometryBase Duplicate() => new PolylineCurve(m_points);
    public override BoundingBox GetBoundingBox(bool accurate) => m_points.BoundingBox;

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < m_points.Count; i++)
      {
        Point3d p = m_points[i];
        p.Transform(xform);
        m_points[i] = p;
      }
      return true;
    }
  }

  /// <summary>A box, which is all the breps this host makes.</summary>
  public class Brep : GeometryBase
  {
    readonly BoundingBox m_box;

    public Brep(BoundingBox box)
    {
      m_box = box;
    }

    public override ObjectType ObjectType => ObjectType.Brep;
    public bool IsSolid => m_box.IsValid;
    public override GeometryBase Duplicate() => new Brep(m_box);
    public override BoundingBox GetBoundingBox(bool accurate) => m_box;
    internal override Mesh ControlNet() => ToMesh();

    internal Mesh ToMesh()
    {
      var mesh = new Mesh();
      Point3d[] c = m_box.GetCorners();
      foreach (Point3d p in c)
        mesh.Vertices.Add(p);
      int[][] quads = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
      foreach (int[] q in quads)
        mesh.Faces.AddFace(q[0], q[1], q[2], q[3]);
      return mesh;
    }
  }
}

namespace Rhino.Collections
{
  public class RhinoList<T> : List<T>
  {
    public RhinoList() { }
    public RhinoList(int capacity) : base(capacity) { }
    public RhinoList(IEnumerable<T> collection) : base(collection) { }
  }
}
