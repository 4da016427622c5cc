// Stand-in for RhinoCommon's mesh refinement and crease information.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.MeshRefinements;
using Rhino.PrivateMeshCommands.MeshTypes;

namespace Rhino.Geometry.MeshRefinements
{
  /// <summary>The edges kept sharp: none; unwelded ones; those and naked ones; those and the sharp-angled ones.</summary>
  public enum CreaseEdges { Smooth, MarkedCreases, MarkedAndNakedCreases, Auto }

  /// <summary>Loop's vertex weights (Loop and LoopSchweiger) or Warren's simpler ones.</summary>
  public enum LoopFormula { Loop, LoopSchweiger, Warren }

  public class RefinementSettings
  {
    public int Level { get; set; } = 1;
    public CreaseEdges NakedEdgeMode { get; set; }
  }
}

namespace Rhino.Geometry
{
  public partial class Mesh
  {
    internal const double FirmAngle = Math.PI / 12, SharpAngle = Math.PI / 3;

    public static Mesh CreateRefinedCatmullClarkMesh(Mesh mesh, RefinementSettings settings) => Refine(mesh, settings, n => n.CatmullClark());

    public static Mesh CreateRefinedLoopMesh(Mesh mesh, LoopFormula formula, RefinementSettings settings) => Refine(mesh, settings, n => n.Loop(formula));

    static Mesh Refine(Mesh mesh, RefinementSettings settings, Func<SubdivisionNet, SubdivisionNet> step)
    {
      settings = settings ?? new RefinementSettings();
      if (mesh == null || settings.Level < 0)
        return null;
      if (settings.Level == 0)
        return mesh.DuplicateMesh();
      CreaseEdges mode = settings.NakedEdgeMode;
      var net = SubdivisionNet.FromMesh(mesh, mode != CreaseEdges.Smooth, mode >= CreaseEdges.MarkedAndNakedCreases, mode == CreaseEdges.Auto);
      for (int i = 0; i < settings.Level; i++)
        net = step(net);
      return net.ToMesh();
    }

    /// <summary>The angle between the faces at a topology edge; a naked or non-manifold edge counts as a right angle or more.</summary>
    internal double EdgeAngle(int edge)
    {
      List<int> f = Topology.EdgeFaces[edge];
      return f.Count == 2 ? Vector3d.VectorAngle(FaceNormal(f[0]), FaceNormal(f[1])) : Math.PI;
    }

    /// <summary>Per vertex: a valence flag (or singular) and the crease kind of its sharpest edge.</summary>
    public int[] ComputeAutoCreaseInformation()
    {
      MeshTopology t = Topology;
      int n = t.TopologyPoints.Count;
      var valence = new int[n];
      var angle = new double[n];
      var singular = new bool[n];
      for (int e = 0; e < t.Edges.Count; e++)
      {
        double a = EdgeAngle(e);
        foreach (int v in new[] { t.Edges[e].I, t.Edges[e].J })
        {
          valence[v]++;
          angle[v] = Math.Max(angle[v], a);
          singular[v] |= t.EdgeFaces[e].Count > 2;
        }
      }
      return t.VertexToTopology.Select(v =>
      {
        int c = valence[v];
        LogicVertexType type = singular[v] || c < 2 ? LogicVertexType.ConditionSingular :
          c <= 4 ? LogicVertexType.ValenceE4 : c == 5 ? LogicVertexType.ValenceE5 : c < 8 ? LogicVertexType.ValenceE6 : LogicVertexType.ValenceE8;
        type |= angle[v] < FirmAngle ? LogicVertexType.CreaseSmooth : angle[v] < SharpAngle ? LogicVertexType.CreaseFirmness : LogicVertexType.CreaseSharp;
        return (int)type;
      }).ToArray();
    }
  }

  /// <summary>Polygons on shared points, with crease edges: what refinement works on, and a SubD's control net.</summary>
  class SubdivisionNet
  {
    internal readonly List<Point3d> P;
    internal readonly List<int[]> F;
    internal readonly HashSet<long> Creases;

    internal SubdivisionNet(IEnumerable<Point3d> points, IEnumerable<int[]> faces, IEnumerable<long> creases)
    {
      P = points.ToList();
      F = faces.ToList();
      Creases = new HashSet<long>(creases);
    }

    internal static long Key(int a, int b) => MeshTopology.Key(a, b);
    internal static int A(long key) => (int)(key >> 32);
    internal static int B(long key) => (int)(key & 0xFFFFFFFF);

    internal SubdivisionNet Duplicate() => new SubdivisionNet(P, F.Select(f => (int[])f.Clone()), Creases);

    /// <summary>The faces at each edge, by the key of its ends.</summary>
    internal Dictionary<long, List<int>> EdgeFaces()
    {
      var map = new Dictionary<long, List<int>>();
      for (int f = 0; f < F.Count; f++)
        for (int k = 0; k < F[f].Length; k++)
        {
          long key = Key(F[f][k], F[f][(k + 1) % F[f].Length]);
          if (!map.TryGetValue(key, out List<int> list))
            map[key] = list = new List<int>();
          list.Add(f);
        }
      return map;
    }

    /// <summary>The mesh on its topology vertices; creases at unwelded, naked or sharp-angled edges as asked.</summary>
    internal static SubdivisionNet FromMesh(Mesh mesh, bool marked, bool naked, bool sharp)
    {
      MeshTopology t = mesh.Topology;
      var faces = new List<int[]>();
      var unwelded = new HashSet<long>();
      var seen = new Dictionary<long, long>();
      foreach (MeshFace face in mesh.m_faces)
      {
        int[] c = face.Corners, tc = c.Select(i => t.VertexToTopology[i]).ToArray();
        if (tc.Distinct().Count() < tc.Length)
          continue;
        faces.Add(tc);
        for (int k = 0; k < c.Length; k++)
        {
          long key = Key(tc[k], tc[(k + 1) % c.Length]), mesh_key = Key(c[k], c[(k + 1) % c.Length]);
          if (seen.TryGetValue(key, out long other) && other != mesh_key)
            unwelded.Add(key);
          seen[key] = mesh_key;
        }
      }
      var creases = Enumerable.Range(0, t.Edges.Count).Where(e =>
        (marked && unwelded.Contains(Key(t.Edges[e].I, t.Edges[e].J))) || (naked && t.EdgeFaces[e].Count != 2) ||
        (sharp && mesh.EdgeAngle(e) >= Mesh.SharpAngle)).Select(e => Key(t.Edges[e].I, t.Edges[e].J));
      return new SubdivisionNet(t.TopologyPoints, faces, creases);
    }

    /// <summary>A welded mesh of the net; faces of more than four sides as fans of triangles.</summary>
    internal Mesh ToMesh()
    {
      var mesh = new Mesh();
      mesh.m_vertices.AddRange(P);
      foreach (int[] f in F)
      {
        if (f.Length <= 4)
          mesh.m_faces.Add(new MeshFace(f[0], f[1], f[2], f[f.Length - 1]));
        else
          for (int k = 1; k + 1 < f.Length; k++)
            mesh.m_faces.Add(new MeshFace(f[0], f[k], f[k + 1]));
      }
      mesh.Normals.ComputeNormals();
      return mesh;
    }

    Point3d Mean(IEnumerable<int> points) => points.Aggregate(Point3d.Origin, (s, i) => s + P[i]) / points.Count();

    /// <summary>The new point of a vertex with two crease edges, or null where the crease rules don't apply.</summary>
    Point3d? CreaseVertex(int v, List<int> ends)
    {
      if (ends == null || ends.Count < 2)
        return null;
      return ends.Count == 2 ? (6 * P[v] + P[ends[0]] + P[ends[1]]) / 8 : P[v];
    }

    /// <summary>One level of Catmull-Clark: a face point each face, an edge point each edge, each face into quads.</summary>
    internal SubdivisionNet CatmullClark()
    {
      int n = P.Count;
      var points = new List<Point3d>(P);
      points.AddRange(F.Select(Mean));
      var face_sum = new Point3d[n];
      var edge_sum = new Point3d[n];
      var face_count = new int[n];
      var edge_count = new int[n];
      var open = new bool[n];
      var crease_ends = new List<int>[n];
      for (int f = 0; f < F.Count; f++)
        foreach (int v in F[f])
        {
          face_sum[v] += points[n + f];
          face_count[v]++;
        }
      var edge_point = new Dictionary<long, int>();
      var creases = new List<long>();
      foreach (var edge in EdgeFaces())
      {
        int a = A(edge.Key), b = B(edge.Key), e = edge_point[edge.Key] = points.Count;
        bool crease = Creases.Contains(edge.Key);
        points.Add(crease ? (P[a] + P[b]) / 2 : edge.Value.Aggregate(P[a] + P[b], (s, f) => s + points[n + f]) / (2 + edge.Value.Count));
        foreach (int v in new[] { a, b })
        {
          edge_sum[v] += (P[a] + P[b]) / 2;
          edge_count[v]++;
          open[v] |= edge.Value.Count != 2;
          if (crease)
            (crease_ends[v] = crease_ends[v] ?? new List<int>()).Add(a + b - v);
        }
        if (crease)
          creases.AddRange(new[] { Key(a, e), Key(e, b) });
      }
      for (int v = 0; v < n; v++)
      {
        int k = edge_count[v];
        if (k > 0)
          points[v] = CreaseVertex(v, crease_ends[v]) ?? (open[v]
            ? (face_sum[v] / face_count[v] + 2 * edge_sum[v] / k + P[v]) / 4
            : (face_sum[v] / face_count[v] + 2 * edge_sum[v] / k + (k - 3) * P[v]) / k);
      }
      var faces = new List<int[]>();
      for (int f = 0; f < F.Count; f++)
      {
        int[] c = F[f];
        int m = c.Length;
        for (int k = 0; k < m; k++)
          faces.Add(new[] { c[k], edge_point[Key(c[k], c[(k + 1) % m])], n + f, edge_point[Key(c[(k + m - 1) % m], c[k])] });
      }
      return new SubdivisionNet(points, faces, creases);
    }

    /// <summary>One level of Loop: faces as triangles, an edge point each edge, each triangle into four.</summary>
    internal SubdivisionNet Loop(LoopFormula formula)
    {
      int n = P.Count;
      var triangles = F.SelectMany(f => Enumerable.Range(1, f.Length - 2).Select(k => new[] { f[0], f[k], f[k + 1] })).ToList();
      var opposite = new Dictionary<long, List<int>>();
      foreach (int[] t in triangles)
        for (int k = 0; k < 3; k++)
        {
          long key = Key(t[k], t[(k + 1) % 3]);
          if (!opposite.TryGetValue(key, out List<int> list))
            opposite[key] = list = new List<int>();
          list.Add(t[(k + 2) % 3]);
        }
      var points = new List<Point3d>(P);
      var neighbours = Enumerable.Range(0, n).Select(i => new List<int>()).ToArray();
      var crease_ends = new List<int>[n];
      var edge_point = new Dictionary<long, int>();
      var creases = new List<long>();
      foreach (var edge in opposite)
      {
        int a = A(edge.Key), b = B(edge.Key), e = edge_point[edge.Key] = points.Count;
        bool crease = Creases.Contains(edge.Key);
        points.Add(crease ? (P[a] + P[b]) / 2 : 0.375 * (P[a] + P[b]) + 0.25 * Mean(edge.Value));
        neighbours[a].Add(b);
        neighbours[b].Add(a);
        if (crease)
        {
          (crease_ends[a] = crease_ends[a] ?? new List<int>()).Add(b);
          (crease_ends[b] = crease_ends[b] ?? new List<int>()).Add(a);
          creases.AddRange(new[] { Key(a, e), Key(e, b) });
        }
      }
      for (int v = 0; v < n; v++)
      {
        int k = neighbours[v].Count;
        if (k == 0)
          continue;
        double beta = formula == LoopFormula.Warren ? (k == 3 ? 3.0 / 16 : 3.0 / (8 * k))
          : (0.625 - Math.Pow(0.375 + 0.25 * Math.Cos(2 * Math.PI / k), 2)) / k;
        points[v] = CreaseVertex(v, crease_ends[v]) ?? (1 - k * beta) * P[v] + k * beta * Mean(neighbours[v]);
      }
      var faces = new List<int[]>();
      foreach (int[] t in triangles)
      {
        int ab = edge_point[Key(t[0], t[1])], bc = edge_point[Key(t[1], t[2])], ca = edge_point[Key(t[2], t[0])];
        faces.AddRange(new[] { new[] { t[0], ab, ca }, new[] { ab, t[1], bc }, new[] { ca, bc, t[2] }, new[] { ab, bc, ca } });
      }
      return new SubdivisionNet(points, faces, creases);
    }
  }
}

namespace Rhino.PrivateMeshCommands.MeshTypes
{
  [Flags]
  public enum LogicVertexType
  {
    [HelpInfo("No known kind")] Unknown = 0,
    [HelpInfo("Four edges or fewer")] ValenceE4 = 1,
    [HelpInfo("Five edges")] ValenceE5 = 2,
    [HelpInfo("Six or seven edges")] ValenceE6 = 4,
    [HelpInfo("Eight edges or more")] ValenceE8 = 8,
    [HelpInfo("On a non-manifold edge, or with fewer than two edges")] ConditionSingular = 16,
    [HelpInfo("Its faces meet smoothly")] CreaseSmooth = 32,
    [HelpInfo("Its faces meet at a sharp angle")] CreaseSharp = 64,
    [HelpInfo("Its faces meet at a moderate angle")] CreaseFirmness = 128
  }

  public enum CreaseAnalysisStyle
  {
    Topology = 31,
    Creasing = 224,
    All = 255
  }
}

namespace Rhino.PrivateMeshCommands
{
  [AttributeUsage(AttributeTargets.Field)]
  public class HelpInfoAttribute : Attribute
  {
    public HelpInfoAttribute(string description)
    {
      Description = description;
    }

    public string Description { get; }

    /// <summary>The help of an enum value's field; a combination of flags is described by its name.</summary>
    public static HelpInfoAttribute HelpValue(object value) =>
      value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(HelpInfoAttribute), false).FirstOrDefault() as HelpInfoAttribute
      ?? new HelpInfoAttribute(value.ToString());
  }
}

namespace Rhino.Render
{
  /// <summary>
  /// This stub's MappingTag has no MappingType property, unlike RhinoCommon's, which carries a
  /// MappingType alongside Id, MappingCRC and MeshTransform.
  /// </summary>
  public class MappingTag
  {
    public Guid Id { get; set; }
    public Geometry.Transform MeshTransform { get; set; }
    public uint MappingCRC { get; set; }
  }
}
