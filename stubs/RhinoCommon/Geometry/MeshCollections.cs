// Stand-in for RhinoCommon's mesh collections: the lists a mesh is made of, and the
// topology edges and vertices that are read off them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry.Collections
{
  public class UserDataList
  {
    /// <summary>
    /// Empty here, so user data is never removed; in RhinoCommon, Purge removes all user data
    /// attached to the geometry.
    /// </summary>
    public void Purge() { }
  }

  public class MeshNgonList
  {
    /// <summary>
    /// Does nothing in this stub, unlike RhinoCommon, where Clear removes every ngon of the mesh.
    /// </summary>
    public void Clear() { }
  }

  public partial class MeshVertexList
  {
    readonly Mesh m_mesh;

    internal MeshVertexList(Mesh mesh)
    {
      m_mesh = mesh;
    }

    public int Count => m_mesh.m_vertices.Count;

    public Point3d Point3dAt(int index) => m_mesh.m_vertices[index];

    public int Add(Point3d vertex)
    {
      m_mesh.m_vertices.Add(vertex);
      m_mesh.Changed();
      return m_mesh.m_vertices.Count - 1;
    }

    public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));

    public bool SetVertex(int index, Point3d vertex)
    {
      if (index < 0 || index >= Count)
        return false;
      m_mesh.m_vertices[index] = vertex;
      m_mesh.Changed();
      return true;
    }
  }

  public class MeshFaceList : IEnumerable<MeshFace>
  {
    readonly Mesh m_mesh;

    internal MeshFaceList(Mesh mesh)
    {
      m_mesh = mesh;
    }

    public int Count => m_mesh.m_faces.Count;

    public MeshFace this[int index] => m_mesh.m_faces[index];

    public int AddFace(MeshFace face)
    {
      m_mesh.m_faces.Add(face);
      m_mesh.Changed();
      return m_mesh.m_faces.Count - 1;
    }

    public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));

    public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

    public bool SetFace(int index, MeshFace face)
    {
      if (index < 0 || index >= Count)
        return false;
      m_mesh.m_faces[index] = face;
      m_mesh.Changed();
      return true;
    }

    public Point3d GetFaceCenter(int index)
    {
      Point3d[] p = m_mesh.FacePoints(index);
      var sum = Point3d.Origin;
      foreach (Point3d q in p)
        sum += q;
      return sum / p.Length;
    }

    public IEnumerator<MeshFace> GetEnumerator() => m_mesh.m_faces.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MeshVertexNormalList
  {
    readonly Mesh m_mesh;

    internal MeshVertexNormalList(Mesh mesh)
    {
      m_mesh = mesh;
    }

    public void Destroy() => m_mesh.m_normals.Clear();

    /// <summary>Each vertex gets the mean of the normals of the faces that use it.</summary>
    public bool ComputeNormals()
    {
      var sums = new Vector3d[m_mesh.m_vertices.Count];
      for (int fi = 0; fi < m_mesh.m_faces.Count; fi++)
      {
        Vector3d n = m_mesh.FaceNormal(fi);
        foreach (int v in m_mesh.m_faces[fi].Corners)
          sums[v] += n;
      }
      m_mesh.m_normals.Clear();
      foreach (Vector3d s in sums)
      {
        Vector3d n = s;
        n.Unitize();
        m_mesh.m_normals.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
      }
      return true;
    }
  }

  public class MeshFaceNormalList
  {
    readonly Mesh m_mesh;

    internal MeshFaceNormalList(Mesh mesh)
    {
      m_mesh = mesh;
    }

    public int Count => m_mesh.m_face_normals.Count;

    public Vector3f this[int index] => m_mesh.m_face_normals[index];

    public bool ComputeFaceNormals()
    {
      m_mesh.m_face_normals.Clear();
      for (int fi = 0; fi < m_mesh.m_faces.Count; fi++)
      {
        Vector3d n = m_mesh.FaceNormal(fi);
        m_mesh.m_face_normals.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
      }
      return true;
    }
  }

  public class MeshVertexColorList
  {
    readonly Mesh m_mesh;

    internal MeshVertexColorList(Mesh mesh)
    {
      m_mesh = mesh;
    }

    public int Count
    {
      get => m_mesh.m_colors.Count;
      set
      {
        while (m_mesh.m_colors.Count > value)
          m_mesh.m_colors.RemoveAt(m_mesh.m_colors.Count - 1);
        while (m_mesh.m_colors.Count < value)
          m_mesh.m_colors.Add(Color.Black);
      }
    }

    public Color this[int index]
    {
      get => m_mesh.m_colors[index];
      set => m_mesh.m_colors[index] = value;
    }

    /// <summary>What the colours were computed for.</summary>
    public Rhino.Render.MappingTag Tag { get; set; }

    public void Destroy()
    {
      m_mesh.m_colors.Clear();
      Tag = null;
    }
  }

  public class MeshTopologyEdgeList
  {
    readonly MeshTopology m_topology;

    internal MeshTopologyEdgeList(MeshTopology topology)
    {
      m_topology = topology;
    }

    public int Count => m_topology.Edges.Count;

    public IndexPair GetTopologyVertices(int edgeIndex) => m_topology.Edges[edgeIndex];

    public int[] GetConnectedFaces(int edgeIndex) => m_topology.EdgeFaces[edgeIndex].ToArray();

    public Line EdgeLine(int edgeIndex)
    {
      IndexPair pair = m_topology.Edges[edgeIndex];
      return new Line(m_topology.TopologyPoints[pair.I], m_topology.TopologyPoints[pair.J]);
    }
  }
}
