/*
 * Implements mesh boolean commands (union, difference, intersection and split) on a shared base
 * class, plus a command that builds a polygon mesh from connected line segments. The base
 * RunCommand collects one or two sets of objects through GetObjects, which turns each object into
 * a mesh and heals open meshes of solid objects. It then runs the subclass's RunBoolean on a
 * worker task while a GetCancel shows progress and accepts Escape. When the task finishes, it
 * marks open cut ends, prints what the boolean could not do, deletes the inputs each subclass
 * requires, and adds the results with the first object's attributes. Subclasses supply only
 * prompts, flags and the Mesh boolean call, and option values such as DeleteInput persist in
 * Settings between runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.Runtime;
using Rhino.UI;

namespace MeshCommands
{
  public abstract class MeshBooleanCommandBase : Command
  {
    /// <summary>
    /// Gates the MarkOpenCuts option, the RequestOpenCutEnds flag and the failure hint; being
    /// static readonly, it is fixed for the life of the process.
    /// </summary>
    private static readonly bool OfferMarkOpenCuts;

    /// <summary>
    /// Decides whether the second selection set is deleted when SupportsDeleteSecondSet is on; it
    /// is loaded from and saved to the DeleteInput setting, with true as the default.
    /// </summary>
    protected bool ActuallyDeleteSecondSet = true;

    #region Constructor
    protected MeshBooleanCommandBase() { }
    #endregion

    #region Overrides and steering methods
    /// <summary>
    /// Shown as the command prompt while the boolean runs on the worker task.
    /// </summary>
    public abstract string ProgressMessage { get; }

    public abstract string FirstPrompt { get; }

    /// <summary>
    /// Called from a thread-pool task in RunCommand; secondarray is null when HasSecondArray is
    /// false, and options is null when UseGetCancelAndStuff is false.
    /// </summary>
    protected abstract Mesh[] RunBoolean(Mesh[] inputsarray, Mesh[] secondarray, MeshBooleanOptions options, out Result result);

    /// <summary>
    /// True makes RunCommand ask for a second set, and lowers the minimum count per prompt from two
    /// objects to one.
    /// </summary>
    public virtual bool HasSecondArray { get { return false; } }

    /// <summary>
    /// Forces deletion of the second set after success, whatever the DeleteInput option says; the
    /// default is true, so a subclass that keeps its second set must override it to false.
    /// </summary>
    public virtual bool MustDeleteSecondSet { get { return true; } }

    /// <summary>
    /// When true, the second prompt offers the DeleteInput toggle, and its value decides deletion
    /// unless MustDeleteSecondSet already forces it.
    /// </summary>
    public virtual bool SupportsDeleteSecondSet { get { return false; } }

    public virtual string SecondPrompt { get { return string.Empty; } }

    /// <summary>
    /// When mesh intersection silence is on, RunCommand skips progress, cancellation, options and
    /// the result-code check, and simply waits on the task.
    /// </summary>
    public static bool UseGetCancelAndStuff { get { return !Intersection.MeshIntersectionExecutionSilence; } }
    #endregion

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The first set is gathered first; any non-success (cancel, nothing picked, too few meshes)
      // ends the command before the document changes.
      var result = GetObjects(doc, out List<RhinoObject> objList, out List<Mesh> inputs, true);

      if (result != Result.Success)
        return result;

      Mesh[] inputsarray = inputs.ToArray();

      Mesh[] secondarray = null;
      List<RhinoObject> objList_ = null;
      if (HasSecondArray)
      {
        if (SupportsDeleteSecondSet)
          ActuallyDeleteSecondSet = Settings.GetBool("DeleteInput", ActuallyDeleteSecondSet);
        // Reuses the inputs variable for the second set; the first set has already been copied
        // into inputsarray.
        result = GetObjects(doc, out objList_, out inputs, false);
        if (result != Result.Success)
          return result;
        secondarray = inputs.ToArray();
      }

      MeshBooleanOptions options = null;
      GetCancel getcancel = null;
      double tol = GetExtensions.GetAdmendedTolerance(doc);
      if (UseGetCancelAndStuff)
      {
        getcancel = new GetCancel { ProgressMessage = ProgressMessage, ProgressReporting = true };
        getcancel.SetCommandPrompt(getcancel.ProgressMessage);
        // Options carry tolerance, progress, cancellation and a command-line log into the boolean,
        // and bring back the open cut ends and report arrays that are read after the task ends.
        options = new MeshBooleanOptions
        {
          Tolerance = tol,
          ProgressReporter = getcancel.Progress,
          CancellationToken = getcancel.Token,
          TextLog = TextLog.NewCommandLine(),
          RequestOpenCutEnds = OfferMarkOpenCuts && GetExtensions.MarkOpenCutsIsOn,
          RequestReport = true
        };
      }

      Mesh[] results = null;
      Result boolean_result = Result.Cancel;
      // The boolean runs on a pool thread so the UI thread can pump progress and Escape; results
      // and boolean_result are written by the lambda and read only after the wait below returns.
      var task = System.Threading.Tasks.Task.Run(() => results = RunBoolean(inputsarray, secondarray, options, out boolean_result));
      if (UseGetCancelAndStuff)
      {
        // On cancel the command returns without touching the document, so the inputs stay as they
        // were.
        if (getcancel.Wait(task, doc) == Result.Cancel)
          return Result.Cancel;
      }
      else
      {
        task.Wait();
      }

      // Marks the positions the boolean returned in OpenCutEnds, if there are any.
      if (options?.OpenCutEnds != null && options.OpenCutEnds.Length > 0)
        GetExtensions.MarkOpenCutEnds(doc, options.OpenCutEnds);

      if (options != null)
        WriteWhatTheBooleanCouldNotDo(options);

      // In silent mode the result code is not consulted, so only a null or empty results array
      // counts as failure.
      bool boolean_failed = UseGetCancelAndStuff && boolean_result != Result.Success;
      if (boolean_failed || results == null || results.Length == 0)
      {
        // The hint is printed only when the boolean failed and open cut marking was not already
        // requested.
        if (OfferMarkOpenCuts && boolean_result == Result.Failure && options != null && !options.RequestOpenCutEnds)
          RhinoApp.WriteLine(Localization.LocalizeString("Set MarkOpenCuts=Yes to mark where an intersection stops inside a mesh, if any.", 75));
        doc.Views.Redraw();
        // A failed boolean returns its own code; an empty result that was not flagged as a failure
        // returns Nothing.
        return boolean_failed ? boolean_result : Result.Nothing;
      }

      // Every result receives a copy of the first picked object's attributes, falling back to the
      // document defaults.
      ObjectAttributes obj_atts = doc.CreateDefaultAttributes();
      if (objList[0].Attributes != null)
        obj_atts = objList[0].Attributes.Duplicate();


      // Once there are results, the first set is always deleted; the inputs are replaced rather
      // than kept alongside.
      for (int i = 0; i < objList.Count; i++)
        doc.Objects.Delete(objList[i]);

      // && binds tighter than ||, so the test reads Must or (Supports and Actually). Difference
      // deletes its second set only when DeleteInput is Yes, intersection always deletes through
      // the default MustDeleteSecondSet, and split never deletes.
      if (objList_ != null && (MustDeleteSecondSet || SupportsDeleteSecondSet && ActuallyDeleteSecondSet))
      {
        for (int i = 0; i < objList_.Count; i++)
          doc.Objects.Delete(objList_[i]);
      }
      for (int i = 0; i < results.Length; i++)
      {
        Mesh mesh = results[i];
        doc.Objects.AddMesh(mesh, obj_atts);
      }
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Prints one line with its count for each non-empty report array; null or empty arrays print
    /// nothing.
    /// </summary>
    static void WriteWhatTheBooleanCouldNotDo(MeshBooleanOptions options)
    {
      if (options.UnmergedResultPairs != null && options.UnmergedResultPairs.Length > 0)
        RhinoApp.WriteLine(Localization.LocalizeString(
        "{0} pair(s) of results were left unmerged: their union would not be closed.", 81), options.UnmergedResultPairs.Length);
      if (options.OpenResults != null && options.OpenResults.Length > 0)
        RhinoApp.WriteLine(Localization.LocalizeString(
          "{0} result(s) are not closed although every input was closed.", 82), options.OpenResults.Length);
      if (options.FailedInputPairs != null && options.FailedInputPairs.Length > 0)
        RhinoApp.WriteLine(Localization.LocalizeString(
          "{0} pair(s) of inputs could not be computed.", 83), options.FailedInputPairs.Length);
    }

    /// <summary>
    /// Prompts for one selection set and fills objList and inputs as parallel lists, one mesh per
    /// usable object. Returns Cancel, Failure when nothing was picked, Nothing when too few meshes
    /// remain, and otherwise Success.
    /// </summary>
    Result GetObjects(RhinoDoc doc, out List<RhinoObject> objList, out List<Mesh> inputs, bool isFirstPrompt)
    {
      objList = new List<RhinoObject>();
      inputs = new List<Mesh>();
      // Select objects to difference
      GetObject go = new GetObject();
      go.AcceptNothing(true);
      go.SubObjectSelect = false;
      go.GroupSelect = false;
      // Breps, extrusions and SubDs are accepted because ExtractMeshFromObject turns each of them
      // into a mesh further down.
      go.GeometryFilter = ObjectType.Mesh | ObjectType.Extrusion | ObjectType.Brep | ObjectType.SubD;
      if (isFirstPrompt)
        go.SetCommandPrompt(FirstPrompt);
      else
      {
        // For the second set, objects still selected from the first prompt are neither taken as
        // preselection nor clickable, and the first set's highlight is kept.
        go.EnablePreSelect(false, false);
        go.AlreadySelectedObjectSelect = false;
        go.DeselectAllBeforePostSelect = false;
        go.SetCommandPrompt(SecondPrompt);
      }

      GetResult res = GetResult.Cancel;
      GetExtensions.AppendToleranceOptions(go);
      if (OfferMarkOpenCuts)
        GetExtensions.AppendMarkOpenCutsOption(go);

      int opt_delete = -1;
      OptionToggle delete = null;
      if (!isFirstPrompt && SupportsDeleteSecondSet)
      {
        // Reloads DeleteInput with true as the default, and shows it as a No/Yes toggle only on
        // the second prompt.
        ActuallyDeleteSecondSet = Settings.GetBool("DeleteInput", true);
        delete = new OptionToggle(ActuallyDeleteSecondSet, Localization.LocalizeCommandOptionValue("No", 64), Localization.LocalizeCommandOptionValue("Yes", 65));
        opt_delete = go.AddOptionToggle(Localization.LocalizeCommandOptionName("DeleteInput", 63), ref delete);
      }

      while (true)
      {
        // Minimum count: union needs two objects in its single prompt, while two-set commands need
        // one per prompt; a maximum of zero means no limit.
        res = go.GetMultiple(HasSecondArray ? 1 : 2, 0);
        // Tolerance and MarkOpenCuts options are handled by their helpers; any other option is
        // matched against the DeleteInput index and saved at once. Every option result loops back
        // to prompt again.
        if (res == GetResult.Option && !GetExtensions.CheckTolerance(go))
        {
          if (!OfferMarkOpenCuts || !GetExtensions.CheckMarkOpenCuts(go))
          {
            int opt_i = go.OptionIndex();
            if (opt_i == opt_delete)
            {
              ActuallyDeleteSecondSet = delete.CurrentValue;
              Settings.SetBool("DeleteInput", ActuallyDeleteSecondSet);
            }
          }
          continue;
        }

        // Only an object, nothing (Enter) or cancel ends the loop; any other result prompts again.
        if (res != GetResult.Object && res != GetResult.Nothing && res != GetResult.Cancel)
          continue;
        
        break;
      }

      if (res == GetResult.Cancel)
        return Result.Cancel;

      // Pressing Enter with no selection yields zero objects and returns Failure.
      if (go.ObjectCount == 0)
        return Result.Failure;

      // Objects with no geometry, no object or no extractable mesh are skipped, so objList and
      // inputs stay index-aligned with each other but not with the getter's indices.
      for (int i = 0; i < go.ObjectCount; i++)
      {
        var rh = go.Object(i);
        if (rh == null || rh.Geometry() == null)
          continue;
        var ro = go.Object(i)?.Object();
        if (ro == null)
          continue;
        var mesh = GetExtensions.ExtractMeshFromObject(ro);
        if (mesh == null)
          continue;
        mesh = HealedCopyOfOpenRenderMeshOfSolidOrTheSameMesh(doc, ro, mesh);
        // Face normals are recomputed only when their count disagrees with the face count.
        if (mesh.FaceNormals.Count != mesh.Faces.Count)
          mesh.FaceNormals.ComputeFaceNormals();
        inputs.Add(mesh);
        objList.Add(ro);
      }
      if (!isFirstPrompt && HasSecondArray)
      {
        // turn off selection of second set, does not need to be done for first set as pre-select is disabled
        doc.Objects.UnselectAll();
      }
      doc.Views.Redraw();
      // Counts only usable meshes: if two objects are picked and one yields no mesh, union gets
      // Nothing.
      if (inputs.Count < (HasSecondArray ? 1 : 2))
        return Result.Nothing;
      return Result.Success;
    }

    /// <summary>
    /// Returns mesh itself unless the object is solid but its extracted mesh is open; in that case
    /// it returns a healed duplicate, or the original if healing fails. The mesh passed in is not
    /// modified.
    /// </summary>
    private static Mesh HealedCopyOfOpenRenderMeshOfSolidOrTheSameMesh(
      RhinoDoc doc, RhinoObject rhinoObject, Mesh mesh)
    {
      if (!rhinoObject.IsSolid || mesh.IsClosed)
        return mesh;

      double healTolerance;
      using (var meshingParameters = doc.GetCurrentMeshingParameters())
      {
        healTolerance = meshingParameters.Tolerance;
      }
      // A meshing tolerance of zero falls back to the model absolute tolerance.
      if (healTolerance == 0.0)
        healTolerance = doc.ModelAbsoluteTolerance;
      // The tolerance is scaled by 100, then clamped to [ZeroTolerance, 0.001]. A meshing
      // tolerance of 0.01 gives 1.0 and is cut to 0.001, while an absolute tolerance of 0.000001
      // gives 0.0001 and is kept.
      healTolerance *= 100;
      healTolerance = Math.Min(healTolerance, 1e-3);
      healTolerance = Math.Max(healTolerance, RhinoMath.ZeroTolerance);

      var healedCopy = mesh.DuplicateMesh();
      // If HealNakedEdges fails or the result is invalid, the copy is disposed and the unhealed
      // mesh is returned.
      if (!healedCopy.HealNakedEdges(healTolerance) || !healedCopy.IsValid)
      {
        healedCopy.Dispose();
        return mesh;
      }
      // Normals are rebuilt on the healed geometry.
      healedCopy.FaceNormals.ComputeFaceNormals();
      return healedCopy;
    }

    /// <summary>
    /// If there are no worranty meshes and the fuctions needs meshes, then
    /// this function created worranty meshes.
    /// </summary>
    public static bool CreateWorkableRenderMeshes(MeshingParameters meshingParameters, List<RhinoObject> objList)
    {
      // Returns false only for a null list; otherwise it returns true, even when no object needed
      // a mesh.
      if(objList == null)
        return false;

      // Collects the objects first, then creates their meshes in a second pass.
      var objList2 = new List<RhinoObject>(objList.Count);

      Rhino.Geometry.GeometryBase geom = null;
      // Check every list item for what it is and if it might have a mesh.
      for (int Mdx = 0; Mdx < objList.Count; Mdx++)
      {
        geom = objList[Mdx].Geometry;
        if (geom == null)
          continue;
        // Only extrusions, SubDs and breps are considered; other geometry, including meshes, is
        // left as it is.
        if (geom.ObjectType == ObjectType.Extrusion || geom.ObjectType == ObjectType.SubD ||
            geom.ObjectType == ObjectType.Brep)
        {
          // making RenderMeshes even if they already have meshes.
          //
          // B30 change: the user is finally allowed to say whether jagged seams
          // are OK or not.  If MeshParameters have JaggedSeams == true, and
          // there are renderMeshes, renderMeshes are checked for JaggedSeams,
          // and if they have those, they are redone.
          if (ObjectNeedsARenderMesh(objList[Mdx]))
            objList2.Add(objList[Mdx]);
        }
      }
      if (objList2.Count == 0)
        return true;
      foreach (var ro in objList2)
        ro.CreateMeshes(Rhino.Geometry.MeshType.Render, meshingParameters, false);
      return true;
    }

    /// <summary>
    /// True when the object has no render mesh, or has one whose render mesh parameters have
    /// JaggedSeams set, so such meshes get rebuilt.
    /// </summary>
    static bool ObjectNeedsARenderMesh(RhinoObject rhinoObject)
    {
      // An object does not need a mesh if it has one already.
      if (rhinoObject.GetMeshes(Rhino.Geometry.MeshType.Render).Length == 0)
        return true;

      // Here we just assume the caller is interested in parameters the
      // render meshes. Otherwise, the caller should used GetMeshes with
      // the MeshType they are interested in.
      var rmp = rhinoObject.GetRenderMeshParameters();
      return rmp.JaggedSeams;
    }
  }

  /// <summary>
  /// Unions every picked object in a single set; it needs at least two usable meshes and deletes
  /// them on success.
  /// </summary>
  public class MeshBooleanUnion : MeshBooleanCommandBase
  {
    public MeshBooleanUnion()
    {      
      // Each constructor stores itself in the static Instance, so Instance refers to the most
      // recently constructed command.
      Instance = this;
    }

    ///<summary>The only instance of the MeshBooleanUnion command.</summary>
    public static MeshBooleanUnion Instance { get; private set; }

    public override string EnglishName
    {
      get { return LOC.COMMANDNAME("MeshBooleanUnion"); }
    }

    public override string ProgressMessage
    {
      get { return Localization.LocalizeString("Mesh boolean union in progress. Press ESC to cancel.", 51); }
    }

    public override string FirstPrompt
    {
      get { return Localization.LocalizeString("Select objects to union.", 52); }
    }

    protected override Mesh[] RunBoolean(Mesh[] inputsarray, Mesh[] secondarray, MeshBooleanOptions options, out Result result)
    {
      // secondarray is ignored, because union works on the single input set.
      return Mesh.CreateBooleanUnion(inputsarray, options, out result);
    }



    /// <summary>
    /// Subtracts the second set from the first; the cutters are deleted only when the DeleteInput
    /// toggle is Yes.
    /// </summary>
    public class MeshBooleanDifference : MeshBooleanCommandBase
    {
      public MeshBooleanDifference()
      {
        Instance = this;
      }

      ///<summary>The only instance of the MeshBooleanDifference command.</summary>
      public static MeshBooleanDifference Instance { get; private set; }

      public override string EnglishName
      {
        get { return LOC.COMMANDNAME("MeshBooleanDifference"); }
      }

      public override string ProgressMessage
      {
        get { return Localization.LocalizeString("Mesh boolean difference in progress. Press ESC to cancel.", 53); }
      }

      public override string FirstPrompt
      {
        get { return Localization.LocalizeString("Select objects to subtract from.", 54); }
      }

      public override string SecondPrompt
      {
        get { return Localization.LocalizeString("Select objects to be subtracted.", 55); }
      }

      public override bool HasSecondArray { get { return true; } }

      public override bool SupportsDeleteSecondSet { get { return true; } }

      public override bool MustDeleteSecondSet { get { return false; } }


      protected override Mesh[] RunBoolean(Mesh[] inputsarray, Mesh[] secondarray, MeshBooleanOptions options, out Result result)
      {
        return Mesh.CreateBooleanDifference(inputsarray, secondarray, options, out result);
      }
    }

    /// <summary>
    /// Keeps the overlap of two sets; it leaves MustDeleteSecondSet at its true default, so both
    /// sets are deleted on success.
    /// </summary>
    public class MeshBooleanIntersectionCommand : MeshBooleanCommandBase
    {
      public MeshBooleanIntersectionCommand()
      {
        Instance = this;
      }

      ///<summary>The only instance of the MeshBooleanIntersectionCommand command.</summary>
      public static MeshBooleanIntersectionCommand Instance { get; private set; }

      public override string EnglishName
      {
        get { return LOC.COMMANDNAME("MeshBooleanIntersection"); }
      }

      public override string ProgressMessage
      {
        get { return Localization.LocalizeString("Mesh boolean intersection in progress. Press ESC to cancel.", 56); }
      }

      public override string FirstPrompt
      {
        get { return Localization.LocalizeString("Select first set of objects to intersect.", 57); }
      }

      public override string SecondPrompt
      {
        get { return Localization.LocalizeString("Select second set of objects to intersect.", 58); }
      }

      public override bool HasSecondArray { get { return true; } }


      protected override Mesh[] RunBoolean(Mesh[] inputsarray, Mesh[] secondarray, MeshBooleanOptions options, out Result result)
      {
        return Mesh.CreateBooleanIntersection(inputsarray, secondarray, options, out result);
      }
    }

    /// <summary>
    /// Splits the first set with the second; the first set is replaced by the pieces and the
    /// cutters are kept.
    /// </summary>
    public class MeshBooleanSplitCommand : MeshBooleanCommandBase
    {
      public MeshBooleanSplitCommand()
      {
        Instance = this;
      }

      ///<summary>The only instance of the MeshBooleanSplitCommand command.</summary>
      public static MeshBooleanSplitCommand Instance { get; private set; }

      public override string EnglishName
      {
        get { return LOC.COMMANDNAME("MeshBooleanSplit"); }
      }

      public override string ProgressMessage
      {
        get { return Localization.LocalizeString("Mesh boolean split in progress. Press ESC to cancel.", 59); }
      }

      public override string FirstPrompt
      {
        get { return Localization.LocalizeString("Select objects to split.", 60); }
      }

      public override string SecondPrompt
      {
        get { return Localization.LocalizeString("Select cutting objects.", 61); }
      }

      public override bool HasSecondArray { get { return true; } }


      protected override Mesh[] RunBoolean(Mesh[] inputsarray, Mesh[] secondarray, MeshBooleanOptions options, out Result result)
      {
        return Mesh.CreateBooleanSplit(inputsarray, secondarray, options, out result);
      }

      public override bool MustDeleteSecondSet { get { return false; } }
    }
  }

  /// <summary>
  /// Builds one polygon mesh from linear curves whose endpoints meet, with its three options
  /// persisted in Settings.
  /// </summary>
  public class MeshFromLinesCommand : Command
  {
    /// <summary>
    /// These Settings keys are also used as the localized option names.
    /// </summary>
    private const string MAX_FACE_VALENCE_KEY_S = "MaxSidesPerFace";
    private const string DELETE_INPUT_KEY_S = "DeleteInput";
    private const string OUTPUT_LAYER_KEY_S = "OutputLayer";

    // A command instance must have an EnglishName property and a RunCommand function.
    public override string EnglishName => LOC.COMMANDNAME("MeshFromLines");
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Max sides per face, clamped to 3 through 12 both when read from Settings and in the
      // option, with 4 as the default.
      OptionInteger valence_option = new OptionInteger(Settings.GetInteger(MAX_FACE_VALENCE_KEY_S, 4, 3, 12), 3, 12);
      OptionToggle delete_input_option = new OptionToggle(Settings.GetBool(DELETE_INPUT_KEY_S, false), Localization.LocalizeCommandOptionValue("No", 7), Localization.LocalizeCommandOptionValue("Yes", 8));
      OptionToggle to_layer_of_first_line_option = new OptionToggle(Settings.GetBool(OUTPUT_LAYER_KEY_S, false), Localization.LocalizeCommandOptionValue("Current", 9), Localization.LocalizeCommandOptionValue("LayerOfFirstLine", 10));
      // Step 1. Obtain lines
      var result = GetExtensions.GetMultipleObjectsAdvanced(
        Localization.LocalizeString("Select at least three lines, connected at endpoints", 33), 
        out var obj_refs, false, ObjectType.Curve, (rhobj, geometry, ci) => (geometry as Curve).IsLinear(doc.ModelAbsoluteTolerance),
      (go) =>
      {
        // The pick filter accepts only curves that are linear within the model absolute tolerance;
        // this callback adds the three options to the getter.
        go.AddOptionInteger(Localization.LocalizeCommandOptionName(MAX_FACE_VALENCE_KEY_S, 4), ref valence_option);
        go.AddOptionToggle(Localization.LocalizeCommandOptionName(DELETE_INPUT_KEY_S, 5), ref delete_input_option);
        go.AddOptionToggle(Localization.LocalizeCommandOptionName(OUTPUT_LAYER_KEY_S, 6), ref to_layer_of_first_line_option);
      },
      (go, opt, co) =>
      {
        // Runs when an option changes and saves all three values at once, so a choice persists
        // even if the command later stops.
        Settings.SetInteger(MAX_FACE_VALENCE_KEY_S, valence_option.CurrentValue);
        Settings.SetBool(DELETE_INPUT_KEY_S, delete_input_option.CurrentValue);
        Settings.SetBool(OUTPUT_LAYER_KEY_S, to_layer_of_first_line_option.CurrentValue);
      },
      3, 0
      );
      // Values are copied out and the options disposed before the result check, so disposal
      // happens on every path.
      int max_valence = valence_option.CurrentValue;
      bool delete_input = delete_input_option.CurrentValue;
      bool to_layer_of_first_line = to_layer_of_first_line_option.CurrentValue;
      valence_option.Dispose();
      delete_input_option.Dispose();
      to_layer_of_first_line_option.Dispose();

      if (result != Result.Success)
        return result;

      // Step 2. Get polygon mesh from the lines
      Curve[] curves = new Curve[obj_refs.Length];
      for (var i = 0; i < curves.Length; i++)
        curves[i] = obj_refs[i].Curve() ?? throw new InvalidOperationException("Filter for curves did not operate correctly.");

      // Faces are limited to max_valence sides; a null mesh or zero faces means the lines closed
      // no polygon.
      var created_mesh = Mesh.CreateFromLines(curves, max_valence, doc.ModelAbsoluteTolerance);
      if (created_mesh == null || created_mesh.Faces.Count == 0)
      {
        RhinoApp.WriteLine(Localization.LocalizeString("Lines did not form any polygon.", 1));
        return Result.Nothing;
      }

      // Step 3. Unweld and create new mesh
      created_mesh.Unweld(Rhino.RhinoMath.ToRadians(60), true);
      // Before this, the edges where faces meet at more than 60 degrees were unwelded, so creases
      // shade sharply.
      var attributes = doc.CreateDefaultAttributes();
      // LayerOfFirstLine puts the mesh on the layer of the first picked curve; if that object is
      // gone, the layer from the default attributes remains.
      if (to_layer_of_first_line)
      {
        var obj_first = obj_refs[0].Object();
        if (obj_first != null)
          attributes.LayerIndex = obj_first.Attributes.LayerIndex;
      }
      // Guid.Empty means the document did not add the mesh; the input lines are then kept.
      if (doc.Objects.Add(created_mesh, attributes) == Guid.Empty)
      {
        RhinoApp.WriteLine(Localization.LocalizeString("Unexpected error while adding the mesh to the document.", 2));
        return Result.Failure;
      }

      // Step 4. Delete input lines if requested
      if (delete_input)
        doc.Objects.Delete(obj_refs.Select(r => r.ObjectId), true);
      // Counts are formatted with the current UI culture to match the localized message.
      RhinoApp.WriteLine(Localization.LocalizeString("Added a mesh with {0} polygons and {1} vertices.", 3), created_mesh.Faces.Count.ToString(CultureInfo.CurrentUICulture), created_mesh.Vertices.Count.ToString(CultureInfo.CurrentUICulture));

      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
