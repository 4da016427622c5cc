/*
 * Three test commands and two custom types exercise subdivision display and crease analysis on
 * meshes. TestToSubD swaps each picked mesh for a SubdObject that keeps a private copy as its
 * control cage. That object draws the cage as wires in wireframe modes, and in shaded modes draws
 * a Catmull-Clark refinement that is computed on the first shaded draw and then cached.
 * TestCreaseAnalysis registers CreaseAnalysisMode and switches it on for picked meshes; the mode
 * reads auto-crease flags per vertex, masks them with the active style and colors each vertex from
 * that style's table. TestCreaseAnalysisOff finds the registered mode and switches it off on every
 * document object.
 */
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry.MeshRefinements;
using System.Collections.Generic;

namespace MeshCommands
{
  [CommandStyle(Style.ScriptRunner)]
  [Guid("48ef30d1-96c1-498b-9d57-e9e2fccb08b6")]
  public class TestToSubdCommand : Command
  {
    /// <summary>
    /// Each construction overwrites the shared static, so Instance returns the most recently built
    /// command, or null before any has been built.
    /// </summary>
    public TestToSubdCommand()
    {
      _instance = this;
    }

    private static TestToSubdCommand _instance;
    public static TestToSubdCommand Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "TestToSubD"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      ObjRef[] objRef;
      // Passing false means an empty selection is not accepted; a cancel or any other non-success
      // result is returned to the caller unchanged.
      var rc = RhinoGet.GetMultipleObjects("Select some meshes", false, ObjectType.Mesh, out objRef);
      if (rc != Result.Success)
        return rc;
      for (int i = 0; i < objRef.Length; i++)
      {
        // The mesh is duplicated so the custom object holds its own control cage, separate from
        // the geometry of the object it replaces.
        SubdObject obj = new SubdObject(objRef[i].Mesh().DuplicateMesh(), 1);
        // Each picked object is replaced in turn, and a single redraw after the loop covers them
        // all.
        doc.Objects.Replace(objRef[i], obj);
      }
      doc.Views.Redraw();
      return Result.Success;
    }
  }

  /// <summary>
  /// A mesh object that draws itself: the control mesh passed in serves both as the base geometry
  /// and as the wire cage, and m_subdMesh caches its refinement.
  /// </summary>
  class SubdObject : CustomMeshObject
  {
    private Mesh m_controlMesh;
    private Mesh m_subdMesh;
    private int m_level;

    /// <summary>
    /// This constructor sets only the level and leaves both meshes null, so ShowInnerSurface skips
    /// drawing.
    /// </summary>
    public SubdObject()
    {
      m_level = 1;
    }

    public SubdObject(Mesh controlMesh, int level)
      : base(controlMesh)
    {
      // A null mesh is rejected, so an object built this way always has a cage to draw and a
      // source for the refinement.
      if (controlMesh == null)
        throw new System.ArgumentNullException("controlMesh");
      m_controlMesh = controlMesh;
      m_level = level;
    }

    protected override void OnDraw(DrawEventArgs e)
    {
      // The two tests are independent. A mode whose pipeline needs both wireframe and shading
      // draws the cage and the refined surface, and the cage appears only when the mode shows
      // curves.
      if (e.Viewport.DisplayMode.WireframePipelineRequired && e.Viewport.DisplayMode.DisplayAttributes.ShowCurves)
      {
        ShowControlCage(e);
      }
      if (e.Viewport.DisplayMode.ShadedPipelineRequired)
      {
        ShowInnerSurface(e);
      }
    }


    private void ShowControlCage(DrawEventArgs e)
    {
      Color colour;
      // IsSelected returns 1 or 2 for its two selected states and 0 otherwise. Either selected
      // state gets the yellow highlight unless the display mode ignores highlights, in which case
      // the normal mesh-wire color is kept.
      if (IsSelected(false) == 1 || IsSelected(false)==2)
      {
        if (!e.Viewport.DisplayMode.DisplayAttributes.IgnoreHighlights)
          colour = Color.Yellow;
        else
          colour = e.Viewport.DisplayMode.DisplayAttributes.MeshSpecificAttributes.AllMeshWiresColor;
      }
      else
        colour = e.Viewport.DisplayMode.DisplayAttributes.MeshSpecificAttributes.AllMeshWiresColor;
      e.Display.DrawMeshWires(m_controlMesh, colour);
    }

    private void ShowInnerSurface(DrawEventArgs e)
    {
      // Refinement runs only on the first shaded draw. The control mesh is fixed after
      // construction, so the cached result stays in step with it.
      if (m_subdMesh == null && m_controlMesh != null)
      {
        m_subdMesh = Mesh.CreateRefinedCatmullClarkMesh(m_controlMesh, null);
      }
      // If refinement produced null, nothing is shaded and the next draw tries again; the material
      // is disposed after each draw.
      if (m_subdMesh != null)
        using (var material = new DisplayMaterial(Color.Gray))
          e.Display.DrawMeshShaded(m_subdMesh, material);
    }
  }

  [Guid("1907570e-b3ba-410e-aa51-af2531c9dffe")]
  [CommandStyle(Style.ScriptRunner)]
  public class TestCreaseAnalysisCommand : Command
  {
    public TestCreaseAnalysisCommand()
    {
      _instance = this;
    }

    private static TestCreaseAnalysisCommand _instance;
    public static TestCreaseAnalysisCommand Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "TestCreaseAnalysis"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Register returns the mode instance for the CreaseAnalysisMode type, and that same instance
      // is used to test and enable each object.
      var analysisMode = VisualAnalysisMode.Register(typeof(CreaseAnalysisMode));

      const ObjectType objType = ObjectType.Mesh;

      ObjRef[] objRefs;
      // Only mesh objects can be picked, which matches what ObjectSupportsAnalysisMode accepts.
      Result rc = RhinoGet.GetMultipleObjects("Select meshes for crease analysis", false, objType, out objRefs);
      if (rc != Result.Success)
        return rc;

      int count = 0;
      for (int i = 0; i < objRefs.Length; i++)
      {
        RhinoObject rhObj = objRefs[i].Object();
        // Objects already in the mode are skipped and only successful enables are counted. For
        // example, picking three meshes when one is already analysed reports at most 2.
        if (!rhObj.InVisualAnalysisMode(analysisMode))
        {
          if (rhObj.EnableVisualAnalysisMode(analysisMode, true))
          {
            count++;
          }
        }
      }

      doc.Views.Redraw();
      RhinoApp.WriteLine("{0} objects were put into {1} mode.", count, EnglishName);

      return Result.Success;
    }

    private void RemoveOFormReference(object sender, System.EventArgs e)
    {
      TestCreaseAnalysisOffCommand.TurnOffAnalysis(RhinoDoc.ActiveDoc);
    }
  }

  [Guid("0A8CE87D-A8CB-4A41-9DE2-5B3957436AEE")]
  [CommandStyle(Style.ScriptRunner)]
  public class TestCreaseAnalysisOffCommand : Command
  {
    public TestCreaseAnalysisOffCommand()
    {
      _instance = this;
    }
    private static TestCreaseAnalysisOffCommand _instance;
    public static TestCreaseAnalysisOffCommand Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "TestCreaseAnalysisOff"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      TurnOffAnalysis(doc);
      return Result.Success;
    }

    internal static void TurnOffAnalysis(RhinoDoc doc)
    {
      // Find returns null when the mode was never registered; in that case no object is touched,
      // but the message is still printed.
      var mode = VisualAnalysisMode.Find(typeof(CreaseAnalysisMode));
      if (mode != null)
      {
        // Every document object is switched off, whether or not it had the mode enabled.
        foreach (RhinoObject obj in doc.Objects)
        {
          obj.EnableVisualAnalysisMode(mode, false);
        }
        doc.Views.Redraw();
      }
      RhinoApp.WriteLine("TestCreaseAnalysis is off.");
    }
  }

  /// <summary>
  /// A false-color analysis that colors mesh vertices by crease and valence class. _runningMode
  /// chooses both the color table and the flag bits that are kept; it starts at All.
  /// </summary>
  public class CreaseAnalysisMode : VisualAnalysisMode
  {
    #region constructors
    public CreaseAnalysisMode()
    {
      // Unique ends up pointing at the most recently constructed instance.
      Unique = this;
    }
    #endregion

    #region pulic Static/Const
    public static CreaseAnalysisMode Unique { get; private set; }
    #endregion

    #region overrides

    public override string Name { get { return "TestCreaseAnalysis"; } }

    public override AnalysisStyle Style { get { return AnalysisStyle.FalseColor; } }

    internal Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle ActiveAnalysisStyle
    {
      get { return _runningMode; }
      set
      {
        // Values the enum does not define are rejected, including flag combinations with no named
        // member, so they never reach GetDefault.
        if (!System.Enum.IsDefined(typeof(Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle), value))
          throw new System.ArgumentOutOfRangeException();
        _runningMode = value;
      }
    }

    public override bool ObjectSupportsAnalysisMode(RhinoObject obj)
    {
      // Only mesh objects support the mode; every other object type is left out.
      return obj is MeshObject;
    }

    protected override void UpdateVertexColors(RhinoObject obj, Mesh[] meshes)
    {
      // The tag is built once per call and shared by all meshes of the object, because it depends
      // only on the serial number and the active color table.
      var tag = GetMappingTag(obj.RuntimeSerialNumber);

      var colorDict = GetDefault(_runningMode);
      for (int i = 0; i < meshes.Length; i++)
      {
        Mesh m = meshes[i];
        Rhino.Geometry.Collections.MeshVertexColorList colors = m.VertexColors;

        // Resizing the color list makes colors[j] valid for every vertex index in the loop below.
        if (colors.Count != m.Vertices.Count)
          colors.Count = m.Vertices.Count;
        // vals holds one flag value per vertex, indexed the same way as m.Vertices.
        var vals = m.ComputeAutoCreaseInformation();
        for (int j = 0; j < m.Vertices.Count; j++)
        {
          // The AND keeps only the flag bits present in the active style value. What remains must
          // match a table key exactly; any combination the table lacks falls back to the Unknown
          // color, which all three tables define.
          var tVal = (Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType)(vals[j] & (int)_runningMode);
          Color lookupColor;
          if (!colorDict.TryGetValue(tVal, out lookupColor))
            lookupColor = colorDict[Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.Unknown];
          colors[j] = lookupColor;
        }
        // Stamping the tag on the colors records which object and which color table produced them.
        m.VertexColors.Tag = tag;
      }
    }

    /// <summary>
    /// Returns the shared static table itself, not a copy. A caller that edits it changes the
    /// colors of every later update, and GetMappingTag then yields a different CRC. An undefined
    /// style throws.
    /// </summary>
    internal static IDictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color> GetDefault(Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle analysisStyle)
    {
      switch (analysisStyle)
      {
        case Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle.Topology:
          return _defaultTopology;
        case Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle.Creasing:
          return _defaultCreasing;
        case Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle.All:
          return _defaultAll;
        default:
          throw new System.ArgumentOutOfRangeException("analysisStyle");
      }
    }

    /// This display mode does use isocurves.
    public override bool ShowIsoCurves => true;

    /// <summary>
    /// Each key here combines a crease flag with a valence or condition flag, so it can match the
    /// masked value when the style is All.
    /// </summary>
    internal static readonly Dictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color> _defaultAll =
      new Dictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color>()
      {
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseFirmness | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE4, Color.FromArgb(255, 255, 0, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseSmooth | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE4, Color.FromArgb(255, 0, 255, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseSharp | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE4, Color.FromArgb(255, 250, 250, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseSharp | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE5, Color.FromArgb(255, 255, 0, 255)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseFirmness | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE5, Color.FromArgb(255, 0, 0, 200)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseFirmness | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE6, Color.FromArgb(255, 0, 0, 200)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseFirmness | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE8, Color.FromArgb(255, 0, 0, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseFirmness | Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ConditionSingular, Color.FromArgb(255, 255, 255, 255)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.Unknown, Color.FromArgb(255, 0, 0, 0)},
      };

      /// <summary>
      /// The keys in this table are valence or condition flags on their own.
      /// </summary>
      internal static readonly Dictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color> _defaultTopology =
      new Dictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color>()
      {
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE4, Color.FromArgb(255, 128, 128, 128)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE5, Color.FromArgb(255, 215, 245, 255)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE6, Color.FromArgb(255, 255, 128, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ValenceE8, Color.FromArgb(255, 255, 255, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.ConditionSingular, Color.FromArgb(255, 255, 255, 255)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.Unknown, Color.FromArgb(255, 0, 0, 0)},
      };

    /// <summary>
    /// The keys in this table are crease flags on their own.
    /// </summary>
    internal static readonly Dictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color> _defaultCreasing =
      new Dictionary<Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType, Color>()
      {
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseSmooth, Color.FromArgb(255, 0, 0, 200)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseSharp, Color.FromArgb(255, 255, 255, 255)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.CreaseFirmness, Color.FromArgb(255, 255, 0, 0)},
        {Rhino.PrivateMeshCommands.MeshTypes.LogicVertexType.Unknown, Color.FromArgb(255, 0, 0, 0)},
      };

    #endregion

    #region private tools

    /// This is a helper function.
    Rhino.Render.MappingTag GetMappingTag(uint serialNumber)
    {
      // The tag carries this mode's Id, so the colors are identified with this analysis.
      Rhino.Render.MappingTag tag = new Rhino.Render.MappingTag();
      tag.Id = Id;
      tag.MeshTransform = Transform.Identity;

      // The CRC is seeded with the object's serial number and then folded with each key and its
      // ARGB color. Two different objects, or a changed table entry, therefore give different
      // values.
      uint mappingCRC = serialNumber;
      var colorDict = GetDefault(_runningMode);
      foreach (var kvp in colorDict)
      {
        mappingCRC = RhinoMath.CRC32(mappingCRC, (int)kvp.Key);
        mappingCRC = RhinoMath.CRC32(mappingCRC, kvp.Value.ToArgb());
      }
      tag.MappingCRC = mappingCRC;
      return tag;
    }

    /// <summary>
    /// The default style All selects _defaultAll and the widest mask.
    /// </summary>
    private Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle _runningMode = Rhino.PrivateMeshCommands.MeshTypes.CreaseAnalysisStyle.All;
    #endregion
  }
}
