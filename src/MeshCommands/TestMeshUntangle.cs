/*
 * A command that repairs tangled meshes. RunCommand reads the saved options, lets the user pick
 * meshes and change options, then builds one UntangleSession per mesh and runs them on background
 * tasks through RunSessions, under a shared cancel token and progress display. When the Preview or
 * Interactive option is on, an UntangleConduit is handed to every session and draws their meshes
 * and tangle curves from slots indexed by session number. InteractiveLoop may then rerun the
 * sessions with a changed distance budget or step them back. Commit is the only step that writes
 * to the document. A finally block disposes the conduit and the sessions on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Drawing = System.Drawing;

namespace MeshCommands
{
  /// <summary>
  /// Draws the meshes and the remaining tangles that the untangle sessions
  /// publish while they are at work.
  /// </summary>
  class UntangleConduit : DisplayConduit, IDisposable
  {
    /// <summary>
    /// Holds one slot per session index. A slot stays null until something is published into it,
    /// and the draw callbacks read it without locks.
    /// </summary>
    readonly Mesh[] m_meshes;
    /// <summary>
    /// Holds the tangle curves paired with the mesh in the same slot; a null list means no tangles
    /// are drawn for that slot.
    /// </summary>
    readonly List<Polyline>[] m_curves;
    /// <summary>
    /// One material is shared by every slot for shaded drawing and is released in Dispose.
    /// </summary>
    readonly DisplayMaterial m_material = new DisplayMaterial(Drawing.Color.Beige);

    /// <summary>
    /// The count fixes the number of slots, which is normally the number of sessions.
    /// </summary>
    public UntangleConduit(int count)
    {
      m_meshes = new Mesh[count];
      m_curves = new List<Polyline>[count];
    }

    /// <summary>
    /// Both are written before anything is drawn, and the mesh is written last,
    /// so whatever is drawn is always a mesh and the tangles of that same mesh.
    /// </summary>
    public void Publish(int index, Mesh mesh, List<Polyline> curves)
    {
      // An index outside the slots is dropped silently rather than thrown on; with a count of 3,
      // both -1 and 3 are ignored.
      if (index < 0 || index >= m_meshes.Length)
        return;

      Volatile.Write(ref m_curves[index], curves);
      Volatile.Write(ref m_meshes[index], mesh);
    }

    /// <summary>
    /// Grows the view's box by every published mesh so that the preview is not clipped; empty slots
    /// add nothing.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
      for (int i = 0; i < m_meshes.Length; i++)
      {
        // The slot is read once into a local so that the null check and the use see the same
        // reference, even if Publish replaces it in between.
        Mesh mesh = Volatile.Read(ref m_meshes[i]);
        if (mesh != null)
          e.IncludeBoundingBox(mesh.GetBoundingBox(true));
      }

      base.CalculateBoundingBox(e);
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
      for (int i = 0; i < m_meshes.Length; i++)
      {
        Mesh mesh = Volatile.Read(ref m_meshes[i]);
        if (mesh == null)
          continue;

        // Drawing in PostDrawObjects puts the preview on top of the document's own objects.
        e.Display.DrawMeshShaded(mesh, m_material);
        // Wires are drawn only for meshes under 50000 faces; a 60000-face mesh is shown shaded
        // only.
        if (mesh.Faces.Count < 50000)
          e.Display.DrawMeshWires(mesh, Drawing.Color.Black);

        List<Polyline> curves = Volatile.Read(ref m_curves[i]);
        if (curves != null)
        {
          for (int j = 0; j < curves.Count; j++)
          {
            Polyline curve = curves[j];
            // A polyline needs at least two points to form a segment, so nulls and single points
            // are skipped.
            if (curve is not null && curve.Count > 1)
              e.Display.DrawPolyline(curve, Drawing.Color.Red, 3);
          }
        }
      }

      base.PostDrawObjects(e);
    }

    /// <summary>
    /// Each slot is swapped to null atomically, so each mesh is disposed once and the slot reads as
    /// empty afterwards. RunCommand disables the conduit before calling this.
    /// </summary>
    public void Dispose()
    {
      for (int i = 0; i < m_meshes.Length; i++)
      {
        Mesh mesh = Interlocked.Exchange(ref m_meshes[i], null);
        if (mesh != null)
          mesh.Dispose();
      }

      m_material.Dispose();
    }
  }

  /// <summary>
  /// Selects meshes, repairs each one in its own session and commits the results. The KEY_
  /// constants name the stored options.
  /// </summary>
  [CommandStyle(Style.Hidden)]
  public class TestMeshUntangleCommand : Command
  {
    /// <summary>
    /// ReadSettings and WriteSettings must use the same key for a value to carry over to the next
    /// run.
    /// </summary>
    const string KEY_MAX_DISTANCE = "MeshUntangle.MaxDistance";
    const string KEY_ITERATIONS = "MeshUntangle.MaxIterations";
    const string KEY_SELF_SPLIT = "MeshUntangle.UseSelfSplit";
    const string KEY_FILL_HOLES = "MeshUntangle.FillHoles";
    const string KEY_MAX_HOLE_SIZE = "MeshUntangle.MaxHoleSize";
    const string KEY_KEEP_FRAGMENTS = "MeshUntangle.KeepFragments";
    const string KEY_DELETE_INPUT = "MeshUntangle.DeleteInput";
    const string KEY_MARK_REMAINING = "MeshUntangle.MarkRemaining";
    const string KEY_PREVIEW = "MeshUntangle.Preview";
    const string KEY_INTERACTIVE = "MeshUntangle.Interactive";

    public override string EnglishName
    {
      get { return "TestMeshUntangle"; }
    }

    /// <summary>
    /// Settings are saved only after the input succeeds, so a cancelled prompt does not overwrite
    /// the values used last time.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      UntangleSettings settings = ReadSettings();

      ObjRef[] references;
      Result rc = GetInput(doc, settings, out references);
      if (rc != Result.Success)
        return rc;

      WriteSettings(settings);
      // Tolerance is not among the stored keys; it is taken from the document on each run.
      settings.Tolerance = doc.GetAdmendedTolerance();
      
      List<Mesh> meshes = new List<Mesh>();
      List<ObjRef> meshReferences = new List<ObjRef>();
      // References whose mesh is null or has no faces are dropped. meshReferences stays parallel
      // to meshes, so Commit can find a session's object by its Index.
      for (int i = 0; i < references.Length; i++)
      {
        Mesh mesh = references[i].Mesh();
        if (mesh is not null && mesh.Faces.Count > 0)
        {
          meshes.Add(mesh);
          meshReferences.Add(references[i]);
        }
      }

      // If every selected mesh is empty, the command ends with Nothing before any session is
      // created.
      if (meshes.Count == 0)
      {
        RhinoApp.WriteLine(Localization.LocalizeString("No mesh with faces was selected.", 75));
        return Result.Nothing;
      }

      // The loop runs only when the option is on and the command runs interactively; a scripted
      // run commits right after the first pass.
      bool interactive = settings.Interactive && mode == RunMode.Interactive;

      // One session per mesh. None of them is shared with another, so the
      // repairs can run at the same time on a machine with more than one
      // processor, and their progress is what the command reports.
      List<UntangleSession> sessions = new List<UntangleSession>();
      // The index i ties each session to its reference in meshReferences and to its slot in the
      // conduit.
      for (int i = 0; i < meshes.Count; i++)
        sessions.Add(new UntangleSession(meshes[i], settings, i));

      UntangleConduit conduit = null;
      // Interactive mode needs the conduit even when Preview is No, so that the user can see each
      // result between prompts.
      if (settings.Preview || interactive)
      {
        conduit = new UntangleConduit(sessions.Count);
        conduit.Enabled = true;
        for (int i = 0; i < sessions.Count; i++)
          sessions[i].Conduit = conduit;
      }

      try
      {
        // The first pass calls Prepare and then up to MaxIterations rounds of Advance. A false
        // result means the user stopped it, and the document is left untouched.
        if (!RunSessions(doc, sessions, (session, cancel, progress) =>
        {
          session.Prepare(cancel);
          session.Advance(settings.MaxIterations, cancel, progress);
        }))
        {
          RhinoApp.WriteLine(Localization.LocalizeString(
            "Untangle was stopped. Nothing was changed.", 76));
          return Result.Cancel;
        }

        if (interactive)
        {
          rc = InteractiveLoop(doc, settings, sessions);
          if (rc != Result.Success)
          {
            RhinoApp.WriteLine(Localization.LocalizeString(
              "Untangle was stopped. Nothing was changed.", 77));
            return rc;
          }
          // Saved again because the MaxDistance option in the loop can change
          // settings.MaxDistance.
          WriteSettings(settings);
        }

        return Commit(doc, settings, meshReferences, sessions);
      }
      finally
      {
        // The conduit is disabled before it is disposed so that no redraw uses its meshes. This
        // runs on cancel, on exceptions and on success alike.
        if (conduit is not null)
        {
          conduit.Enabled = false;
          conduit.Dispose();
        }
        for (int i = 0; i < sessions.Count; i++)
          sessions[i].Dispose();

        // The redraw clears the preview from the views.
        doc.Views.Redraw();
      }
    }

    /// <summary>
    /// With nothing stored, MaxDistance and MaxHoleSize are 0, which the prompts describe as
    /// letting the command choose. MaxRounds is 12, KeepRemovedShells is off and every other toggle
    /// is on.
    /// </summary>
    UntangleSettings ReadSettings()
    {
      UntangleSettings settings = new UntangleSettings();
      settings.MaxDistance = Settings.GetDouble(KEY_MAX_DISTANCE, 0.0);
      settings.MaxIterations = Settings.GetInteger(KEY_ITERATIONS, 12);
      settings.UseSelfSplit = Settings.GetBool(KEY_SELF_SPLIT, true);
      settings.FillHoles = Settings.GetBool(KEY_FILL_HOLES, true);
      settings.MaxHoleSize = Settings.GetDouble(KEY_MAX_HOLE_SIZE, 0.0);
      settings.KeepFragments = Settings.GetBool(KEY_KEEP_FRAGMENTS, false);
      settings.DeleteInput = Settings.GetBool(KEY_DELETE_INPUT, true);
      settings.MarkRemaining = Settings.GetBool(KEY_MARK_REMAINING, true);
      settings.Preview = Settings.GetBool(KEY_PREVIEW, true);
      settings.Interactive = Settings.GetBool(KEY_INTERACTIVE, true);
      return settings;
    }

    void WriteSettings(UntangleSettings settings)
    {
      Settings.SetDouble(KEY_MAX_DISTANCE, settings.MaxDistance);
      Settings.SetInteger(KEY_ITERATIONS, settings.MaxIterations);
      Settings.SetBool(KEY_SELF_SPLIT, settings.UseSelfSplit);
      Settings.SetBool(KEY_FILL_HOLES, settings.FillHoles);
      Settings.SetDouble(KEY_MAX_HOLE_SIZE, settings.MaxHoleSize);
      Settings.SetBool(KEY_KEEP_FRAGMENTS, settings.KeepFragments);
      Settings.SetBool(KEY_DELETE_INPUT, settings.DeleteInput);
      Settings.SetBool(KEY_MARK_REMAINING, settings.MarkRemaining);
      Settings.SetBool(KEY_PREVIEW, settings.Preview);
      Settings.SetBool(KEY_INTERACTIVE, settings.Interactive);
    }

    /// <summary>
    /// Each option is seeded from settings and copied back after the prompt. Its result is Success
    /// only if at least one object was picked.
    /// </summary>
    static Result GetInput(RhinoDoc doc, UntangleSettings settings, out ObjRef[] references)
    {
      /// <summary>
      /// The answers are read off the command itself, so each of the settings
      /// can be changed without leaving it. The values that were last used
      /// are kept, and the next session opens with them.
      /// </summary>
      OptionDouble maxDistance = new OptionDouble(settings.MaxDistance, 0, 1E+12);
      // Rounds are limited to 1 through 200, and the distance options to 0 through 1E+12.
      OptionInteger iterations = new OptionInteger(settings.MaxIterations, 1, 200);
      // OptionToggle takes the false label first, so "No" maps to false and "Yes" to true.
      OptionToggle selfSplit = new OptionToggle(
        settings.UseSelfSplit, Localization.LocalizeCommandOptionValue("No", 118), Localization.LocalizeCommandOptionValue("Yes", 119));
      OptionToggle fillHoles = new OptionToggle(
        settings.FillHoles, Localization.LocalizeCommandOptionValue("No", 120), Localization.LocalizeCommandOptionValue("Yes", 121));
      OptionDouble maxHoleSize = new OptionDouble(settings.MaxHoleSize, 0, 1E+12);
      OptionToggle keepFragments = new OptionToggle(
        settings.KeepFragments, Localization.LocalizeCommandOptionValue("No", 122), Localization.LocalizeCommandOptionValue("Yes", 123));
      OptionToggle deleteInput = new OptionToggle(
        settings.DeleteInput, Localization.LocalizeCommandOptionValue("No", 124), Localization.LocalizeCommandOptionValue("Yes", 125));
      OptionToggle markRemaining = new OptionToggle(
        settings.MarkRemaining, Localization.LocalizeCommandOptionValue("No", 126), Localization.LocalizeCommandOptionValue("Yes", 127));
      OptionToggle preview = new OptionToggle(
        settings.Preview, Localization.LocalizeCommandOptionValue("No", 128), Localization.LocalizeCommandOptionValue("Yes", 129));
      OptionToggle interactive = new OptionToggle(
        settings.Interactive, Localization.LocalizeCommandOptionValue("No", 130), Localization.LocalizeCommandOptionValue("Yes", 131));

      Result rc = GetExtensions.GetMultipleObjectsAdvanced(
        Localization.LocalizeString("Select meshes to untangle", 78),
        out references,
        false,
        ObjectType.Mesh,
        null,
        go =>
        {
          go.AppendToleranceOptions();
          go.AddOptionDouble(Localization.LocalizeCommandOptionName("MaxDistance", 103), ref maxDistance,
            Localization.LocalizeString("Largest distance the surface may move. Enter 0 to let the command choose.", 79));
          go.AddOptionInteger(Localization.LocalizeCommandOptionName("MaxRounds", 104), ref iterations);
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("SelfSplit", 105), ref selfSplit);
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("FillHoles", 106), ref fillHoles);
          go.AddOptionDouble(Localization.LocalizeCommandOptionName("MaxHoleSize", 107), ref maxHoleSize,
            Localization.LocalizeString("Largest hole that may be closed. Enter 0 to let the command choose.", 80));
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("KeepRemovedShells", 108), ref keepFragments);
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("DeleteInput", 109), ref deleteInput);
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("MarkRemainingTangles", 110), ref markRemaining);
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("Preview", 111), ref preview);
          go.AddOptionToggle(Localization.LocalizeCommandOptionName("Interactive", 112), ref interactive);
        },
        (go, optionIndex, option) =>
        {
          // Picking any option only triggers CheckTolerance; the option values themselves are read
          // after the prompt ends.
          go.CheckTolerance();
        },
        1,
        0);

      // Values are copied back before rc is checked, so settings hold the user's edits even on
      // cancel. RunCommand stores them only on success.
      settings.MaxDistance = maxDistance.CurrentValue;
      settings.MaxIterations = iterations.CurrentValue;
      settings.UseSelfSplit = selfSplit.CurrentValue;
      settings.FillHoles = fillHoles.CurrentValue;
      settings.MaxHoleSize = maxHoleSize.CurrentValue;
      settings.KeepFragments = keepFragments.CurrentValue;
      settings.DeleteInput = deleteInput.CurrentValue;
      settings.MarkRemaining = markRemaining.CurrentValue;
      settings.Preview = preview.CurrentValue;
      settings.Interactive = interactive.CurrentValue;

      maxDistance.Dispose();
      iterations.Dispose();
      selfSplit.Dispose();
      fillHoles.Dispose();
      maxHoleSize.Dispose();
      keepFragments.Dispose();
      deleteInput.Dispose();
      markRemaining.Dispose();
      preview.Dispose();
      interactive.Dispose();

      if (rc != Result.Success)
        return rc;

      doc.Views.Redraw();
      // A successful prompt that returned no objects is reported as Nothing.
      return references is null || references.Length == 0 ? Result.Nothing : Result.Success;
    }

    /// <summary>
    /// Runs one piece of work for each session and shows a single progress
    /// indicator with a Stop button until they are all done.
    /// </summary>
    static bool RunSessions(RhinoDoc doc, List<UntangleSession> sessions,
      Action<UntangleSession, CancellationToken, IProgress<double>> work)
    {
      // One GetCancel serves every task: its Token stops them all and its Progress receives their
      // combined progress.
      GetCancel getCancel = new GetCancel();
      getCancel.ProgressReporting = true;
      getCancel.ProgressMessage = Localization.LocalizeString("Untangling meshes. Press ESC to stop.", 81);
      
      // The adapter is indexed per session; parallelProgress[i] is the progress sink that session
      // i reports to.
      ParallelProgressAdapter parallelProgress = new ParallelProgressAdapter(getCancel.Progress, sessions.Count);

      List<Task> tasks = new List<Task>();
      for (int i = 0; i < sessions.Count; i++)
      {
        // Copied into locals so that each lambda captures its own session and progress rather than
        // a shared loop variable.
        UntangleSession session = sessions[i];
        IProgress<double> progress = parallelProgress[i];

        // Passing the token to Task.Run as well means that a task not yet started when Stop is
        // pressed never runs.
        tasks.Add(Task.Run(() =>
        {
          try
          {
            // An exception from Prepare or Advance ends only this task. Its message becomes the
            // session's Note, which WriteSummary and Report print later.
            work(session, getCancel.Token, progress);
          }
          catch (Exception ex)
          {
            // One mesh that will not repair must not take the others with it.
            session.Note = string.Format(
              CultureInfo.CurrentCulture,
              Localization.LocalizeString("The repair failed: {0}", 82),
              ex.Message);
          }
        }, getCancel.Token));
      }

      // Any result other than Cancel counts as finished. The redraw afterwards shows the state the
      // sessions left behind.
      bool finished = getCancel.WaitAll(tasks.ToArray(), doc) != Result.Cancel;
      doc.Views.Redraw();
      return finished;
    }

    /// <summary>
    /// Repeats until Enter keeps the result (Success) or until Esc or any other result leaves the
    /// meshes alone (Cancel). Each pass prints a summary, offers the options, applies any budget
    /// change to every session and reruns Advance. Undo steps back without rerunning.
    /// </summary>
    static Result InteractiveLoop(RhinoDoc doc, UntangleSettings settings, List<UntangleSession> sessions)
    {
      while (true)
      {
        WriteSummary(sessions);

        // -1 marks an option that was not added, such as Undo when nothing can be stepped back.
        int againOption = -1, looserOption = -1, tighterOption = -1,
          backOption = -1, budgetOption = -1, chosenOption = -1;
        double maxDistance = 0;
        GetResult rc;

        // The field is seeded from the first session's Budget, although each session keeps a
        // budget of its own.
        OptionDouble maxDistanceValue = new OptionDouble(sessions[0].Budget, 0, 1E+12);
        using (GetOption go = new GetOption())
        {
          go.SetCommandPrompt(Localization.LocalizeString(
            "Press Enter to keep this result, or Esc to leave the meshes alone", 83));
          go.AcceptNothing(true);

          againOption = go.AddOption(Localization.LocalizeCommandOptionName("Again", 113));
          looserOption = go.AddOption(Localization.LocalizeCommandOptionName("Loosen", 114));
          tighterOption = go.AddOption(Localization.LocalizeCommandOptionName("Tighten", 115));

          /// <summary>
          /// Stepping back is offered only when there is something to step
          /// back to.
          /// </summary>
          if (CanStepBack(sessions))
            backOption = go.AddOption(Localization.LocalizeCommandOptionName("Undo", 116));

          budgetOption = go.AddOptionDouble(Localization.LocalizeCommandOptionName("MaxDistance", 117), ref maxDistanceValue);

          rc = go.Get();
          if (rc == GetResult.Option)
            chosenOption = go.OptionIndex();

          maxDistance = maxDistanceValue.CurrentValue;
        }
        maxDistanceValue.Dispose();

        // Enter with no option keeps the current result.
        if (rc == GetResult.Nothing)
          return Result.Success;

        if (rc != GetResult.Option)
          return Result.Cancel;

        // Every session is asked to step back, including those whose CanStepBack is false. The
        // prompt then returns without running any rounds.
        if (chosenOption == backOption)
        {
          for (int i = 0; i < sessions.Count; i++)
            sessions[i].StepBack();

          doc.Views.Redraw();
          continue;
        }

        // Loosen doubles and Tighten halves each session's own budget, so 0.4 becomes 0.8 or 0.2
        // while the sessions keep their relative scale.
        if (chosenOption == looserOption)
          for (int i = 0; i < sessions.Count; i++)
            sessions[i].SetBudget(sessions[i].Budget * 2.0);
        else if (chosenOption == tighterOption)
          for (int i = 0; i < sessions.Count; i++)
            sessions[i].SetBudget(sessions[i].Budget * 0.5);
        else if (chosenOption == budgetOption)
        {
          // A zero or negative entry is ignored and the prompt comes back. A positive one sets the
          // same budget for every session and is also stored in settings.
          if (maxDistance <= 0)
            continue;

          settings.MaxDistance = maxDistance;
          for (int i = 0; i < sessions.Count; i++)
            sessions[i].SetBudget(maxDistance);
        }
        else if (chosenOption != againOption)
          continue;

        // Again reaches this point with the budgets unchanged. Only Advance runs here, continuing
        // from each session's current state. Stopping keeps the earlier result and the prompt
        // comes back.
        if (!RunSessions(doc, sessions, (session, cancel, progress) =>
          session.Advance(settings.MaxIterations, cancel, progress)))
        {
          RhinoApp.WriteLine(Localization.LocalizeString(
            "The step was stopped. The result before it is still there.", 84));
        }
      }
    }

    /// <summary>
    /// True as soon as any one session can step back.
    /// </summary>
    static bool CanStepBack(List<UntangleSession> sessions)
    {
      for (int i = 0; i < sessions.Count; i++)
      {
        if (sessions[i].CanStepBack)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Counts and sums cover only sessions whose Current is set, but "of N" uses every session;
    /// with three sessions and one lacking Current, it can read "2 of 3". Deviation and budget are
    /// maxima, not sums. Notes are printed for every session, numbered from 1.
    /// </summary>
    static void WriteSummary(List<UntangleSession> sessions)
    {
      int clean = 0, tangles = 0, nonManifold = 0, holes = 0;
      double maxDeviation = 0;
      double maxBudget = 0;

      for (int i = 0; i < sessions.Count; i++)
      {
        UntangleSession session = sessions[i];
        if (session.Current is null)
          continue;

        if (session.IsClean) clean++;
        tangles += session.Current.Tangles;
        nonManifold += session.Current.NonManifoldEdges;
        holes += session.HolesFilled;

        if (session.Deviation > maxDeviation)
          maxDeviation = session.Deviation;
        if (session.Budget > maxBudget)
          maxBudget = session.Budget;
      }

      RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
        Localization.LocalizeString("{0} of {1} meshes have no tangles left. {2} tangles and {3} non-manifold edges are still there.", 85),
        clean, sessions.Count, tangles, nonManifold));
      RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
        Localization.LocalizeString("The surface moved at most {0:G4} units. The budget is {1:G4} units. {2} holes were closed.", 86),
        maxDeviation, maxBudget, holes));

      for (int i = 0; i < sessions.Count; i++)
      {
        UntangleSession session = sessions[i];
        if (!string.IsNullOrEmpty(session.Note))
          RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
            Localization.LocalizeString("Mesh {0}: {1}", 87), i + 1, session.Note));
      }
    }

    /// <summary>
    /// Sessions without a Before state only print their Note. For the others, remaining tangles are
    /// counted whether or not they are drawn, and an unchanged session still gets its tangle curves
    /// but no new mesh.
    /// </summary>
    static Result Commit(RhinoDoc doc, UntangleSettings settings,
      List<ObjRef> references, List<UntangleSession> sessions)
    {
      int untangled = 0;
      int unchanged = 0;
      int fragments = 0;
      int remaining = 0;

      for (int i = 0; i < sessions.Count; i++)
      {
        UntangleSession session = sessions[i];
        if (session.Before is null)
        {
          if (!string.IsNullOrEmpty(session.Note))
            RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
              Localization.LocalizeString("mesh {0}: {1}", 88), session.Index + 1, session.Note));
          continue;
        }

        // session.Index indexes meshReferences, which RunCommand built in step with the sessions.
        ObjRef reference = references[session.Index];
        RhinoObject rhinoObject = reference.Object();
        // Copying the attributes lets a mesh added beside the input take on the original's
        // properties. Document defaults are used when the object cannot be resolved.
        ObjectAttributes attributes = rhinoObject is not null
          ? rhinoObject.Attributes.Duplicate()
          : doc.CreateDefaultAttributes();

        Report(session, rhinoObject);

        // Polylines with fewer than two points are skipped and not counted when marking. When not
        // marking, the whole list is counted.
        if (settings.MarkRemaining && session.Remaining is not null)
        {
          foreach (Polyline polyline in session.Remaining)
          {
            if (polyline is null || polyline.Count < 2)
              continue;

            Guid id = doc.Objects.AddPolyline(polyline);
            if (id != Guid.Empty)
              doc.Objects.Select(id, true);
            remaining++;
          }
        }
        else if (session.Remaining is not null)
        {
          remaining += session.Remaining.Count;
        }

        // An unchanged mesh is left in place, though its tangles were already marked above.
        if (!session.Changed)
        {
          unchanged++;
          continue;
        }

        if (settings.DeleteInput)
        {
          // Replace keeps the original object and swaps its geometry for the repaired mesh.
          doc.Objects.Replace(reference, session.Result);
        }
        else
        {
          // A new id is needed because the copied attributes still carry the original object's id.
          attributes.ObjectId = Guid.NewGuid();
          doc.Objects.AddMesh(session.Result, attributes);
        }
        untangled++;

        // Kept shells take the result's attributes, each with a new id; shells not kept are only
        // counted for the message.
        if (settings.KeepFragments)
        {
          foreach (Mesh fragment in session.Fragments)
          {
            ObjectAttributes fragmentAttributes = attributes.Duplicate();
            fragmentAttributes.ObjectId = Guid.NewGuid();
            doc.Objects.AddMesh(fragment, fragmentAttributes);
            fragments++;
          }
        }
        else
        {
          fragments += session.Fragments.Count;
        }
      }

      doc.Views.Redraw();

      // Nothing is returned only when no mesh changed, at least one was unchanged and no curves
      // were added. Two unchanged meshes with two marked tangles still give Success.
      bool markExists = settings.MarkRemaining && remaining > 0;
      if (untangled == 0 && unchanged > 0 && !markExists)
      {
        RhinoApp.WriteLine(Localization.LocalizeString(
          "Nothing had to be changed.", 89));
        return Result.Nothing;
      }

      RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
        Localization.LocalizeString("Untangled {0} of {1} meshes.", 90), untangled, sessions.Count));
      if (fragments > 0)
        RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
          settings.KeepFragments
            ? Localization.LocalizeString("{0} loose shells were separated and kept.", 91)
            : Localization.LocalizeString("{0} loose shells were removed. Set KeepRemovedShells=Yes to keep them.", 92),
          fragments));

      if (remaining > 0)
        RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
          settings.MarkRemaining
            ? Localization.LocalizeString("{0} tangles could not be repaired. They are selected as curves.", 93)
            : Localization.LocalizeString("{0} tangles could not be repaired. Set MarkRemainingTangles=Yes to see them.", 94),
          remaining));
      
      return Result.Success;
    }

    /// <summary>
    /// The name is the object's Name, or "mesh N" counted from 1. Movement, holes and volume lines
    /// are printed only for changed sessions.
    /// </summary>
    static void Report(UntangleSession session, RhinoObject rhinoObject)
    {
      string name = rhinoObject is not null && !string.IsNullOrEmpty(rhinoObject.Attributes.Name)
        ? rhinoObject.Attributes.Name
        : string.Format(CultureInfo.CurrentCulture, Localization.LocalizeString("mesh {0}", 95), session.Index + 1);

      RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
        Localization.LocalizeString("{0}: before - {1}", 96), name, session.Before.Describe()));
      
      if (session.Current is not null)
        RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
          Localization.LocalizeString("{0}: after  - {1}", 97), name, session.Current.Describe()));

      if (session.Changed)
      {
        RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
          Localization.LocalizeString("{0}: the surface moved at most {1:G4} units, out of a {2:G4} unit budget, in {3} rounds.", 98),
          name, session.Deviation, session.Budget, session.Rounds));
        
        if (session.HolesFilled > 0)
          RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
            Localization.LocalizeString("{0}: {1} holes were closed.", 99),
            name, session.HolesFilled));

        if (session.Before.Closed && session.Current is not null && session.Current.Closed &&
          Math.Abs(session.Before.Volume) > RhinoMath.ZeroTolerance)
        {
          // With a volume of 200 before and 203 after, this gives 1.5 percent. Dividing by the
          // absolute value keeps a positive result meaning growth, even if the original volume is
          // negative.
          double changed = 100.0 * (session.Current.Volume - session.Before.Volume) /
            Math.Abs(session.Before.Volume);
          RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
            Localization.LocalizeString("{0}: the volume changed by {1:G3} percent.", 100),
            name, changed));
        }
      }

      /// <summary>
      /// A search that gave up part way through has still reported what it
      /// found, but what it found is what it found, and nothing more.
      /// </summary>
      if (!session.Before.Reliable)
        RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
          Localization.LocalizeString("{0}: the tangle search did not complete. The report may be incomplete.", 101), name));

      // The session's Note, such as a failure message, is printed last under the same name.
      if (!string.IsNullOrEmpty(session.Note))
        RhinoApp.WriteLine(string.Format(CultureInfo.CurrentCulture,
          Localization.LocalizeString("{0}: {1}", 102), name, session.Note));
    }
  }
}
