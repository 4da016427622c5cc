// Stand-in for RhinoCommon's smart edge selection on meshes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public partial class Mesh
  {
    /// <summary>
    /// The selection with the new edge and its ridge: from the edge on through each end vertex
    /// along the edge that best continues it (turning less than 45 degrees), while one does.
    /// </summary>
    public int[] ExtendSelectionByEdgeRidge(int[] previousSelection, int newEdge, bool iterativeExtension)
    {
      MeshTopology topology = Topology;
      if (newEdge < 0 || newEdge >= topology.Edges.Count)
        return null;
      List<int>[] edges_at = topology.TopologyPoints.Select(p => new List<int>()).ToArray();
      for (int e = 0; e < topology.Edges.Count; e++)
      {
        edges_at[topology.Edges[e].I].Add(e);
        edges_at[topology.Edges[e].J].Add(e);
      }
      Func<int, int, int> other = (e, v) => topology.Edges[e].I == v ? topology.Edges[e].J : topology.Edges[e].I;
      Func<int, int, Vector3d> along = (e, v) =>
      {
        Vector3d d = topology.TopologyPoints[other(e, v)] - topology.TopologyPoints[v];
        d.Unitize();
        return d;
      };
      var selection = new List<int>(previousSelection ?? new int[0]);
      var ridge = new HashSet<int> { newEdge };
      foreach (int start in new[] { topology.Edges[newEdge].I, topology.Edges[newEdge].J })
      {
        int edge = newEdge, vertex = other(newEdge, start);
        do
        {
          Vector3d direction = -along(edge, vertex);
          int next = edges_at[vertex].Where(e => e != edge && along(e, vertex) * direction > Math.Sqrt(0.5))
            .OrderByDescending(e => along(e, vertex) * direction).DefaultIfEmpty(-1).First();
          if (next < 0 || !ridge.Add(next))
            break;
          vertex = other(next, vertex);
          edge = next;
        } while (iterativeExtension);
      }
      selection.AddRange(ridge.Where(e => !selection.Contains(e)).OrderBy(e => e));
      return selection.ToArray();
    }
  }
}
