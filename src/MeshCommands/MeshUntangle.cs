/*
 * Untangles a selected mesh interactively. The mesh is copied and its object removed from the
 * document. Repeated passes find self-intersection polylines and edges shared by more than two
 * faces, flag the vertices near them, and ask the mesh to align those vertices at a length taken
 * from its short edges. Between passes the mesh is split and only its largest piece kept, while a
 * display conduit draws the working copy. Shared fields carry the document, conduit and log to the
 * helpers, so RunCommand sets them first and clears them at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Display;
using System.Threading;
using Rhino.Collections;
using Rhino.FileIO;
using System.Security.Policy;

namespace MeshCommands
{
  [CommandStyle(Style.ScriptRunner)]
  public class MeshUntangle : Command
  {
    public override string EnglishName => LOC.COMMANDNAME("MeshUntangle");

    /// <summary>
    /// Per-run state read by the helpers. m_conduit must exist before NonDestructiveTellApart runs,
    /// because that method assigns its Mesh.
    /// </summary>
    RhinoDoc m_doc;
    MeshDisplayConduit m_conduit;
    TextLog m_log;
    CancellationToken m_cancel;
    IProgress<double> m_progress;


    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var go = new GetObject();
      go.ClearObjects();
      go.GroupSelect = true;
      go.EnablePreSelect(true, true);
      go.SubObjectSelect = false;

      m_doc = doc;
      m_log = new TextLog();
      m_cancel = CancellationToken.None;
      m_progress = null;

      go.GeometryFilter = ObjectType.Mesh;
      go.SetCommandPrompt(Localization.LocalizeString("Select mesh to untangle", 67));

      if (go.Get() != GetResult.Object)
      {
        return Result.Cancel;
      }
      ObjRef objRef = go.Object(0);
      // Work happens on a duplicate. The original object is deleted quietly and the final mesh is
      // added back at the end.
      Mesh m = objRef.Mesh().DuplicateMesh();
      m_doc.Objects.Delete(objRef, true);
      m.Ngons.Clear();

      m_conduit = new MeshDisplayConduit();
      m_conduit.Enabled = true;

      int iteration;
      int max_iters = 20;
      int unify_result = -1;
      List<Mesh> discards = new List<Mesh>();

      // Only pieces split off here go into discards and are restored at the end. Pieces split off
      // in later passes are dropped.
      if (!m.IsManifold())
      {
        m = NonDestructiveTellApart(m, discards);
      }

      // With percent 1.0 this is a short-edge length. It seeds both the alignment length and the
      // vertex search radius, which then grow independently.
      double percentile = FindPercentileEdge(m, 1.0);

      double multiplier = percentile;

      bool aligned = false;

      // The post-increment test runs the body max_iters times, with iteration going from 1 to 20.
      // The first pass reuses the length computed above; later passes recompute it from the moved
      // mesh.
      for (iteration = 0; iteration++ < max_iters;)
      {
        if (iteration > 1)
          percentile = FindPercentileEdge(m, 1.0);

        int num_selected = 0;
        int selectTries = 0;
        bool[] selfIntersections = null;
        while (num_selected < 3 && selectTries++ < max_iters) // magic number "3" is the max number of basis directions required to detect the tangle
        {
          bool[] vert_sels;
          // The search radius grows by half each round (for example 2.0, then 3.0, then 4.5) until
          // at least three vertices are flagged. A result of -1 means nothing tangled was found,
          // which ends every pass.
          num_selected = SelectSelfIntersectionVertices(m, multiplier, out vert_sels);

          if (num_selected == -1)
          {
            RhinoApp.WriteLine("No tangles (self intersections) detected");
            aligned = true;

            break;
          }
          else if (num_selected < 3)
          {
            multiplier *= 1.5;
          }
          else
            selfIntersections = vert_sels;
        }

        if (aligned)
          break;

        RhinoApp.WriteLine("Percentile edge length is: " + percentile.ToString());

        int aligned0 = 0;
        int tries = 0;
        // When Align returns 0, the length is doubled and Align is retried. If it is still 0 after
        // max_iters retries, all passes stop.
        do
        {
          aligned0 = m.Vertices.Align(percentile, selfIntersections);
          m_conduit.Mesh = m;
          m_doc.Views.Redraw();
          if (aligned0 == 0)
            percentile *= 2.0;
        } while (aligned0 == 0 && tries++ < max_iters);

        if (aligned0 == 0)
          break;

        m = NonDestructiveTellApart(m);

        // Vertices have moved, so cached topology, tree and partition data are dropped and rebuilt
        // from the new positions.
        m.Compact();
        m.DestroyTopology();
        m.DestroyTree();
        m.DestroyPartition();

        // Once UnifyNormals returns 0, it is not called in later passes.
        if (unify_result != 0)
          unify_result = m.UnifyNormals();

      }

      // Done!
      m_doc.Views.Redraw();
      m_conduit.Enabled = false;
      // Re-add "deleted" meshes so `m` doesn't just fly off somewhere.
      m_doc.Objects.Add(m);
      foreach (Mesh mm in discards)
      {
        m_doc.Objects.Add(mm);
      }

      m_doc.Views.Redraw();
      m_conduit = null;
      m_doc = null;
      if (m_log is not null)
        m_log.Dispose();
      m_log = null;

      return Result.Success;
    }

    /// <summary>
    /// Returns the number of vertices within delta of a tangle region and fills selfIntersections
    /// with per-vertex flags. If no vertex is flagged, it leaves selfIntersections null and returns
    /// 0. It returns -1 when there are no polylines and no edge has more than two faces.
    /// </summary>
    private int SelectSelfIntersectionVertices(Mesh working_mesh, double delta, out bool[] selfIntersections)
    {
      selfIntersections = null;
      double tol = m_doc.ModelAbsoluteTolerance * Intersection.MeshIntersectionsTolerancesCoefficient;

      working_mesh.GetSelfIntersections(tol, out var Csi, true, out var Isi, false, out var mx, m_log, m_cancel, m_progress);

      int count_edges = working_mesh.TopologyEdges.Count;


      List<BoundingBox> boxes = new();

      for (int i = 0; i < count_edges; i++)
      {
        // Edges with more than two faces count as tangle regions too, using their line boxes
        // inflated by tol.
        if (working_mesh.TopologyEdges.GetConnectedFaces(i).Length > 2)
        {
          var edgeBox = working_mesh.TopologyEdges.EdgeLine(i).BoundingBox;
          edgeBox.Inflate(tol);
          boxes.Add(edgeBox);
        }
      }

      if (Csi == null)
        Csi = new Polyline[0];
      if (Isi == null)
        Isi = new Polyline[0];

      if ((Csi.Length + Isi.Length + boxes.Count) == 0)
        return -1;

      var sorted_boxes = Csi?.Concat(Isi)?.Select(pl => pl.BoundingBox);

      // We'll overlap the boxes more than they do in Rhino because some tangles don't have
      // successive bounding boxes, and we don't catch the tangles.
      sorted_boxes = sorted_boxes.Select(b => { b.Inflate(m_doc.ModelAbsoluteTolerance); b.Inflate(b.Diagonal.Length / 2); return b; });

      // For example, a 1x1x1 box (diagonal about 1.73) grows by about 0.87 on every side, to about
      // 2.73 wide. Polyline boxes, sorted by Min corner, take the low indices and edge boxes
      // follow. These list indices are the RTree ids.
      List<BoundingBox> boxen = sorted_boxes.OrderBy(b => b.Min).Concat(boxes).ToList();

      RTree rtree = new RTree();
      for (int i = 0; i < boxen.Count; i++)
      {
        rtree.Insert(boxen[i], i);
      }
      // yes, we _could_ do a sorted-sweep, but it's probably not worth the trouble.
      // We can't do a third phase of the overlap detection when we have triple-intersections,
      // so imperfections will happen. An approximation will hopefully do.
      Dictionary<int,HashSet<int>> dict = new Dictionary<int,HashSet<int>>();
      // dict maps each box index to its group, and sets holds each group once. Because
      // HashSet<HashSet<int>> compares by reference, Remove drops exactly the group that was
      // merged away.
      HashSet<HashSet<int>> sets = new HashSet<HashSet<int>>();
      {
        rtree.SearchOverlaps(RhinoMath.ZeroTolerance, delegate (object o, RTreeEventArgs args)
        {
          int a = args.Id, b = args.IdB;
          // have the first always the lower index
          if (b < a)
          {
            int tmp = b;
            b = a;
            a = tmp;
          }
          bool containsA = dict.ContainsKey(a);
          bool containsB = dict.ContainsKey(b);
          if (!containsA && !containsB)
          {
            var myset = new HashSet<int>() { a, b };
            sets.Add(myset);
            dict.Add(a, myset);
            dict.Add(b, myset);
          }
          else if (containsA && containsB)
          {
            // For example, groups {0,1} and {2,3} with the pair (1,2) merge into one set
            // {0,1,2,3}, and dict[2] and dict[3] are repointed to it.
            var setB = dict[b];
            if (setB != dict[a])
            {
              dict[a].UnionWith(setB);
              sets.Remove(setB);
              foreach (int id in setB)
                dict[id] = dict[a];
            }
          }
          else if (containsA)
          {
            dict[a].Add(b);
            dict.Add(b, dict[a]);
          }
          else
          {
            dict[b].Add(a);
            dict.Add(a, dict[b]);
          }
        }, null);
      }
      rtree.Dispose();
      // Each group collapses to one union box stored at its last enumerated index. The other slots
      // become Empty, which is invalid and skipped below. Boxes that overlapped nothing keep their
      // own slot.
      foreach (var set in sets)
      {
        BoundingBox union = BoundingBox.Empty;
        int lastSetKey = -1;
        foreach (int idIndex in set)
        {
          union.Union(boxen[idIndex]);
          boxen[idIndex] = BoundingBox.Empty;
          lastSetKey = idIndex;
        }
        boxen[lastSetKey] = union;
      }
      rtree = new RTree();
      for (int i = 0; i < boxen.Count; i++)
      {
        if (boxen[i].IsValid)
        {
          rtree.Insert(boxen[i], i);
          if (Intersection.GetSet_MX_DebugOptions(18, true, false))
            m_doc.Objects.Add(boxen[i].ToBrep());
        }
      }

      bool[] new_selfIntersections = new bool[working_mesh.Vertices.Count];
      for (int i = 0; i < new_selfIntersections.Length; i++)
      {
        // A vertex is flagged when a sphere of radius delta around it touches any merged box.
        Sphere sphere = new Sphere(working_mesh.Vertices.Point3dAt(i), delta);
        rtree.Search(sphere, delegate (object o, RTreeEventArgs args)
        {
          new_selfIntersections[i] = true;
        }, null);
      }
      rtree.Dispose();

      int count_selfIntersections = 0;
      for (int i = 0; i < new_selfIntersections.Length; i++)
        if (new_selfIntersections[i])
          count_selfIntersections++;

      if (count_selfIntersections > 0)
        selfIntersections = new_selfIntersections;

      return count_selfIntersections;
    }

    /// <summary>
    /// Splits the mesh into disconnected pieces, then into non-manifold pieces, keeping the largest
    /// by area at each step. When no discards list is passed, the other pieces are lost.
    /// </summary>
    Mesh NonDestructiveTellApart(Mesh working_mesh, List<Mesh> discards = null)
    {
      var meshes = working_mesh.SplitDisjointPieces();
      {

        int best_i = SelectSingleMesh(meshes);
        if (best_i != -1)
        {
          working_mesh = meshes[best_i];
          m_conduit.Mesh = working_mesh;
          if (discards is not null)
          {
            discards.AddRange(meshes.Where((m, i) => i != best_i));
          }
          m_doc.Views.Redraw();
        }
      }

      meshes = working_mesh.SplitNon2Manifolds();
      {

        int best_i = SelectSingleMesh(meshes);
        if (best_i != -1)
        {
          working_mesh = meshes[best_i];
          m_conduit.Mesh = working_mesh;
          if (discards is not null)
          {
            discards.AddRange(meshes.Where((m, i) => i != best_i));
          }
          m_doc.Views.Redraw();
        }
      }

      return working_mesh;
    }

    /// <summary>
    /// Returns -1 for null, empty or single-piece input, so the caller keeps its mesh. Only area is
    /// computed, and ties keep the earlier index.
    /// </summary>
    static int SelectSingleMesh(Mesh[] pieces)
    {
      int bestIdx = -1;

      if (pieces?.Length > 1)
      {
        bestIdx = 0;
        double bestArea = double.NegativeInfinity;
        for (int i = 0; i < pieces.Length; i++)
        {
          double area;
          using (var amp = AreaMassProperties.Compute(pieces[i], true, false, false, false))
          {
            area = amp.Area;
          }
          if (area > bestArea)
          {
            bestArea = area;
            bestIdx = i;
          }
        }
      }
      return bestIdx;
    }

    /// <summary>
    /// Squared lengths sort in the same order as lengths, so only one square root is needed. The
    /// chosen index is Count / round(100 * percent): with percent 1.0 and 2500 edges that is index
    /// 25.
    /// </summary>
    static double FindPercentileEdge(Mesh m, double percent)
    {
      var edges = m.TopologyEdges;
      int count = edges.Count;
      List<double> sqrLengths = new List<double>();
      for (int i = 0; i < count; i++)
      {
        var edge = edges.EdgeLine(i);
        sqrLengths.Add(edge.Direction.SquareLength);
      }
      sqrLengths.Sort();
      int idx = sqrLengths.Count / (int)Math.Round(100 * percent);
      if (idx < 0)
      {
        idx = 0;
        return idx;
      }
      else if (idx >= sqrLengths.Count)
        idx = sqrLengths.Count - 1;
      return Math.Sqrt(sqrLengths[idx]);
    }

    /// <summary>
    /// Draws the working mesh shaded in beige with black wires after the document objects. Adding
    /// its bounding box keeps it inside the view's clipping range.
    /// </summary>
    class MeshDisplayConduit : DisplayConduit
    {
      public Mesh Mesh { get; set; }

      public DisplayMaterial Material { get; set; } = new DisplayMaterial() { Diffuse = System.Drawing.Color.Beige };

      protected override void PostDrawObjects(DrawEventArgs e)
      {
        if(this.Mesh != null && this.Material != null)
        {
          e.Display.DrawMeshShaded(this.Mesh, this.Material);
          e.Display.DrawMeshWires(this.Mesh, System.Drawing.Color.Black);
        }
        base.PostDrawObjects(e);
      }

      protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
      {
        if (this.Mesh != null)
          e.IncludeBoundingBox(this.Mesh.GetBoundingBox(true));
        base.CalculateBoundingBox(e);
      }
    }
  }
}
