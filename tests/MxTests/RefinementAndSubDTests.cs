/*
 * Checks the Catmull-Clark and Loop refinement commands, the crease modes of refinement, the
 * conversion of meshes to SubD objects and the crease analysis display, mostly on a unit box
 * imported as OBJ text. Refined points are judged by where they land. Inside counts the vertices
 * strictly within the unit cube, which tells points left on the box's surface apart from points
 * pulled inward. A few tests call the library directly, through RefinementSettings,
 * SubDFromMeshCommandParameters or a registered CreaseAnalysisMode. They put back the history
 * recording switch and the analysis style they change.
 */
using System.Drawing;
using System.Linq;
using MeshCommands;
using MeshCommands.Commands;
using NUnit.Framework;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.MeshRefinements;
using Rhino.PrivateMeshCommands.MeshTypes;

namespace MxTests
{
  public class RefinementAndSubDTests : HostTest
  {
    /// <summary>
    /// Objects are taken in the document's enumeration order, so index 0 is the first imported mesh
    /// and later indices are the meshes commands add.
    /// </summary>
    Mesh MeshAt(int index) => (Mesh)Doc.Objects.ElementAt(index).Geometry;

    static Point3d[] Points(Mesh mesh) => Enumerable.Range(0, mesh.Vertices.Count).Select(mesh.Vertices.Point3dAt).ToArray();

    /// <summary>
    /// Each coordinate must lie more than 1e-9 inside 0 to 1, so a vertex on any face, edge or
    /// corner of the unit cube is not counted.
    /// </summary>
    static int Inside(Mesh mesh) => Points(mesh).Count(p => new[] { p.X, p.Y, p.Z }.All(c => c > 1e-9 && c < 1 - 1e-9));

    [Test]
    public void TestMeshRefineCatmullClarkMakesQuadsPulledInside()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      Doc.Objects.Select(Doc.Objects.First().Id);
      Run("TestMeshRefineCatmullClark Level=1 Mode=Replace CreaseEdges=Smooth _Enter");
      Assert.That(Doc.Objects.Single().IsSelected(false), Is.EqualTo(0), "the preselected mesh is unselected");
      Mesh refined = MeshAt(0);
      // Level 1 splits each of the box's six quads into four, which gives 24 quads.
      Assert.That(refined.Faces.Count(f => f.IsQuad), Is.EqualTo(24));
      Assert.That(Inside(refined), Is.EqualTo(20), "all but the six face points");
    }

    [Test]
    public void TestMeshRefineLoopAddsFourTrianglesEachTriangle()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      // Mode=Add keeps the box, so the refined mesh is MeshAt(1). Its 48 faces are 12 triangles
      // split four ways, and its 26 vertices are 8 corners plus one on each of 18 edges.
      StringAssert.IsMatch(@"2 box \S+ Mesh vertices=26 faces=48 closed",
        Run("TestMeshRefineLoop box Level=1 Mode=Add CreaseEdges=Smooth Formula=Warren _Enter List"));
      Assert.That(MeshAt(1).Faces.All(f => f.IsTriangle));
    }

    [Test]
    public void CreaseEdgesKeepTheirEdgesSharp()
    {
      // A welded cube whose top face has vertices of its own: its rim is marked as a crease.
      var cube = new Mesh();
      for (int i = 0; i < 12; i++)
        cube.Vertices.Add(i & 1, (i >> 1) & 1, i < 4 ? 0 : 1);
      // The five lower faces share vertices 0 to 7, while the top face uses only 8 to 11, so it
      // meets the sides along naked edges.
      foreach (int[] f in new[] { new[] { 0, 2, 3, 1 }, new[] { 0, 1, 5, 4 }, new[] { 1, 3, 7, 5 }, new[] { 3, 2, 6, 7 }, new[] { 2, 0, 4, 6 }, new[] { 8, 9, 11, 10 } })
        cube.Faces.AddFace(f[0], f[1], f[2], f[3]);
      System.Func<Mesh, CreaseEdges, Point3d[]> refine = (m, mode) =>
        Points(Mesh.CreateRefinedCatmullClarkMesh(m, new RefinementSettings { Level = 1, NakedEdgeMode = mode }));

      // Smooth pulls every new top point below z = 1 except the top face point.
      Assert.That(refine(cube, CreaseEdges.Smooth).Count(p => p.Z == 1), Is.EqualTo(1), "only the top face point");
      Assert.That(refine(cube, CreaseEdges.MarkedCreases).Count(p => p.Z == 1), Is.EqualTo(9), "rim corners, rim edges, top face");
      Assert.That(refine(cube, CreaseEdges.Auto).Count(p => p.X % 1 == 0 && p.Y % 1 == 0 && p.Z % 1 == 0), Is.EqualTo(8), "right-angled edges keep the corners");

      // Replacing the top face with a copy of the bottom leaves 8 to 11 unused and the box open,
      // its naked rim at z = 1 made of vertices 4 to 7.
      cube.Faces.SetFace(5, new MeshFace(0, 2, 3, 1));
      Assert.That(refine(cube, CreaseEdges.MarkedCreases).Count(p => p.Z == 1), Is.EqualTo(0));
      // Eight points stay at z = 1: the four rim corners and one new point on each of the four rim
      // edges.
      Assert.That(refine(cube, CreaseEdges.MarkedAndNakedCreases).Count(p => p.Z == 1), Is.EqualTo(8), "the naked rim stays");
    }

    [Test]
    public void LevelValidatorRefusesNegativeLevels()
    {
      var command = new MeshRefineCatmullClarkCommand();
      command.Settings.SetInteger(RefinementCommandBase.g_level_setting_string, 3);
      // The validator rejects -1, so the stored level stays 3 and the fallback 1 is not used.
      command.Settings.SetInteger(RefinementCommandBase.g_level_setting_string, -1);
      Assert.That(command.Settings.GetInteger(RefinementCommandBase.g_level_setting_string, 1), Is.EqualTo(3));
    }

    [Test]
    public void TestToSubDReplacesMeshesWithSubDObjects()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      System.Guid id = Doc.Objects.First().Id;
      Run("TestToSubD box _Enter");
      // The SubD object takes the mesh's place and keeps its Id.
      Assert.That(Doc.Objects.Single(), Is.InstanceOf<SubdObject>().And.Property("Id").EqualTo(id));
      using (Bitmap picture = Doc.Views.ActiveView.CaptureToBitmap(new Size(800, 600)))
      {
        Point3d centre = Doc.Views.ActiveView.ActiveViewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen) * new Point3d(0.5, 0.5, 0.5);
        // Counts grey pixels darker than 130 in the 11 by 11 square around the projected box
        // centre; all 121 must be shaded.
        int shaded = Enumerable.Range(-5, 11).Sum(dx => Enumerable.Range(-5, 11).Select(dy => picture.GetPixel((int)centre.X + dx, (int)centre.Y + dy))
          .Count(c => c.R == c.G && c.G == c.B && c.R < 130));
        Assert.That(shaded, Is.EqualTo(121), "the refined surface shaded in grey, on a lighter background");
      }
    }

    [Test]
    public void TestCreaseAnalysisColoursMeshesAndOffTakesThemOut()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1, 2));
      StringAssert.Contains("1 objects were put into TestCreaseAnalysis mode.", Run("TestCreaseAnalysis box _Enter"));
      StringAssert.Contains("colored analysis=TestCreaseAnalysis", Run("List"));
      Color[] colors = Enumerable.Range(0, MeshAt(0).Vertices.Count).Select(i => MeshAt(0).VertexColors[i]).ToArray();
      Assert.That(colors.Count(c => c.ToArgb() == Color.FromArgb(0, 255, 0).ToArgb()), Is.EqualTo(6), "flat centres: smooth, four edges");
      Assert.That(colors.Count(c => c.ToArgb() == Color.FromArgb(250, 250, 0).ToArgb()), Is.EqualTo(48), "on the box's edges: sharp");
      Run("TestCreaseAnalysisOff");
      Assert.That(Run("List"), Does.Not.Contain("colored").And.Not.Contain("analysis="));
    }

    [Test]
    public void CreaseAnalysisLooksUpColoursByTheActiveStyle()
    {
      // Registering returns the mode instance, and Find then hands back that same instance for the
      // type.
      var mode = (CreaseAnalysisMode)VisualAnalysisMode.Register(typeof(CreaseAnalysisMode));
      Assert.That(VisualAnalysisMode.Find(typeof(CreaseAnalysisMode)), Is.SameAs(mode));
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      RhinoObject box = Doc.Objects.First();
      try
      {
        mode.ActiveAnalysisStyle = CreaseAnalysisStyle.Topology;
        box.EnableVisualAnalysisMode(mode, true);
        Assert.That(MeshAt(0).VertexColors[0].ToArgb(), Is.EqualTo(Color.FromArgb(128, 128, 128).ToArgb()));
        mode.ActiveAnalysisStyle = CreaseAnalysisStyle.Creasing;
        // Turning the analysis off and on again recolours the vertices with the newly chosen
        // style.
        box.EnableVisualAnalysisMode(mode, false);
        box.EnableVisualAnalysisMode(mode, true);
        Assert.That(MeshAt(0).VertexColors[0].ToArgb(), Is.EqualTo(Color.FromArgb(255, 255, 255).ToArgb()));
      }
      finally
      {
        // Restores the All style on the registered mode even if an assertion fails.
        mode.ActiveAnalysisStyle = CreaseAnalysisStyle.All;
      }
    }

    [Test]
    public void SubDFromMeshAddsLimitMeshesOrNurbsPatches()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      // Each mesh run adds one object: MeshAt(1) from the smooth run and MeshAt(2) from the
      // creased run. The third run adds surfaces.
      Run("SubDFromMesh_RC box _Enter Creases=No Output=Mesh DisplayDensity=0 2 AddController=No _Enter");
      Run("SubDFromMesh_RC box _Enter Creases=Yes Output=Mesh DisplayDensity=1 AddController=No _Enter");
      StringAssert.Contains("Created 96 NURBS patches.", Run("SubDFromMesh_RC box _Enter Output=Nurbs DisplayDensity=2 _Enter"));
      Assert.That(Inside(MeshAt(1)), Is.EqualTo(98), "smooth: all of the 98 vertices inside");
      Assert.That(Inside(MeshAt(2)), Is.EqualTo(0), "creased at the unwelded edges: still a box");
      Assert.That(Doc.Objects.Count(o => o.ObjectType == ObjectType.Surface), Is.EqualTo(96));
    }

    [Test]
    public void SubDFromMeshParametersAreCheckedAndReadBackFromHistory()
    {
      Assert.That(SubDFromMeshCommandParameters.Unset.IsValid(false), Is.False);
      Assert.That(SubDFromMeshCommandParameters.Defaults.IsValid(false), Is.True);
      Assert.That(SubDFromMeshCommandParameters.Defaults.IsValid(true), Is.False, "no input mesh");

      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      SubDFromMeshCommandParameters cp = SubDFromMeshCommandParameters.Defaults;
      cp.SetInputObject(Doc.Objects.First());
      cp.LimitMeshDensity = 9;
      Assert.That(cp.IsValid(true), Is.False, "density above the maximum");
      cp.LimitMeshDensity = 1;
      cp.SubDFromMeshOptions.InteriorCreaseOption = SubD.InteriorCreaseOption.MeshUvRequired;
      Assert.That(cp.IsValid(true), Is.True);

      // WriteHistory stores the parameters in a record naming the SubDFromMesh_RC command.
      var history = new HistoryRecord(SubDFromMesh_RCCommand.Instance, 0);
      Assert.That(cp.WriteHistory(history), Is.True);
      bool recording = ApplicationSettings.HistorySettings.RecordingEnabled;
      // Recording is on only around the Add, so the copy is stored with its history record, and
      // the previous setting is put back.
      ApplicationSettings.HistorySettings.RecordingEnabled = true;
      Doc.Objects.Add(MeshAt(0).DuplicateMesh(), null, history, false);
      ApplicationSettings.HistorySettings.RecordingEnabled = recording;

      // Replacing the box, the record's input, makes the dependent copy replay from the stored
      // parameters. The next two assertions check that it used density 1 and the stored creases.
      Run("TestMeshRefineCatmullClark box Level=0 Mode=Replace _Enter");
      Assert.That(MeshAt(1).Faces.Count, Is.EqualTo(24), "replayed at density 1");
      Assert.That(Inside(MeshAt(1)), Is.EqualTo(0), "with the creases read back");
    }

    [Test]
    public void TestSubDAccessMovesTheVerticesOfACopy()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      Run("ToSubD box _Enter");
      StringAssert.Contains("1 took:", Run("TestSubDAccess box"));
      // The command adds a moved copy as object 1, and the original stays where it was.
      BoundingBox moved = MeshAt(1).GetBoundingBox(true);
      Assert.That(moved.Min.Y, Is.EqualTo(2).Within(1e-9));
      Assert.That(moved.Max.Y, Is.EqualTo(3).Within(1e-9));
      Assert.That(Doc.Objects.First().Geometry.GetBoundingBox(true).Min.Y, Is.EqualTo(0));
    }

    [Test]
    public void TestSubDChamferVertexCutsTheVertexOff()
    {
      Import(ObjBox("box", 0, 0, 0, 1, 1, 1));
      Run("ToSubD box _Enter");
      string output = Run("TestSubDChamferVertex box _Enter");
      Assert.That(output, Does.Not.Contain("invalid"));
      var subd = (SubD)Doc.Objects.First().Geometry;
      var points = new System.Collections.Generic.List<Point3d>();
      // Walks the SubD's vertex list until it reaches the Default pointer.
      for (SubDVertexPtr v = subd.Vertices.First; v != SubDVertexPtr.Default; v = v.Next)
        points.Add(v.Location);
      Point3d[] corners = new BoundingBox(new Point3d(0, 0, 0), new Point3d(1, 1, 1)).GetCorners();
      // Exactly one cube corner is missing: the chamfered one.
      Point3d cut = corners.Single(c => !points.Contains(c));
      Assert.That(points.Count(p => System.Math.Abs(p.DistanceTo(cut) - 0.25) < 1e-9), Is.EqualTo(3));
      // Seven corners stay, and three new vertices, each 0.25 from the cut corner, replace it,
      // giving 10.
      Assert.That(points.Count, Is.EqualTo(10));
      Assert.That(subd.IsSolid && subd.IsValidWithLog(out _));
    }
  }
}
