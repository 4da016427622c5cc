/*
 * Shared command-line plumbing for the mesh commands: it adds Tolerance, CoplanarFaces,
 * split-boundary and MarkOpenCuts options to a GetObject, runs the selection loop, and keeps the
 * chosen values where the geometry code reads them. AppendAllOptions resets every stored option
 * index and then adds the options. AwaitResult loops on GetMultiple, matches each picked option
 * index against those stored indices, and copies the new value into a static property,
 * RhinoAppSettings or the plug-in settings. Later, GetAdmendedTolerance turns the Tolerance choice
 * into a number, and CheckAndPerformAmendements uses the same choice to decide whether a cleanup
 * pass may run. All option state is static, so two prompts built at the same time would overwrite
 * each other's indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Input.Custom;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino;
using Rhino.Input;
using Rhino.Commands;
using Rhino.UI;

namespace MeshCommands
{
    static class GetExtensions
    {
        #region CurrentCoplanarResult

        /// <summary>
        /// The split-boundary choices live only in these static properties, not in settings, so
        /// they last for the session. AwaitResult writes them when the matching toggle is picked,
        /// and AppendSplitBoundaryOptions starts the toggles from them.
        /// </summary>
        public static bool CreateNgonsIsOn { get; set; } = true;
        public static bool DiscardUnsplitMeshesIsOn { get; set; } = true;
        public static bool CompleteOpenCutsIsOn { get; set; } = false;

        private const string CurrentCoplanarResult_CODE = "MeshIntersections.CurrentCoplanarResultMode";
        private const int CurrentCoplanarResult_DEFAULT = 2;

        /// <summary>
        /// Each index field holds the value returned by AddOptionToggle. Each OptionToggle is
        /// passed by ref, so the prompt updates its CurrentValue when it is clicked. AwaitResult
        /// compares go.OptionIndex() with the index and then reads CurrentValue.
        /// </summary>
        private static int CreateNgonsOptionIndex;
        private static OptionToggle CreateNgonsOptionObject;

        private static int DiscardUnsplitMeshesIndex;
        private static OptionToggle DiscardUnsplitMeshesOptionObject;

        private static int CompleteOpenCutsIndex;
        private static OptionToggle CompleteOpenCutsOptionObject;

        // Plug-in settings key of the toggle that marks the open ends of intersection cuts
        // with selected points. It does not alter the result.
        public const string MarkOpenCutsSettingKey = "MarkOpenCuts";

        /// <summary>
        /// -1 means the Mark toggle is not on the current prompt, and CheckMarkOpenCuts then
        /// returns false.
        /// </summary>
        private static int MarkOpenCutsIndex = -1;
        private static OptionToggle MarkOpenCutsOptionObject;

        /// <summary>
        /// Stored list position of the CoplanarFaces choice: 0 is Drop, 1 is Mesh and 2 is
        /// Polylines in the three-entry list. It is read and written through RhinoAppSettings so it
        /// persists across sessions, and it defaults to 2 when nothing is stored.
        /// </summary>
        internal static int CurrentCoplanarResult
        {
            get => RhinoAppSettings.GetInteger(CurrentCoplanarResult_CODE, CurrentCoplanarResult_DEFAULT);
            set => RhinoAppSettings.SetInteger(CurrentCoplanarResult_CODE, value);
        }
        #endregion CurrentResultMode
        #region Multiselect
        /// <summary>
        /// Selects objects with group selection on and sub-objects off. It returns Cancel if the
        /// prompt ends with anything but objects. On Success rhinoObjects holds go.Objects();
        /// otherwise it stays null. addOptions adds options before the first prompt, and
        /// doOnOptionSwitch receives the GetObject, the picked option index and the option on every
        /// click.
        /// </summary>
        public static Result GetMultipleObjectsAdvanced(string prompt, 
            out ObjRef[] rhinoObjects, 
            bool acceptNothing = false, 
            ObjectType filter = ObjectType.AnyObject, 
            GetObjectGeometryFilter customFilter = null, 
            Action<GetObject> addOptions = null,
            Action<GetObject, int, CommandLineOption> doOnOptionSwitch = null, 
            int minimumAmount = 1, 
            int maximumAmount = 0)
        {
            rhinoObjects = null;
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.AcceptNothing(acceptNothing);
                go.GeometryFilter = filter;
                go.GroupSelect = true;
                go.SubObjectSelect = false;
                // Objects already gathered are kept across GetMultiple calls and are not
                // unselected on exit, so re-prompting after an option click or a preselection adds
                // to the same set.
                go.EnableClearObjectsOnEntry(false);
                go.EnableUnselectObjectsOnExit(false);
                go.DeselectAllBeforePostSelect = false;

                if (customFilter != null)
                {
                    go.SetCustomGeometryFilter(customFilter);
                }
                if (addOptions != null)
                {
                    addOptions(go);
                }

                bool flag_deselectObjs = false;

                while (true)
                {
                    GetResult res = go.GetMultiple(minimumAmount, maximumAmount);
                    if (res == GetResult.Option)
                    {
                        // Preselection is switched off so the next GetMultiple waits for
                        // interactive picking instead of returning the highlighted objects again.
                        go.EnablePreSelect(false, true);
                        int optionIndex = go.OptionIndex();
                        doOnOptionSwitch?.Invoke(go, optionIndex, go.Option());
                        continue;
                    }
                    else if (res != GetResult.Object)
                    {
                        return Result.Cancel;
                    }
                    else if (go.ObjectsWerePreselected)
                    {
                        // A preselection is accepted once, then the prompt repeats with
                        // preselection off so more objects can be picked. The flag makes the
                        // preselected objects get unselected after the loop.
                        flag_deselectObjs = true;
                        go.EnablePreSelect(false, true);
                        continue;
                    }
                    // Only a post-selection that ends with objects leaves the loop.
                    break;
                }
                //Deselect objects if previously selected and input was a pre-selection.
                if (flag_deselectObjs)
                {
                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        RhinoObject rhinoObject2 = go.Object(i).Object();
                        if (rhinoObject2 != null)
                        {
                            rhinoObject2.Select(false);
                        }
                    }
                    // Redraws through the first object's document so the removed highlighting
                    // shows; this is skipped when no objects were gathered.
                    if (go.ObjectCount > 0)
                    {
                        go.Object(0).Object().Document.Views.Redraw();
                    }
                }
                rhinoObjects = go.Objects();
                return Result.Success;
            }
        }
        #endregion Multiselect
        #region Toleranty
        /// <summary>
        /// Tolerance list position, matching the list order in AppendToleranceOptions: 0 is Auto, 1
        /// is Document and 2 is Zero. It is held only in memory and is read by GetAdmendedTolerance
        /// and CheckAndPerformAmendements.
        /// </summary>
        private static int CurrentToleranceListValue = 0;
        /// <summary>
        /// Stays -1 until AppendToleranceOptions records the index of the option.
        /// </summary>
        private static int CurrentToleranceResultIndex = -1;

        /// <summary>
        /// Parameters are indices (current indices).
        /// </summary>
        private static int CurrentCoplanarResultIndex = -1;
        /// <summary>
        /// Remembers which CoplanarFaces list was shown, so AwaitResult can map the two-entry list
        /// back to stored values.
        /// </summary>
        private static bool CurrentCoplanarResultCanBeMesh = false; 



        public static void AppendToleranceOptions(this GetObject go)
        {
            CurrentToleranceResultIndex = go.AddOptionList(
                Localization.LocalizeCommandOptionName("Tolerance", 23),
                new LocalizeStringPair[]
                {
                    Localization.LocalizeCommandOptionValue("Auto", 27),
                    Localization.LocalizeCommandOptionValue("Document", 28),
                    Localization.LocalizeCommandOptionValue("Zero", 62)
                },
                CurrentToleranceListValue);
        }
        public static void AppendCoplanarOptions(this GetObject go, bool resultCanBeMesh)
        {
            CurrentCoplanarResultCanBeMesh = resultCanBeMesh;
            
            // The three-entry list shows the stored value directly, so positions and stored values
            // coincide.
            if (resultCanBeMesh)
            {
                CurrentCoplanarResultIndex = go.AddOptionList(
                    Localization.LocalizeCommandOptionName("CoplanarFaces", 24),
                    new LocalizeStringPair[]
                    {
                        Localization.LocalizeCommandOptionValue("Drop", 29),
                        Localization.LocalizeCommandOptionValue("Mesh", 30),
                        Localization.LocalizeCommandOptionValue("Polylines", 31)
                    },
                    CurrentCoplanarResult);
            }
            else
            {
                // The two-entry list shows Math.Min(stored, 1). A stored 1 or 2 appears as Keep,
                // and 0 appears as Drop.
                CurrentCoplanarResultIndex = go.AddOptionList(
                    Localization.LocalizeCommandOptionName("CoplanarFaces", 25),
                    new LocalizeStringPair[]
                    {
                        Localization.LocalizeCommandOptionValue("Drop", 32),
                        Localization.LocalizeCommandOptionValue("Keep", 34)
                    },
                    Math.Min(CurrentCoplanarResult, 1));
            }
        }

        public static bool MarkOpenCutsIsOn
        {
            // If the plug-in instance is null, the getter returns false and the setter does
            // nothing.
            get => MeshCommandsPlugIn.Instance?.Settings.GetBool(MarkOpenCutsSettingKey, false) ?? false;
            set => MeshCommandsPlugIn.Instance?.Settings.SetBool(MarkOpenCutsSettingKey, value);
        }

        public static void AppendMarkOpenCutsOption(this GetObject go)
        {
            // The toggle starts from the persisted setting, so the prompt shows the last saved
            // choice.
            MarkOpenCutsOptionObject = new OptionToggle(MarkOpenCutsIsOn,
                Localization.LocalizeCommandOptionValue("No", 78),
                Localization.LocalizeCommandOptionValue("Yes", 79));
            MarkOpenCutsIndex = go.AddOptionToggle(
                Localization.LocalizeCommandOptionName(MarkOpenCutsSettingKey, 77),
                ref MarkOpenCutsOptionObject);
        }

        /// <summary>
        /// Reads the Mark option's (persisted) state if the option selected last was the mark
        /// toggle; returns whether it was.
        /// </summary>
        public static bool CheckMarkOpenCuts(this GetObject go)
        {
            // AppendAllOptions sets the index to -1, so AppendMarkOpenCutsOption has to run after
            // it for this toggle to be recognized.
            if (MarkOpenCutsIndex < 0 || go.OptionIndex() != MarkOpenCutsIndex)
            {
                return false;
            }
            MarkOpenCutsIsOn = MarkOpenCutsOptionObject.CurrentValue;
            return true;
        }

        /// <summary>
        /// Puts a point, selected, at every open end recorded on the boolean results.
        /// </summary>
        public static void MarkOpenCutEnds(this RhinoDoc doc, IReadOnlyCollection<Point3d> ends)
        {
            // Each point is selected as it is added, so afterwards the selection holds every
            // marker. The message reports ends.Count, which is 0 with no points added for an empty
            // collection.
            foreach (Point3d pt in ends)
            {
                Guid id = doc.Objects.AddPoint(pt);
                doc.Objects.Select(id, true);
            }
            RhinoApp.WriteLine(Localization.LocalizeString(
                "{0} points mark where an intersection stops inside the mesh, so the cut separates nothing. Close the gap there, or use MeshSplit with CompleteOpenCuts=Yes.", 76),
                ends.Count);
        }

        /// <summary>
        /// Appends the CreateNgons, DiscardUnsplitMeshes and CompleteOpenCuts toggle options,
        /// which parameterize the mesh faces produced at the split boundary.
        /// </summary>
        public static void AppendSplitBoundaryOptions(this GetObject go)
        {
            // Each toggle starts from its current static value, so the prompt shows the last
            // choice; the same pattern repeats for DiscardUnsplitMeshes and CompleteOpenCuts.
            CreateNgonsOptionObject = new OptionToggle(CreateNgonsIsOn,
                Localization.LocalizeCommandOptionName("No", 44),
                Localization.LocalizeCommandOptionName("Yes", 45));
            CreateNgonsOptionIndex = go.AddOptionToggle(
                Localization.LocalizeCommandOptionName("CreateNgons", 46),
                ref CreateNgonsOptionObject);
            DiscardUnsplitMeshesOptionObject = new OptionToggle(DiscardUnsplitMeshesIsOn,
                Localization.LocalizeCommandOptionValue("No", 48),
                Localization.LocalizeCommandOptionValue("Yes", 49));
            DiscardUnsplitMeshesIndex = go.AddOptionToggle(
                Localization.LocalizeCommandOptionName("DiscardUnsplitMeshes", 46),
                ref DiscardUnsplitMeshesOptionObject);

            CompleteOpenCutsOptionObject = new OptionToggle(CompleteOpenCutsIsOn,
                Localization.LocalizeCommandOptionValue("No", 48),
                Localization.LocalizeCommandOptionValue("Yes", 49));
            CompleteOpenCutsIndex = go.AddOptionToggle(
                Localization.LocalizeCommandOptionName("CompleteOpenCuts", 67),
                ref CompleteOpenCutsOptionObject);
        }

        /// <summary>
        /// Resets every stored option index to -1 first, so indices from an earlier prompt cannot
        /// match options on this one. It then adds Tolerance and CoplanarFaces, and the three split
        /// toggles only when supportsSplitBoundary is true. resultIsOnlyMesh selects the
        /// three-entry CoplanarFaces list.
        /// </summary>
        public static void AppendAllOptions(this GetObject go, bool resultIsOnlyMesh,
            bool supportsSplitBoundary = false)
        {
            CurrentCoplanarResultIndex = -1;
            CurrentToleranceResultIndex = -1;
            CreateNgonsOptionIndex = -1;
            DiscardUnsplitMeshesIndex = -1;
            CompleteOpenCutsIndex = -1;
            MarkOpenCutsIndex = -1;
            AppendToleranceOptions(go);
            AppendCoplanarOptions(go, resultIsOnlyMesh);
            if (supportsSplitBoundary)
            {
                AppendSplitBoundaryOptions(go);
            }
        }
        /// <summary>
        /// Overload for a fixed minimum count; it wraps min in a lambda.
        /// </summary>
        public static bool AwaitResult(this GetObject go, int min = 1, Func<int, int, bool> other = null, int maxAmount = 0)
        {
            return GetExtensions.AwaitResult(go, () => min, other, maxAmount);
        }
        /// <summary>
        /// Loops while GetMultiple returns Option. Known options are handled here; any other option
        /// goes to other with its index and list position (-1 if none), and other returning false
        /// ends the loop. An unmatched option with no handler throws InvalidOperationException. min
        /// is re-evaluated on every pass. Returns true only when the prompt ended with at least one
        /// object.
        /// </summary>
        public static bool AwaitResult(this GetObject go, Func<int> min, Func<int, int, bool> other = null, int maxAmount = 0)
        {
            while (go.GetMultiple(min(), maxAmount) == Rhino.Input.GetResult.Option)
            {
                if (CheckTolerance(go)) { continue; }
                if (go.OptionIndex() == CurrentCoplanarResultIndex)
                {
                    int selected_option = go.Option().CurrentListOptionIndex;
                    // In the two-entry list, position 1 is Keep and is stored as 2 (Polylines).
                    // Picking Keep stores 2, and the next prompt shows Math.Min(2, 1) = 1, which
                    // is Keep again.
                    if (selected_option == 1 && !CurrentCoplanarResultCanBeMesh)
                    {
                        selected_option = 2;
                    }
                    CurrentCoplanarResult = selected_option;
                }
                else if (go.OptionIndex() == CreateNgonsOptionIndex)
                {
                    CreateNgonsIsOn = CreateNgonsOptionObject.CurrentValue;
                }
                else if (go.OptionIndex() == DiscardUnsplitMeshesIndex)
                {
                    DiscardUnsplitMeshesIsOn = DiscardUnsplitMeshesOptionObject.CurrentValue;
                }
                else if (go.OptionIndex() == CompleteOpenCutsIndex)
                {
                    CompleteOpenCutsIsOn = CompleteOpenCutsOptionObject.CurrentValue;
                }
                else if (CheckMarkOpenCuts(go))
                {
                    // persisted already
                }
                else if (other != null)
                {
                    // After this break, go.Result() still reports the option pick rather than
                    // Object, so the method returns false.
                    if (!other(go.OptionIndex(), go.Option()?.CurrentListOptionIndex ?? -1)) { break; }
                }
                else
                {
                    throw new InvalidOperationException("Unexpected list value");
                }
            }

            return go.Result() == GetResult.Object && go.ObjectCount > 0;
        }
        public static bool CheckTolerance(this GetObject go)
        {
            if (go.OptionIndex() == CurrentToleranceResultIndex)
            {
                // Only the list position is stored; GetAdmendedTolerance converts it to a number
                // later.
                CurrentToleranceListValue = go.Option().CurrentListOptionIndex;
                return true;
            }
            return false;
        }
        #endregion Toleranty
        #region Misc
        public static Mesh ExtractMeshFromObject(this RhinoObject rhinoObject,
            BoundingBox? box = null, Vector3d? vector = null, MeshingParameters p = null)
        {
            /// <summary> Used to convert objects of ObjectType Mesh, Surface, Extrusion or Extrusion curve into a mesh.
            /// Always returns the first found and Joined mesh to the object. </summary>
            /// <param name="rhinoObject">Object to extract mesh(es) from</param>
            /// <param name="p">Parameters for CreateFromCurveExtrusion. MUST BE NON-NULL
            /// if rhinoObject is an Extrusion curve.</param>
            if (rhinoObject == null)
            {
                return null;
            }
            // Meshes are returned as their own geometry, surface-like types use their preview
            // meshes, and curves are extruded. Any other type throws ArgumentException.
            switch (rhinoObject.ObjectType)
            {
                case ObjectType.Mesh:
                    return rhinoObject.Geometry as Mesh;
                case ObjectType.Surface:
                case ObjectType.Extrusion:
                case ObjectType.PolysrfFilter:
                case ObjectType.Brep:
                    // If the object has no preview meshes yet, they are created with its render
                    // mesh parameters and read again; null is returned if none can be made.
                    Mesh[] RenderMeshes = rhinoObject.GetMeshes(MeshType.Preview);
                    if (RenderMeshes == null || RenderMeshes.Length == 0)
                    {
                        var numMeshesGenerated =
                            rhinoObject.CreateMeshes(MeshType.Preview, rhinoObject.GetRenderMeshParameters(), false);
                        if (numMeshesGenerated == 0)
                        {
                            return null;
                        }
                        RenderMeshes = rhinoObject.GetMeshes(MeshType.Preview);
                    }
                    var output_mesh = RenderMeshes[0];
                    // With three preview meshes, meshes 1 and 2 are appended onto mesh 0, and mesh
                    // 0 is returned alone.
                    if (RenderMeshes.Length > 1)
                    {
                        output_mesh.Append(
                            RenderMeshes.Where((_, i) => i > 0));
                    }
                    return output_mesh;
                case ObjectType.Curve: //curve must be closed or planar, otherwise CreateFromCurveExtrusion will return null.
                    // If box, vector or p is missing, ArgumentNullException is thrown before any
                    // extrusion is attempted.
                    if (!box.HasValue || !vector.HasValue || p == null)
                    {
                        throw new ArgumentNullException(
                            "All default parameters must have a value when rhinoObject is curve.");
                    }
                    return Mesh.CreateFromCurveExtrusion(rhinoObject.Geometry as Curve, vector.Value, p, box.Value);
                default:
                    throw new ArgumentException("Unexpected rhinoObject type in ExtractMeshesFromObject.");
            }
        }
        #endregion Misc
        #region Amendments
        /// <summary>
        /// Converts the Tolerance choice into a number. A null document gives NaN, Zero gives a
        /// fixed small constant, Document gives the model absolute tolerance, and Auto gives that
        /// tolerance times Intersection.MeshIntersectionsTolerancesCoefficient. For example, a
        /// document tolerance of 0.01 with Auto gives 0.01 times the coefficient, or 0.01 unchanged
        /// if the coefficient is not a valid double.
        /// </summary>
        internal static double GetAdmendedTolerance(this RhinoDoc doc)
        {
            if (doc == null)
            {
                return double.NaN;
            }
            if (CurrentToleranceListValue == 2)
            {
                return 2.3283064365386963e-09;
            }

            double tol = doc.ModelAbsoluteTolerance;
            double coeff =
                CurrentToleranceListValue == 0 ?
                    Intersection.MeshIntersectionsTolerancesCoefficient : 1;
            if (RhinoMath.IsValidDouble(coeff))
            {
                tol *= coeff;
            }
            return tol;
        }
        /// <summary>
        /// If RequireIterativeCleanup returns false, CreateFromIterativeCleanup is not called. Note that
        /// sometimes a mesh will pass should_weld_aggressively test but not really require a cleanup, typical example
        /// being a large mesh with folds and a tight tolerance (<1e-6).
        /// </summary>
        internal static bool CheckAndPerformAmendements(this IList<Mesh> meshes, double tolerance,
            IList<Mesh> extrameshes = null, bool[] modified = null)
        {
            // Aggressive welding is allowed only with Auto and a coefficient other than 1. With
            // Document or Zero, or with a coefficient of 1, a needed cleanup only prints advice.
            bool should_weld_aggressively = !(
                (CurrentToleranceListValue == 0 ?
                   Intersection.MeshIntersectionsTolerancesCoefficient : 1) == 1
            );
            // X is the combined list given to the cleanup: all meshes first, then each extra mesh
            // that matches none of them.
            List<Mesh> X = meshes.ToList();
            List<int> X_to_extrameshesMap = null;
            if (extrameshes != null)
            {
                X_to_extrameshesMap  = new List<int>();
                for (int i = 0; i < extrameshes.Count; i++)
                {
                    //don't use LINQ, hard to compare meshes lingusitically by
                    //a simple comparison -- a reference is needed
                    int co_actualIndex = -1;
                    for (int j = 0; j < meshes.Count; j++)
                    {
                        if (GeometryBase.GeometryEquals(meshes[j], extrameshes[i]))
                        {
                            co_actualIndex = j;
                            break;
                        }
                    }
                    if (co_actualIndex == -1)
                    {
                        X.Add(extrameshes[i]);
                        // A map value k >= 0 means X[meshes.Count + k], and a negative value ~j
                        // means the extra mesh matched meshes[j]. For example, with 3 meshes and
                        // extrameshes [A equal to meshes[1], B new], B goes to X[3] and the map is
                        // [~1 = -2, 0].
                        X_to_extrameshesMap.Add(X.Count - 1 - meshes.Count);
                    }
                    else
                    {
                        X_to_extrameshesMap.Add(~co_actualIndex);
                    }
                }
            }
            bool needs_cleaning = Mesh.RequireIterativeCleanup(X, tolerance);

            if (modified != null)
            {
                // modified is cleared first, so afterwards it marks only the meshes replaced by
                // this call; it is indexed like meshes.
                Array.Clear(modified, 0, modified.Length);
            }

            if (needs_cleaning)
            {
                if (should_weld_aggressively)
                {
                    RhinoApp.Write(
                        Localization.LocalizeString(
                            "Mesh has features that require a cleanup step. A preprocess step will attempt to merge features to {0:G} units. This option can be changed.\n", 15),
                        tolerance);
                    var refixed_meshes = Mesh.CreateFromIterativeCleanup(X, tolerance);
                    if (refixed_meshes != null)
                    {
                        // refixed_meshes is indexed like X, and a null entry leaves that mesh
                        // unchanged.
                        for (int i = 0; i < meshes.Count; i++)
                        {
                            if (refixed_meshes[i] != null)
                            {
                                meshes[i] = refixed_meshes[i];
                                if (modified != null) { modified[i] = true; }
                            }
                        }
                        if (extrameshes != null)
                        {
                            for (int i = 0; i < extrameshes.Count; i++)
                            {
                                // Decodes the map: with 3 meshes, -2 reads refixed_meshes[1] and 0
                                // reads refixed_meshes[3].
                                int iX = X_to_extrameshesMap[i];
                                if (iX < 0)
                                {
                                    if (refixed_meshes[~iX] != null)
                                    {
                                        extrameshes[i] = refixed_meshes[~iX];
                                    }
                                }
                                else if (refixed_meshes[iX + meshes.Count] != null)
                                {
                                    extrameshes[i] = refixed_meshes[iX + meshes.Count];
                                }
                            }
                        }
                    }
                }
                else
                {
                    RhinoApp.Write(
                        Localization.LocalizeString(
                            "Mesh has features that require a cleanup step with this tolerance. Consider adjusting document tolerance, or improve the mesh.\n", 16),
                        tolerance);
                }

                RhinoApp.Write(
                    Localization.LocalizeString(
                        "Consider also running _MeshRepair.\n", 17)
                    );
            }
            // True only when no cleanup was needed; it is false whenever cleanup was required,
            // even if the cleanup ran and replaced meshes.
            return !needs_cleaning;
        }
        #endregion Amendments
    }
}
