// Stand-in for RhinoCommon's SubD: a control net whose limit surface is approximated by
// Catmull-Clark refinement.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
  /// <summary>Linear: the distance is a fraction of each edge; CommonDistance: a length along each edge.</summary>
  public enum DistancingMode { Linear, CommonDistance }

  public class SubDDisplayParameters
  {
    internal const int DefaultDensity = 2;

    /// <summary>Levels of refinement.</summary>
    internal int Density { get; private set; }

    public static SubDDisplayParameters CreateFromDisplayDensity(int density) => new SubDDisplayParameters { Density = Math.Max(0, Math.Min(density, 8)) };
  }

  /// <summary>A vertex of a SubD, by its index in the SubD's vertex list.</summary>
  public struct SubDVertexPtr
  {
    readonly SubD m_subd;
    readonly int m_index;

    internal SubDVertexPtr(SubD subd, int index)
    {
      m_subd = subd;
      m_index = index;
    }

    public static SubDVertexPtr Default => default;
    public SubDVertexPtr Next => m_subd != null && m_index + 1 < m_subd.Net.P.Count ? new SubDVertexPtr(m_subd, m_index + 1) : Default;
    public Point3d Location { get => m_subd.Net.P[m_index]; set => m_subd.Net.P[m_index] = value; }
    public static bool operator ==(SubDVertexPtr a, SubDVertexPtr b) => a.m_subd == b.m_subd && a.m_index == b.m_index;
    public static bool operator !=(SubDVertexPtr a, SubDVertexPtr b) => !(a == b);
    public override bool Equals(object obj) => obj is SubDVertexPtr p && p == this;
    public override int GetHashCode() => m_index;
  }

  public class SubDVertexList
  {
    readonly SubD m_subd;

    internal SubDVertexList(SubD subd)
    {
      m_subd = subd;
    }

    public SubDVertexPtr First => m_subd.Net.P.Count > 0 ? new SubDVertexPtr(m_subd, 0) : SubDVertexPtr.Default;
  }

  /// <summary>Takes the limit surface of a SubD patch by patch.</summary>
  public abstract class SubDPatchGetter
  {
    /// <summary>A patch of the limit surface; true if it was taken.</summary>
    public abstract bool AddPatch(NurbsSurface patch);

    /// <summary>A face of the refined net that makes no patch.</summary>
    public abstract void NoPatch(int faceIndex);
  }

  /// <summary>A surface on a grid of control points; this host makes bilinear patches.</summary>
  public class NurbsSurface : GeometryBase
  {
    readonly Point3d[,] m_points;

    internal NurbsSurface(Point3d[,] points)
    {
      m_points = points;
    }

    public override ObjectType ObjectType => ObjectType.Surface;
    public override GeometryBase Duplicate() => new NurbsSurface((Point3d[,])m_points.Clone());
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(m_points.Cast<Point3d>());

    internal override Mesh ControlNet()
    {
      var net = new Mesh();
      int nu = m_points.GetLength(0), nv = m_points.GetLength(1);
      net.m_vertices.AddRange(m_points.Cast<Point3d>());
      for (int i = 0; i + 1 < nu; i++)
        for (int j = 0; j + 1 < nv; j++)
          net.m_faces.Add(new MeshFace(i * nv + j, (i + 1) * nv + j, (i + 1) * nv + j + 1, i * nv + j + 1));
      return net;
    }
  }

  public class SubD : GeometryBase
  {
    /// <summary>The refinement of the limit surface: Catmull-Clark, or Loop for CornerTri.</summary>
    public enum SubDType { Unset, DefaultQuad, CornerTri, QuadCatmullClark }

    /// <summary>None: no interior creases; the others: creases at the mesh's unwelded edges.</summary>
    public enum InteriorCreaseOption : byte { Unset, None, AtMeshCrease, MeshNormalRequired, MeshUvRequired }
    public enum ConvexCornerOption : byte { Unset, None, AtMeshCorner }

    SubDType m_type;

    SubD(SubdivisionNet net, SubDType type)
    {
      Net = net;
      m_type = type;
    }

    internal SubdivisionNet Net { get; private set; }

    public override ObjectType ObjectType => ObjectType.SubD;
    public SubDVertexList Vertices => new SubDVertexList(this);
    public bool IsSolid => Net.F.Count > 0 && Net.EdgeFaces().Values.All(f => f.Count == 2);
    public SubDType ActiveLevelSubDType => m_type;

    public bool SetSubDType(SubDType type)
    {
      if (type == SubDType.Unset || !Enum.IsDefined(typeof(SubDType), type))
        return false;
      m_type = type;
      return true;
    }

    public static SubDType SubDTypeFromInt(int value) => Enum.IsDefined(typeof(SubDType), value) ? (SubDType)value : SubDType.Unset;

    /// <summary>The mesh's topology as the control net; naked edges are creases, and unwelded ones as asked.</summary>
    public static SubD CreateFromMesh(Mesh mesh, InteriorCreaseOption crease)
    {
      if (mesh == null || mesh.Faces.Count == 0)
        return null;
      return new SubD(SubdivisionNet.FromMesh(mesh, crease >= InteriorCreaseOption.AtMeshCrease, true, false), SubDType.DefaultQuad);
    }

    SubdivisionNet Refined(int level, SubDType type)
    {
      SubdivisionNet net = Net;
      for (int i = 0; i < level; i++)
        net = type == SubDType.CornerTri ? net.Loop(MeshRefinements.LoopFormula.Loop) : net.CatmullClark();
      return net;
    }

    public Mesh ToLimitSurfaceMesh(int level, SubDType type) => Refined(level, type).ToMesh();

    public Mesh ToLimitSurfaceMesh(SubDDisplayParameters parameters) => ToLimitSurfaceMesh(parameters.Density, m_type);

    /// <summary>Cuts the vertex off: its faces end at points the distance along its edges, and a new face closes the cut.</summary>
    public bool ChamferVertex(int vertexIndex, DistancingMode mode, double distance)
    {
      List<Point3d> p = Net.P;
      if (vertexIndex < 0 || vertexIndex >= p.Count || distance <= 0)
        return false;
      Point3d v = p[vertexIndex];
      var points = new List<Point3d>(p);
      var cut = new Dictionary<int, int>();
      var ring = new Dictionary<int, int>();
      var faces = new List<int[]>();
      int Cut(int u)
      {
        if (cut.TryGetValue(u, out int i))
          return i;
        double t = mode == DistancingMode.Linear ? distance : distance / v.DistanceTo(p[u]);
        if (t >= 1)
          return -1;
        points.Add(v + (p[u] - v) * t);
        return cut[u] = points.Count - 1;
      }
      foreach (int[] f in Net.F)
      {
        int k = Array.IndexOf(f, vertexIndex), m = f.Length;
        if (k < 0)
        {
          faces.Add(f);
          continue;
        }
        int a = Cut(f[(k + m - 1) % m]), b = Cut(f[(k + 1) % m]);
        if (a < 0 || b < 0)
          return false;
        ring[b] = a;
        faces.Add(f.Take(k).Concat(new[] { a, b }).Concat(f.Skip(k + 1)).ToArray());
      }
      if (ring.Count == 0)
        return false;
      var cap = new List<int> { ring.Keys.Where(x => !ring.ContainsValue(x)).DefaultIfEmpty(ring.Keys.First()).First() };
      while (ring.TryGetValue(cap[cap.Count - 1], out int x) && !cap.Contains(x))
        cap.Add(x);
      if (cap.Count >= 3)
        faces.Add(cap.ToArray());
      Func<int, int> map = i => i > vertexIndex ? i - 1 : i;
      points.RemoveAt(vertexIndex);
      var creases = Net.Creases.Select(key =>
      {
        int a = SubdivisionNet.A(key), b = SubdivisionNet.B(key);
        return SubdivisionNet.Key(map(a == vertexIndex ? cut[b] : a), map(b == vertexIndex ? cut[a] : b));
      }).ToList();
      Net = new SubdivisionNet(points, faces.Select(f => f.Select(map).ToArray()), creases);
      return true;
    }

    public bool IsValidWithLog(out string log)
    {
      var problems = new List<string>();
      if (Net.F.Count == 0)
        problems.Add("The SubD has no faces.");
      if (Net.F.Any(f => f.Length < 3 || f.Distinct().Count() < f.Length || f.Any(i => i < 0 || i >= Net.P.Count)))
        problems.Add("A face has fewer than three distinct vertices, or a vertex that is not there.");
      if (Net.EdgeFaces().Values.Any(f => f.Count > 2))
        problems.Add("An edge has more than two faces.");
      if (Net.F.SelectMany(f => f).Distinct().Count() < Net.P.Count)
        problems.Add("A vertex is on no face.");
      if (Net.P.Any(q => !q.IsValid))
        problems.Add("A vertex is not a valid point.");
      log = string.Join(Environment.NewLine, problems);
      return problems.Count == 0;
    }

    /// <summary>Hands each quad of the net refined to the density to the getter as a bilinear patch; other faces make none.</summary>
    public int GetLimitSurfaceInPatches(SubDDisplayParameters parameters, SubDPatchGetter patchGetter)
    {
      SubdivisionNet net = Refined(parameters.Density, SubDType.QuadCatmullClark);
      int count = 0;
      for (int f = 0; f < net.F.Count; f++)
      {
        int[] c = net.F[f];
        if (c.Length != 4)
          patchGetter.NoPatch(f);
        else if (patchGetter.AddPatch(new NurbsSurface(new[,] { { net.P[c[0]], net.P[c[3]] }, { net.P[c[1]], net.P[c[2]] } })))
          count++;
      }
      return count;
    }

    public override GeometryBase Duplicate() => new SubD(Net.Duplicate(), m_type);
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Net.P);
    internal override Mesh ControlNet() => Net.ToMesh();
  }
}
