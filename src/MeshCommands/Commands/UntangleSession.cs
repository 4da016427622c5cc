using System;
using System.Collections.Generic;
using System.Threading;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;

namespace MeshCommands
{
  /// <summary>
  /// Internal record for a single untangle session. Not part of the public surface.
  /// </summary>
  internal class UntangleSession : IDisposable
  {
    #region Constructor

    /// <summary>
    /// Initializes a session for a single input mesh. The caller owns input; the session
    /// works on its own copies from Prepare onwards.
    /// </summary>
    public UntangleSession(Mesh input, UntangleSettings settings, int index)
    {
      m_settings = settings;
      m_tolerance = settings.Tolerance;
      Index = index;

      // The yardstick stays put: it is what we are allowed to be near.
      m_yardstick = input.DuplicateMesh();
      // Only the working copy loses its n-gons. The yardstick keeps the input as it was.
      m_working = input.DuplicateMesh();
      m_working.Ngons.Clear();

      m_originally_closed = m_yardstick.IsClosed;
    }

    #endregion

    #region Public state

    /// <summary>Index of this mesh in the list the caller supplied.</summary>
    public int Index { get; private set; }

    /// <summary>State of the mesh as it was handed to Prepare.</summary>
    public MeshState Before { get; private set; }

    /// <summary>State of the best result so far.</summary>
    public MeshState Current { get { return m_best_state; } }

    /// <summary>
    /// Best mesh so far. Owned by this session; caller must dispose.
    /// </summary>
    public Mesh Result { get { return m_best; } }

    /// <summary>Best mesh tangle curves.</summary>
    public List<Polyline> Remaining { get { return m_best_curves; } }

    /// <summary>
    /// Pieces split off the mesh by accepted rounds, owned by this session.
    /// </summary>
    public List<Mesh> Fragments { get { return m_fragments; } }

    /// <summary>Maximum distance the result may be from the input, in model units.</summary>
    public double Budget { get { return m_budget; } }

    /// <summary>How far the best result has strayed from the input.</summary>
    public double Deviation { get { return m_best_deviation; } }

    /// <summary>Rounds completed.</summary>
    public int Rounds { get; private set; }

    /// <summary>Holes filled by the repair stage.</summary>
    public int HolesFilled { get; private set; }

    /// <summary>True if the last Advance ran out of ways to improve. More rounds will not help.</summary>
    public bool Stalled { get; private set; }

    /// <summary>Human-readable summary of the last Advance, for narration.</summary>
    public string Note { get; set; }

    /// <summary>True if StepBack has something to return to.</summary>
    public bool CanStepBack { get { return m_history.Count > 0; } }

    /// <summary>True if Advance made anything better than what was handed in.</summary>
    public bool Changed
    {
      // Filled holes count as a change even when the score is no lower than at the start.
      get { return m_best != null && Before != null && (m_best_score < m_start_score || HolesFilled > 0); }
    }

    /// <summary>True if the best result is fault-free (and stays closed if the original was).</summary>
    public bool IsClean
    {
      get
      {
        if (m_best_state == null)
          return false;

        // A closed input must stay closed to count as clean. An open input only needs a fault-free
        // state.
        return m_best_state.IsClean && (!m_originally_closed || m_best_state.Closed);
      }
    }

    /// <summary>
    /// Conduit to publish the best result to, as it changes. Set by the command.
    /// </summary>
    public UntangleConduit Conduit { get; set; }

    #endregion

    #region Prepare

    /// <summary>
    /// Fills in Before, the starting budget, and the search scale, with work that has to happen
    /// before any round runs.
    /// </summary>
    public void Prepare(CancellationToken cancel)
    {
      Before = Inspect(m_working, m_tolerance, cancel, out m_curves);
      m_state = Before;

      // A MaxDistance of zero or less means the budget is derived from the input.
      m_budget = m_settings.MaxDistance > 0d ? m_settings.MaxDistance : AutomaticBudget(m_yardstick, m_tolerance);
      m_start_score = Score(Before, Before, m_originally_closed, 0d, m_budget);

      m_best = m_working.DuplicateMesh();
      m_best_state = Before;
      m_best_curves = m_curves;
      m_best_score = m_start_score;
      m_best_deviation = 0d;

      // This sets the scale. The smallest edge is what the resolution estimate is read off.
      m_step = FindSmallEdge(m_working, 0.01);
      if (m_step <= 0d)
        m_step = Math.Max(m_tolerance, RhinoMath.ZeroTolerance); // empty mesh, or all edges degenerate

      m_search_radius = m_step;
      // The first alignment moves at most one small edge, and never more than the budget.
      m_align_distance = Math.Min(m_step, m_budget);

      Publish();
    }

    #endregion

    #region Advance

    /// <summary>
    /// Works on the mesh for at most rounds rounds, or until the mesh is clean or a round
    /// fails to improve it. Returns true if the result changed.
    /// </summary>
    public bool Advance(int rounds, CancellationToken cancel, IProgress<double> progress)
    {
      if (Before == null || m_best == null)
        return false;

      // Snapshot taken before any round runs, so one StepBack undoes this whole call. Because the
      // guard above rules out a null m_best, this always adds an entry, and the comparison at the
      // end can read it.
      PushHistory();
      Stalled = false;
      Note = null;

      for (int round = 0; round < rounds && !cancel.IsCancellationRequested; round++)
      {
        // Checked before Rounds is counted, so an already clean mesh adds no rounds.
        if (m_state.IsClean)
          break;

        Rounds++;
        if (progress != null)
          progress.Report((double)(round + 1) / rounds);

        if (!RunOneRound(cancel))
          break;
      }

      // Runs once per call, after the rounds, on the best result rather than the working copy.
      FillStage(cancel);

      // Make the working copy match the best copy, so more rounds start from the best result
      SyncWorkingToBest();

      Publish();

      // The last history entry holds the best score and hole count as they were on entry, so this
      // reports whether this call changed either.
      return m_best_score != m_history[m_history.Count - 1].Score || HolesFilled !=
        m_history[m_history.Count - 1].Holes;
    }

    /// <summary>
    /// Runs one round: aligns vertices near the defects, splits and rebuilds whatever tangles
    /// survive, splits off loose pieces, and measures how far the surface has moved. The round
    /// is kept as the best only if it made the score better, and undone if it moved the surface
    /// further than the budget allows.
    /// </summary>
    private bool RunOneRound(CancellationToken cancel)
    {
      // Kept only so an over-budget round can be put back. It is disposed on every other path.
      Mesh before = m_working.DuplicateMesh();
      bool changed = AlignAroundDefects(m_working, m_yardstick, m_curves, m_tolerance, ref m_search_radius,
        ref m_align_distance, m_budget, m_step);

      // Alignment does not rebuild topology. SelfSplit can, so it only runs when alignment
      // has failed to move anything.
      if (!changed && m_settings.UseSelfSplit && m_state.Tangles > 0 && !cancel.IsCancellationRequested)
      {
        Mesh rebuilt = SelfSplitAndRebuild(m_working, m_tolerance, m_originally_closed, cancel);
        if (rebuilt != null)
        {
          // The old working mesh is disposed here because the rebuilt mesh replaces it.
          m_working.Dispose();
          m_working = rebuilt;
          changed = true;
        }
      }

      // Split off disjoint and non-manifold pieces, keeping the largest
      List<Mesh> fragments = new List<Mesh>();
      // May replace m_working with its largest piece. The split-off pieces stay in the local list
      // until the round is judged.
      if (TellApart(ref m_working, fragments))
        changed = true;

      // Vertices and faces may have changed, so cached topology, tree and partition are dropped
      // before Inspect reads them again. Faces are oriented consistently before the normals are
      // rebuilt from them.
      m_working.Compact();
      m_working.DestroyTopology();
      m_working.DestroyTree();
      m_working.DestroyPartition();
      m_working.UnifyNormals();
      m_working.RebuildNormals();

      // The partly changed working copy is left here. Advance overwrites it from the best copy in
      // SyncWorkingToBest.
      if (cancel.IsCancellationRequested)
      {
        before.Dispose();
        DisposeAll(fragments);
        return false;
      }

      m_state = Inspect(m_working, m_tolerance, cancel, out m_curves);
      double deviation = MeasureDeviation(m_yardstick, m_working);

      double score = Score(m_state, Before, m_originally_closed, deviation, m_budget);

      // A deviation up to 0.01% over the budget still passes. With a budget of 1, a round that
      // deviates 1.00005 is kept.
      if (deviation > m_budget * 1.0001)
      {
        // Too far from the input. Put it back as it was and say so in Note.
        m_working.Dispose();
        m_working = before;
        // Re-inspected so m_state and m_curves describe the restored mesh that the next alignment
        // searches around.
        m_state = Inspect(m_working, m_tolerance, cancel, out m_curves);
        DisposeAll(fragments);

        Note = string.Format(System.Globalization.CultureInfo.CurrentCulture,
          Rhino.UI.Localization.LocalizeString("A repair round moved the surface {0:G4} units, more than the {1:G4} unit budget. It was undone.", 73), deviation, m_budget);
        return false;
      }

      before.Dispose();

      // Only a strict improvement becomes the best, and only then does the session take over the
      // split-off pieces.
      if (score < m_best_score)
      {
        if (m_best != null)
          m_best.Dispose();

        m_best = m_working.DuplicateMesh();
        m_best_state = m_state;
        m_best_curves = m_curves;
        m_best_deviation = deviation;
        m_best_score = score;
        m_fragments.AddRange(fragments);
      }
      else
      {
        DisposeAll(fragments);
      }

      Publish();

      // Stalled means nothing at all changed. A round that changed the mesh without beating the
      // best score still lets the loop go on.
      if (!changed)
      {
        Stalled = true;
        Note = Rhino.UI.Localization.LocalizeString("The repair stopped making progress. Try Loosen, or a larger MaxDistance.", 74);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Fills small holes in the best result, if settings allow. Tries holes away from the
    /// original boundary first, then, for a closed input, every open edge loop.
    /// </summary>
    private void FillStage(CancellationToken cancel)
    {
      // Nothing to do if the best result is already closed.
      if (!m_settings.FillHoles || m_best_state.Closed || cancel.IsCancellationRequested)
        return;

      double max_hole = m_settings.MaxHoleSize > 0d ? m_settings.MaxHoleSize : AutomaticHoleSize(m_yardstick, m_tolerance);

      // Pass 1: small holes, skipping those that mostly run along the input's own boundary.
      int boundary_count;
      // Built from the untouched input, so the input's own perimeter can be told apart from holes
      // the rounds opened.
      RTree original_boundary = NakedEdgeTree(m_yardstick, out boundary_count);
      try
      {
        Mesh filled = m_best.DuplicateMesh();
        // The budget doubles as the proximity: an edge whose midpoint lies within it of an input
        // naked-edge midpoint counts as running along the input's boundary.
        int n = FillSmallHoles(filled, original_boundary, boundary_count, max_hole, m_budget);
        if (n > 0)
        {
          filled.Compact();
          filled.UnifyNormals();
          filled.RebuildNormals();
          if (Accept(filled, cancel))
            HolesFilled += n;
          else
            filled.Dispose();
        }
        else
          filled.Dispose();
      }
      finally
      {
        if (original_boundary != null)
          original_boundary.Dispose();
      }

      // Pass 2: Mesh.FillHoles for holes the repair created. Only if the input was closed,
      // since FillHoles over every open edge would seal an open input's perimeter too.
      if (m_originally_closed && !m_best_state.Closed && !cancel.IsCancellationRequested)
      {
        Mesh filled = m_best.DuplicateMesh();
        // Read before Accept replaces m_best_state. The count goes up by one however many loops
        // FillHoles sealed, and only if naked edges actually dropped.
        int before_naked = m_best_state.NakedEdges;
        if (filled.FillHoles())
        {
          filled.Compact();
          filled.UnifyNormals();
          filled.RebuildNormals();
          if (Accept(filled, cancel))
          {
            if (before_naked > m_best_state.NakedEdges)
              HolesFilled++;
          }
          else
            filled.Dispose();
        }
        else
          filled.Dispose();
      }
    }

    /// <summary>
    /// Applies a candidate mesh if it scores at least as well as the current best. Returns
    /// true if it was accepted. Used by the repair stages, where in-pipeline drift cannot
    /// cause a budget rejection but a genuine regression should still be refused.
    /// </summary>
    private bool Accept(Mesh candidate, CancellationToken cancel)
    {
      List<Polyline> tangles;
      MeshState state = Inspect(candidate, m_tolerance, cancel, out tangles);
      double deviation = MeasureDeviation(m_yardstick, candidate);
      double score = Score(state, Before, m_originally_closed, deviation, m_budget);

      // Ties are accepted here, unlike a round, which must score strictly lower. There is no
      // budget check. On refusal the caller still owns the candidate and disposes it.
      if (score > m_best_score)
        return false;

      if (m_best != null)
        m_best.Dispose();

      m_best = candidate;
      m_best_state = state;
      m_best_curves = tangles;
      m_best_deviation = deviation;
      m_best_score = score;
      return true;
    }

    /// <summary>
    /// Copies m_best over m_working so the next Advance continues from where this one
    /// finished, rather than re-running near the start.
    /// </summary>
    private void SyncWorkingToBest()
    {
      if (m_best == null)
        return;

      if (m_working != null)
        m_working.Dispose();

      m_working = m_best.DuplicateMesh();
      m_state = m_best_state;
      m_curves = m_best_curves;
    }

    /// <summary>
    /// Saves the current best state for undo. Bounded to MAX_HISTORY entries.
    /// </summary>
    private void PushHistory()
    {
      if (m_best == null)
        return;

      HistoryStep step = new HistoryStep
      {
        Mesh = m_best.DuplicateMesh(),
        State = m_best_state,
        Curves = m_best_curves,
        Score = m_best_score,
        Deviation = m_best_deviation,
        Budget = m_budget,
        SearchRadius = m_search_radius,
        AlignDistance = m_align_distance,
        Fragments = m_fragments.Count,
        Rounds = Rounds,
        Holes = HolesFilled,
        Note = Note
      };
      m_history.Add(step);

      while (m_history.Count > MAX_HISTORY)
      {
        m_history[0].Mesh.Dispose();
        m_history.RemoveAt(0);
      }
    }

    /// <summary>
    /// Restores the previous step. Returns false if there is nowhere to step back to.
    /// </summary>
    public bool StepBack()
    {
      if (m_history.Count == 0)
        return false;

      HistoryStep step = m_history[m_history.Count - 1];
      m_history.RemoveAt(m_history.Count - 1);

      if (m_best != null)
        m_best.Dispose();

      // The history mesh is handed over, not copied, which is why the entry is removed first.
      m_best = step.Mesh;
      m_best_state = step.State;
      m_best_curves = step.Curves;
      m_best_score = step.Score;
      m_best_deviation = step.Deviation;
      m_budget = step.Budget;
      m_search_radius = step.SearchRadius;
      m_align_distance = step.AlignDistance;
      Rounds = step.Rounds;
      HolesFilled = step.Holes;
      Note = step.Note;
      Stalled = false;

      // Discard fragments added for the increments being taken back
      for (int i = m_fragments.Count - 1; i >= step.Fragments; i--)
      {
        m_fragments[i].Dispose();
        m_fragments.RemoveAt(i);
      }

      SyncWorkingToBest();

      Publish();

      return true;
    }

    /// <summary>
    /// Changes the distance budget after Prepare, resetting the alignment distance, capping the
    /// search radius, and rescoring the start and the best result against the new budget.
    /// </summary>
    public void SetBudget(double budget)
    {
      // The negated test also rejects NaN.
      if (!(budget > 0d) || Before == null)
        return;

      m_budget = budget;
      m_align_distance = Math.Min(m_step, m_budget);
      // The search radius is capped at eight budgets so that a smaller budget also narrows the
      // search.
      m_search_radius = Math.Min(m_search_radius, m_budget * 8d);
      m_start_score = Score(Before, Before, m_originally_closed, 0d, m_budget);
      // Rescored so later rounds compare against a score built on the same budget.
      m_best_score = Score(m_best_state, Before, m_originally_closed, m_best_deviation, m_budget);
    }

    #endregion

    #region Align

    /// <summary>
    /// Aligns the vertices near the tangles and non-manifold edges of a mesh. The search radius
    /// widens until enough vertices are found, and the align distance grows up to the budget
    /// until something moves. A move that takes the selected vertices further than the budget
    /// from the yardstick is undone. Returns true if the mesh changed.
    /// </summary>
    private static bool AlignAroundDefects(Mesh mesh, Mesh yardstick, List<Polyline> tangles, double tolerance,
      ref double searchRadius, ref double alignDistance, double budget, double step)
    {
      // A clean mesh has no tangles and no non-manifold edges, so this is empty and the
      // whole thing is skipped.
      List<BoundingBox> regions = DefectRegions(mesh, tangles, tolerance);
      if (regions.Count == 0)
        return false;

      int vertex_count = mesh.Vertices.Count;
      if (vertex_count == 0)
        return false;

      RTree vertex_tree = new RTree();
      try
      {
        for (int i = 0; i < vertex_count; i++)
          vertex_tree.Insert(mesh.Vertices.Point3dAt(i), i);

        // At most twelve attempts, each either widening the search or growing the move. With step
        // 1, the radius passes 64 after eleven widenings (1.5^11 ≈ 86), so both limits end at
        // about the same point.
        for (int round = 0; round < 12; round++)
        {
          bool[] selected;
          int selected_count = SelectVertices(vertex_tree, regions, searchRadius, vertex_count, out selected);
          if (selected_count < 3)
          {
            // Too few vertices to work with: widen the search, up to 64 steps.
            double grown = searchRadius * 1.5;
            // searchRadius is a ref and persists across rounds, so a widened search is not
            // repeated from scratch.
            if (grown > step * 64d)
              return false;

            searchRadius = grown;
            continue;
          }

          // The smallest move first. The distance is what grows until it is enough.
          double distance = Math.Min(alignDistance, budget);

          // Positions are saved on every attempt, so the restore below undoes only this attempt.
          Point3d[] saved = new Point3d[vertex_count];
          for (int i = 0; i < vertex_count; i++)
            saved[i] = mesh.Vertices.Point3dAt(i);

          if (mesh.Vertices.Align(distance, true, selected) > 0)
          {
            // Keep the move if the selected vertices stay within budget of the yardstick;
            // otherwise put them back, as long as the vertex list still matches.
            if (WorstMove(mesh, yardstick, selected) <= budget)
              return true;

            // Positions are restored by index, which only lines up while the vertex count is
            // unchanged. If the count changed, the move is kept and reported as a change.
            if (mesh.Vertices.Count == vertex_count)
            {
              for (int i = 0; i < vertex_count; i++)
                mesh.Vertices.SetVertex(i, saved[i]);
              return false;
            }

            return true;
          }

          // Once the move has reached the budget and still nothing moved, growing it further is
          // not allowed.
          if (distance >= budget)
            return false;

          // alignDistance is a ref, so the grown distance carries into later rounds.
          alignDistance = Math.Min(alignDistance * 1.5, budget);
        }

        return false;
      }
      finally
      {
        vertex_tree.Dispose();
      }
    }

    #endregion

    #region SelfSplit

    /// <summary>
    /// Splits a mesh wherever it intersects itself and joins the pieces back into one mesh,
    /// keeping only the pieces outside the original shell when the input was closed. Returns
    /// null if nothing was split, the work was cancelled, or nothing is left.
    /// </summary>
    private static Mesh SelfSplitAndRebuild(Mesh mesh, double tolerance, bool originallyClosed, CancellationToken cancel)
    {
      // Null means the split failed. A single piece means nothing was split.
      Mesh[] pieces = mesh.SelfSplit(tolerance, false, false, null, cancel, null);
      if (pieces == null)
        return null;

      if (pieces.Length < 2)
      {
        for (int i = 0; i < pieces.Length; i++)
          pieces[i].Dispose();
        return null;
      }

      if (cancel.IsCancellationRequested)
      {
        for (int i = 0; i < pieces.Length; i++)
          pieces[i].Dispose();
        return null;
      }

      IEnumerable<Mesh> to_join = pieces;
      if (originallyClosed)
      {
        // On a closed input keep only the pieces on the outside, if there are any.
        List<Mesh> kept = new List<Mesh>();
        for (int i = 0; i < pieces.Length; i++)
        {
          // Pieces are tested against the mesh as it was before the split.
          if (IsOutsideShell(pieces[i], mesh))
            kept.Add(pieces[i]);
        }

        // If no piece votes outside, all pieces are joined rather than returning nothing.
        if (kept.Count > 0)
          to_join = kept;
      }

      Mesh joined = new Mesh();
      joined.Append(to_join);

      // Weld the seams where the pieces meet.
      joined.Vertices.CombineIdentical(true, true);
      joined.Compact();

      for (int i = 0; i < pieces.Length; i++)
        pieces[i].Dispose();

      // Null when nothing is left, so the caller keeps its working mesh.
      return joined.Faces.Count > 0 ? joined : null;
    }

    /// <summary>
    /// Decides whether a piece is outside the given closed shell by casting a ray outward along
    /// the normals of a sample of about eleven of its faces and counting how often each crosses
    /// the shell: an even count is a vote for outside. Ties count as outside.
    /// </summary>
    private static bool IsOutsideShell(Mesh piece, Mesh reference)
    {
      int faces = piece.Faces.Count;
      if (faces == 0)
        return false;

      BoundingBox box = reference.GetBoundingBox(true);
      double long_dim = box.Diagonal.Length * 2.0;
      // A reference with no extent cannot be tested, so the piece counts as outside.
      if (long_dim <= 0d)
        return true;

      if (piece.FaceNormals.Count != faces)
        piece.FaceNormals.ComputeFaceNormals();

      // Example: 100 faces gives stride 9, so faces 0, 9, …, 99 are sampled, twelve in all.
      int samples = Math.Min(11, faces);
      int stride = Math.Max(1, faces / samples);
      int outside = 0;
      int inside = 0;
      for (int i = 0; i < faces; i += stride)
      {
        Point3d centre = piece.Faces.GetFaceCenter(i);
        Vector3d normal = new Vector3d(piece.FaceNormals[i]);
        // Faces with zero-length normals get no vote. If every sample is skipped, 0 ≥ 0 counts as
        // outside.
        if (!normal.Unitize())
          continue;

        // The start is nudged off the face by a millionth of the diagonal so the ray does not
        // count the surface it starts on.
        Point3d origin = centre + normal * (box.Diagonal.Length * 1e-6);
        // Twice the diagonal is long enough to leave the reference's box from any point inside it.
        Line ray = new Line(origin, origin + normal * long_dim);
        Point3d[] hits = Intersection.MeshLine(reference, ray);

        if (hits is null || hits.Length % 2 == 0)
          outside++;
        else
          inside++;
      }

      return outside >= inside;
    }

    /// <summary>
    /// Splits off the disjoint pieces of a mesh, then its non-manifold pieces, keeping the
    /// largest each time and setting the rest aside in removed. Returns whether a split happened.
    /// </summary>
    private static bool TellApart(ref Mesh mesh, List<Mesh> removed)
    {
      bool changed = false;

      // The non-manifold split then works on the largest disjoint piece only.
      changed |= KeepLargest(ref mesh, mesh.SplitDisjointPieces(), removed);
      changed |= KeepLargest(ref mesh, mesh.SplitNon2Manifolds(), removed);
      return changed;
    }

    /// <summary>
    /// Replaces mesh with the largest of the pieces by area and adds the others to removed.
    /// With fewer than two pieces the pieces are disposed and false is returned.
    /// </summary>
    private static bool KeepLargest(ref Mesh mesh, Mesh[] pieces, List<Mesh> removed)
    {
      if (pieces is null || pieces.Length < 2)
      {
        if (pieces != null)
        {
          for (int i = 0; i < pieces.Length; i++)
            pieces[i].Dispose();
        }
        return false;
      }

      int biggest = 0;
      // Starting below zero means a piece is picked even when every area is zero or could not be
      // computed. On equal areas the first piece wins.
      double biggest_area = double.NegativeInfinity;
      for (int i = 0; i < pieces.Length; i++)
      {
        double area = 0d;
        using (AreaMassProperties mass = AreaMassProperties.Compute(pieces[i], true, false, false, false))
        {
          if (mass != null)
            area = mass.Area;
        }

        if (area > biggest_area)
        {
          biggest_area = area;
          biggest = i;
        }
      }

      // The caller's mesh is disposed and the reference replaced with the largest piece.
      mesh.Dispose();
      mesh = pieces[biggest];
      for (int i = 0; i < pieces.Length; i++)
      {
        if (i != biggest)
          removed.Add(pieces[i]);
      }

      return true;
    }

    #endregion

    #region Fill holes

    /// <summary>
    /// Fills the small holes of a mesh one at a time, smallest first, for at most 200 attempts.
    /// A hole that fails to fill is passed over by looking only at bigger ones next time.
    /// Returns the number of holes filled.
    /// </summary>
    private static int FillSmallHoles(Mesh mesh, RTree originalBoundary, int boundaryCount, double maxSize, double proximity)
    {
      if (maxSize <= 0)
        return 0;

      int filled = 0;
      int stop = 0;
      // -1 means no lower limit. After a failed fill the limit becomes that hole's size, so the
      // next search only finds strictly bigger holes.
      double advance = -1.0;
      while (stop++ < 200)
      {
        double size;
        int edge = FindSmallHoleEdge(mesh, originalBoundary, boundaryCount, maxSize, proximity, advance, out size);
        if (edge < 0)
          break;

        if (mesh.FillHole(edge))
        {
          // The fill changed the topology, so it is dropped before the next search reads
          // TopologyEdges.
          mesh.DestroyTopology();
          filled++;
          // A successful fill can change every hole, so the search starts again from the smallest.
          advance = -1.0;
        }
        else
          advance = size;
      }

      return filled;
    }

    /// <summary>
    /// Finds the smallest hole whose size is above minSize and at most maxSize, and that does
    /// not mostly run along the original boundary. Returns one of its naked edges, or -1.
    /// </summary>
    private static int FindSmallHoleEdge(Mesh mesh, RTree originalBoundary, int boundaryCount, double maxSize, double proximity, double minSize, out double holeSize)
    {
      holeSize = 0;

      MeshTopologyEdgeList edges = mesh.TopologyEdges;
      int count = edges.Count;

      List<int> nakedEdges = new List<int>();
      for (int i = 0; i < count; i++)
      {
        if (edges.GetConnectedFaces(i).Length == 1)
          nakedEdges.Add(i);
      }

      // A hole needs at least three naked edges.
      if (nakedEdges.Count < 3)
        return -1;

      Dictionary<int, List<int>> byVertex = new Dictionary<int, List<int>>();
      for (int i = 0; i < nakedEdges.Count; i++)
      {
        IndexPair vertices = edges.GetTopologyVertices(nakedEdges[i]);
        AddNakedEdge(byVertex, vertices.I, nakedEdges[i]);
        AddNakedEdge(byVertex, vertices.J, nakedEdges[i]);
      }

      HashSet<int> seen = new HashSet<int>();
      Stack<int> stack = new Stack<int>();
      int best = -1;
      double best_size = double.MaxValue;

      // Naked edges that share a topology vertex are flood-filled into one group, and each group
      // is treated as one hole. Its size is the diagonal of its edges' bounding box.
      for (int i = 0; i < nakedEdges.Count; i++)
      {
        int start = nakedEdges[i];
        if (seen.Contains(start))
          continue;

        seen.Add(start);
        stack.Clear();
        stack.Push(start);

        BoundingBox box = BoundingBox.Empty;
        int found = 0;
        int overlapping = 0;

        while (stack.Count > 0)
        {
          int edge = stack.Pop();
          found++;

          Line line = edges.EdgeLine(edge);
          box.Union(line.From);
          box.Union(line.To);

          if (boundaryCount > 0)
          {
            // Count the edges lying near the original boundary.
            bool fell = false;
            // Only presence matters: any input naked-edge midpoint within the proximity marks this
            // edge.
            Sphere match = new Sphere(line.PointAt(0.5), proximity);
            originalBoundary.Search(match, (sender, args) => { fell = true; });

            if (fell)
              overlapping++;
          }

          IndexPair vertices = edges.GetTopologyVertices(edge);
          PushNakedNeighbours(byVertex, vertices.I, stack, seen);
          PushNakedNeighbours(byVertex, vertices.J, stack, seen);
        }

        if (found < 3 || !box.IsValid)
          continue;

        double size = box.Diagonal.Length;
        if (size > maxSize || size <= minSize) // too big, or no bigger than one that failed to fill
          continue;

        // Skip holes that mostly follow the original boundary, and keep the smallest.
        if (overlapping * 2 > found || size >= best_size)
          continue;

        best_size = size;
        best = start;
      }

      if (best >= 0)
        holeSize = best_size;

      return best;
    }

    private static void AddNakedEdge(Dictionary<int, List<int>> byVertex, int vertex, int edge)
    {
      List<int> edges;
      if (!byVertex.TryGetValue(vertex, out edges))
      {
        edges = new List<int>(2);
        byVertex.Add(vertex, edges);
      }
      edges.Add(edge);
    }

    private static void PushNakedNeighbours(Dictionary<int, List<int>> byVertex, int vertex, Stack<int> stack, HashSet<int> seen)
    {
      List<int> edges;
      if (!byVertex.TryGetValue(vertex, out edges))
        return;

      for (int i = 0; i < edges.Count; i++)
      {
        int candidate = edges[i];
        if (seen.Add(candidate))
          stack.Push(candidate);
      }
    }

    /// <summary>
    /// One entry per naked edge in the mesh at hand, keyed by where the edge sits, so that
    /// the filling stage can tell its own holes from the input's.
    /// </summary>
    private static RTree NakedEdgeTree(Mesh mesh, out int count)
    {
      RTree tree = new RTree();
      count = 0;

      MeshTopologyEdgeList edges = mesh.TopologyEdges;
      int edge_count = edges.Count;
      for (int i = 0; i < edge_count; i++)
      {
        if (edges.GetConnectedFaces(i).Length != 1)
          continue;

        // The ids are running counts, not edge indices. Only whether a search hits anything is
        // used.
        tree.Insert(edges.EdgeLine(i).PointAt(0.5), count);
        count++;
      }

      return tree;
    }

    #endregion

    #region Inspect / Score / Measure

    /// <summary>
    /// Reports the faults a mesh still has, and the intersection curves that show where the
    /// tangles are.
    /// </summary>
    private static MeshState Inspect(Mesh mesh, double tolerance, CancellationToken cancel, out List<Polyline> tangles)
    {
      tangles = new List<Polyline>();

      MeshState state = new MeshState();
      state.Faces = mesh.Faces.Count;
      state.Pieces = mesh.DisjointMeshCount;
      state.Closed = mesh.IsClosed;

      // A naked edge belongs to one face and a non-manifold one to several, so both
      // numbers fall out of the topology.
      MeshTopologyEdgeList edges = mesh.TopologyEdges;
      int edge_count = edges.Count;
      for (int i = 0; i < edge_count; i++)
      {
        // One connected face makes an edge naked. More than two makes it non-manifold.
        int faces = edges.GetConnectedFaces(i).Length;
        if (faces == 1)
          state.NakedEdges++;
        else if (faces > 2)
          state.NonManifoldEdges++;
      }

      // Self-intersection and overlap curves show where the tangles are.
      Polyline[] self;
      Polyline[] other;
      Mesh joined;
      bool reliable = mesh.GetSelfIntersections(tolerance, out self, true, out other, false, out joined, null, cancel, null);
      state.Reliable = reliable;
      if (self != null)
        tangles.AddRange(self);
      if (other != null)
        tangles.AddRange(other);

      // Counts polylines, not their length, so one long curve and one short curve weigh the same.
      state.Tangles = tangles.Count;

      // Volume only means something for a closed mesh.
      if (state.Closed)
      {
        using (VolumeMassProperties mass = VolumeMassProperties.Compute(mesh, true, false, false, false))
        {
          if (mass != null)
            state.Volume = mass.Volume;
        }
      }

      return state;
    }

    /// <summary>
    /// What the rounds are trying to reduce; higher is worse. Tangles dominate, then
    /// non-manifold edges; naked edges count only if the input was closed. Lost faces, volume
    /// change and deviation relative to the budget add smaller penalties.
    /// </summary>
    private static double Score(MeshState state, MeshState before, bool originallyClosed,
      double deviation, double budget)
    {
      double score = 0d;

      // Example: 2 tangles and 1 non-manifold edge on a closed input with no naked edges give
      // 2100. Deviation at half the budget adds 5.
      score += W_TANGLE * state.Tangles;
      score += W_NON_MANIFOLD * state.NonManifoldEdges;

      if (originallyClosed)
        score += W_NAKED * state.NakedEdges;

      score += W_PIECE * Math.Max(0, state.Pieces - 1);

      if (before.Faces > 0)
      {
        // Only the shortfall is a fault by itself. A split sheds faces.
        double lost = (double)(before.Faces - state.Faces) / before.Faces;
        if (lost > 0)
          score += W_LOST_FACES * lost;
      }

      // An open input has no volume recorded, so this term is zero for it.
      double volume = Math.Abs(before.Volume);
      if (volume > RhinoMath.ZeroTolerance)
        score += W_VOLUME * Math.Abs(Math.Abs(state.Volume) - volume) / volume;

      if (budget > 0d)
        score += W_DEVIATION * (deviation / budget);

      return score;
    }

    /// <summary>
    /// Worst distance from a vertex of <paramref name="result"/> to the nearest point of
    /// <paramref name="yardstick"/>, in model units. At most about 20000 vertices are sampled.
    /// </summary>
    private static double MeasureDeviation(Mesh yardstick, Mesh result)
    {
      double deviation = 0d;
      int count = result.Vertices.Count;
      if (count == 0)
        return 0d;

      // Example: 50000 vertices gives stride 2, so 25000 vertices are checked.
      int stride = count > 20000 ? count / 20000 : 1;
      for (int i = 0; i < count; i += stride)
      {
        Point3d vertex = result.Vertices.Point3dAt(i);
        Point3d close = yardstick.ClosestPoint(vertex);
        if (!close.IsValid)
          continue;

        double distance = vertex.DistanceTo(close);
        if (distance > deviation)
          deviation = distance;
      }

      return deviation;
    }

    /// <summary>
    /// Greatest measured distance of any vertex selected for the last alignment from its
    /// nearest point on the input. Zero if nothing was selected.
    /// </summary>
    private static double WorstMove(Mesh mesh, Mesh yardstick, bool[] selected)
    {
      double worst = 0d;
      int count = Math.Min(selected.Length, mesh.Vertices.Count);
      for (int i = 0; i < count; i++)
      {
        if (!selected[i])
          continue;

        Point3d vertex = mesh.Vertices.Point3dAt(i);
        Point3d close = yardstick.ClosestPoint(vertex);
        if (!close.IsValid)
          continue;

        double distance = vertex.DistanceTo(close);
        if (distance > worst)
          worst = distance;
      }

      return worst;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Sends the best result to the conduit, if there is one.
    /// </summary>
    private void Publish()
    {
      UntangleConduit conduit = Conduit;
      if (conduit == null || m_best == null)
        return;

      // The conduit gets its own duplicate, so disposing m_best later does not touch what it
      // shows. The curve list is passed as is.
      conduit.Publish(Index, m_best.DuplicateMesh(), m_best_curves);
    }

    private static void DisposeAll(List<Mesh> meshes)
    {
      for (int i = 0; i < meshes.Count; i++)
        meshes[i].Dispose();
    }

    /// <summary>
    /// Resolution across the yardstick, from its smallest edges and its extent. The
    /// budget is four times that, or a thousandth of the diagonal if there are no edges.
    /// </summary>
    private static double AutomaticBudget(Mesh mesh, double tolerance)
    {
      // Scale comes from the smallest edges, not the average: the average can be several
      // times any actual geometry's.
      double small_edge = FindSmallEdge(mesh, 0.01);
      double diagonal = mesh.GetBoundingBox(true).Diagonal.Length;

      // Example: a small edge of 0.5 gives a budget of 2. With a tolerance of 0.01 the floor is
      // 0.1, and a diagonal of 100 caps it at 1, so the budget is 1.
      double budget = small_edge > 0d ? small_edge * 4d : diagonal * 0.001;
      double floor = Math.Max(tolerance * 10d, RhinoMath.ZeroTolerance);
      if (budget < floor)
        budget = floor;

      // A degenerate input (one giant triangle) would otherwise get a budget big enough to
      // wander across half the scene. Cap at a fraction of the diagonal.
      double cap = diagonal * 0.01;
      if (cap > 0d && budget > cap)
        budget = cap;

      return budget;
    }

    private static double AutomaticHoleSize(Mesh mesh, double tolerance)
    {
      // Twice the automatic budget, capped at two hundredths of the diagonal.
      double size = AutomaticBudget(mesh, tolerance) * 2.0;
      double diagonal = mesh.GetBoundingBox(true).Diagonal.Length;
      if (diagonal > 0d && size > diagonal * 0.02)
        size = diagonal * 0.02;

      return size;
    }

    /// <summary>
    /// Edge length at the given fraction of the sorted edge lengths, skipping zero-length
    /// edges, in model units. Zero for a mesh without edges.
    /// </summary>
    private static double FindSmallEdge(Mesh mesh, double fraction)
    {
      MeshTopologyEdgeList edges = mesh.TopologyEdges;
      int count = edges.Count;
      if (count == 0)
        return 0d;

      List<double> lengths = new List<double>(count);
      for (int i = 0; i < count; i++)
        lengths.Add(edges.EdgeLine(i).Length);

      lengths.Sort();

      // Example: 250 edges at 0.01 gives index 2, the third shortest. Below 100 edges it is the
      // shortest.
      int index = (int)(count * fraction);
      if (index < 0)
        index = 0;
      if (index >= count)
        index = count - 1;

      double value = lengths[index];

      // Degenerate edges can be exactly zero, and zero would make the budget zero and the
      // alignment do nothing, silently.
      while (value <= RhinoMath.ZeroTolerance && index < count - 1)
        value = lengths[++index];

      return value;
    }

    /// <summary>
    /// Where to look. Tangles are the first thing wrong; non-manifold edges are the second
    /// and have no curve of their own, so their bbox stands in. Each box is inflated by the
    /// tolerance, because a bbox with no volume is no help to a search.
    /// </summary>
    private static List<BoundingBox> DefectRegions(Mesh mesh, List<Polyline> tangles, double tolerance)
    {
      List<BoundingBox> regions = new List<BoundingBox>();

      if (tangles != null)
      {
        for (int i = 0; i < tangles.Count; i++)
        {
          BoundingBox box = tangles[i].BoundingBox;
          if (!box.IsValid)
            continue;

          // Each tangle box grows by half its own diagonal plus the tolerance. A box with diagonal
          // 2 and tolerance 0.01 grows by 1.01 on every side.
          box.Inflate(tolerance + box.Diagonal.Length * 0.5);
          regions.Add(box);
        }
      }

      MeshTopologyEdgeList edges = mesh.TopologyEdges;
      int count = edges.Count;
      for (int i = 0; i < count; i++)
      {
        if (edges.GetConnectedFaces(i).Length <= 2)
          continue;

        BoundingBox box = edges.EdgeLine(i).BoundingBox;
        box.Inflate(tolerance); // tolerance is all there is
        regions.Add(box);
      }

      return regions;
    }

    /// <summary>
    /// Marks every vertex within searchRadius of a region and counts them. A bool per vertex
    /// keeps a vertex that sits in several regions from being counted twice.
    /// </summary>
    private static int SelectVertices(RTree vertexTree, List<BoundingBox> regions, double searchRadius,
      int vertexCount, out bool[] selected)
    {
      bool[] marked = new bool[vertexCount];
      int count = 0;

      for (int i = 0; i < regions.Count; i++)
      {
        BoundingBox box = regions[i];
        if (!box.IsValid)
          continue;

        box.Inflate(searchRadius);

        vertexTree.Search(box, delegate(object sender, RTreeEventArgs args)
        {
          int index = args.Id;
          // Ids outside the vertex range are ignored, and a vertex already marked by another
          // region is not counted again.
          if (index < 0 || index >= marked.Length || marked[index])
            return;

          marked[index] = true;
          count++;
        });
      }

      selected = marked;
      return count;
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
      if (m_yardstick != null)
        m_yardstick.Dispose();

      if (m_working != null)
        m_working.Dispose();

      if (m_best != null)
        m_best.Dispose();

      for (int i = 0; i < m_fragments.Count; i++)
        m_fragments[i].Dispose();
      m_fragments.Clear();

      // History meshes are owned by the session and are only freed here or when trimmed or stepped
      // back to.
      for (int i = 0; i < m_history.Count; i++)
        m_history[i].Mesh.Dispose();
      m_history.Clear();
    }

    #endregion

    #region Internal types and constants

    private class HistoryStep
    {
      public Mesh Mesh;
      public MeshState State;
      public List<Polyline> Curves;
      public double Score;
      public double Deviation;
      public double Budget;
      public double SearchRadius;
      public double AlignDistance;
      public int Fragments;
      public int Rounds;
      public int Holes;
      public string Note;
    }

    /// <summary>
    /// A single tangle outweighs nine non-manifold edges, and one non-manifold edge outweighs nine
    /// naked edges.
    /// </summary>
    private const double W_TANGLE = 1000d;
    private const double W_NON_MANIFOLD = 100d;
    private const double W_NAKED = 10d;
    private const double W_PIECE = 25d;
    private const double W_LOST_FACES = 50d;
    private const double W_VOLUME = 50d;
    private const double W_DEVIATION = 10d;

    /// <summary>
    /// Beyond this, the oldest entry and its mesh are dropped, so StepBack can go back at most
    /// sixteen Advance calls.
    /// </summary>
    private const int MAX_HISTORY = 16;

    #endregion

    #region Fields

    private readonly UntangleSettings m_settings;
    private readonly double m_tolerance;
    private readonly bool m_originally_closed;
    private readonly Mesh m_yardstick;

    private Mesh m_working;
    private MeshState m_state;
    private List<Polyline> m_curves;

    private Mesh m_best;
    private MeshState m_best_state;
    private List<Polyline> m_best_curves;
    private double m_best_score;
    private double m_best_deviation;

    private double m_start_score;
    private double m_budget;
    private double m_step;
    private double m_search_radius;
    private double m_align_distance;

    private readonly List<Mesh> m_fragments = new List<Mesh>();
    private readonly List<HistoryStep> m_history = new List<HistoryStep>();

    #endregion
  }
}
