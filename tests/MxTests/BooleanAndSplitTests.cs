/*
 * Drives the host's mesh boolean, split, self-split, split-with-curve and mesh-from-lines commands
 * as a user would, then checks what they print and which meshes remain. Each test writes OBJ text,
 * using ObjSheet here and ObjBox from HostTest, and imports it into the test's own new document.
 * It then types a command script through Run. Meshes reduces the output of List to one "name
 * faces=N closed|open" string per mesh. OBJ vertex numbers count from 1 across the whole imported
 * text, so a later object's faces and lines refer to numbers past those of the objects before it.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace MxTests
{
  public class BooleanAndSplitTests : HostTest
  {
    /// <summary>OBJ text of a flat n x n grid of quads at height z.</summary>
    static string ObjSheet(string name, double x0, double x1, double y0, double y1, double z, int n)
    {
      var text = new StringBuilder("o " + name + "\n");
      for (int i = 0; i <= n; i++)
        for (int j = 0; j <= n; j++)
          text.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", x0 + (x1 - x0) * i / n, y0 + (y1 - y0) * j / n, z));
      for (int i = 0; i < n; i++)
        for (int j = 0; j < n; j++)
        {
          // a is the 1-based number of vertex (i, j), whose row starts at i * (n + 1); the quad
          // runs (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1), so for n = 3 and i = j = 0 it
          // writes f 1 5 6 2.
          int a = i * (n + 1) + j + 1;
          text.AppendLine(string.Format("f {0} {1} {2} {3}", a, a + n + 1, a + n + 2, a + 1));
        }
      return text.ToString();
    }

    /// <summary>Two boxes of 4 x 4 quads a side that overlap in a corner; their grids meet at the cut if offset is 1.</summary>
    void TwoBoxes(string a = "A", string b = "B", double x = 0, double offset = 1)
    {
      Import(ObjBox(a, x, 0, 0, x + 2, 2, 2, 4));
      // Each box is 2 wide in quads of 0.5, so an offset of 1 moves B by exactly two quads and B's
      // faces inside A lie on A's grid lines; each box alone has 6 x 16 = 96 faces.
      Import(ObjBox(b, x + offset, offset, offset, x + offset + 2, offset + 2, offset + 2, 4));
    }

    /// <summary>"name faces=N closed|open" of each mesh that List shows.</summary>
    static string[] Meshes(string list) =>
      Regex.Matches(list, @"^\d+ (\S+) \S+ Mesh vertices=\d+ (faces=\d+ \w+)", RegexOptions.Multiline).Cast<Match>()
        .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();

    [Test]
    public void MeshBooleanUnionKeepsTheFacesOutsideTheOtherBox()
    {
      TwoBoxes();
      Run("MeshBooleanUnion Tolerance=Auto A B _Enter");
      // The overlap is a unit cube that takes 3 x 4 quads from each box, so the union keeps 96 -
      // 12 faces of A and as many of B: 168.
      CollectionAssert.AreEqual(new[] { "A faces=168 closed" }, Meshes(Run("List")));
    }

    [Test]
    public void MeshBooleanDifferenceCapsTheFirstWithTheSecondsInside()
    {
      TwoBoxes();
      Run("MeshBooleanDifference A _Enter DeleteInput=Yes B _Enter");
      // A loses its 12 quads inside B and gains B's 12 quads inside A, so the count stays at 96.
      CollectionAssert.AreEqual(new[] { "A faces=96 closed" }, Meshes(Run("List")));
    }

    [Test]
    public void MeshBooleanIntersectionKeepsTheFacesInsideEachOther()
    {
      TwoBoxes();
      Run("MeshBooleanIntersection A _Enter B _Enter");
      // Only the 12 quads of each box that lie inside the other remain, giving 24.
      CollectionAssert.AreEqual(new[] { "A faces=24 closed" }, Meshes(Run("List")));
    }

    [Test]
    public void MeshBooleanSplitGivesTheInsideAndTheOutsidePart()
    {
      TwoBoxes();
      Run("MeshBooleanSplit A _Enter B _Enter");
      // B stays whole with 96 faces, while A becomes its 24-face part inside B and its 96-face
      // part outside.
      CollectionAssert.AreEquivalent(new[] { "B faces=96 closed", "A faces=24 closed", "A faces=96 closed" }, Meshes(Run("List")));
    }

    [Test]
    public void BooleansDeleteTheInputsTheirCommandsSayAndReportWhatTheyCouldNotDo()
    {
      TwoBoxes();
      TwoBoxes("D", "E", 10);
      // With offset 0.9 the grids of U and V no longer meet at the cut; the intersection below is
      // expected to report a result that is not closed.
      TwoBoxes("U", "V", 20, 0.9);
      Import(ObjBox("S", 30, 0, 0, 31, 1, 1, 2));
      // S is a unit box of 2 x 2 quads a side, and P is an open 3 x 3 sheet through it at z = 0.4;
      // their union is expected to fail as one pair.
      Import(ObjSheet("P", 29, 32, -1, 2, 0.4, 3));
      Run("MeshBooleanDifference A _Enter DeleteInput=No B _Enter");
      Run("MeshBooleanDifference D _Enter DeleteInput=Yes E _Enter");
      StringAssert.Contains("1 result(s) are not closed although every input was closed.", Run("MeshBooleanIntersection U _Enter V _Enter"));
      // Exactly one entry per name is expected: E and V are no longer listed, while B, kept by
      // DeleteInput=No, still is.
      CollectionAssert.AreEquivalent(new[] { "A", "B", "D", "U", "S", "P" }, Meshes(Run("List")).Select(m => m.Split(' ')[0]));
      StringAssert.Contains("1 pair(s) of inputs could not be computed.", Run("MeshBooleanUnion S P _Enter"));
    }

    [Test]
    public void MeshSplitCutsABoxWithAPlaneThroughIt()
    {
      Import(ObjBox("C", 0, 0, 0, 1, 1, 1, 6));
      Import(ObjSheet("P", -0.5, 1.5, -0.5, 1.5, 0.4, 3));
      StringAssert.Contains("One mesh was split into a total of 2 meshes.", Run("MeshSplit Tolerance=Auto CoplanarFaces=Keep CompleteOpenCuts=No C _Enter P _Enter"));
      // P keeps its 9 faces, and C becomes an 84-face part and a 132-face part, which together
      // make its 6 x 36 = 216 faces.
      CollectionAssert.AreEquivalent(new[] { "P faces=9 open", "C faces=84 open", "C faces=132 open" }, Meshes(Run("List")));
      // A curve cuts as its extrusion along the view's construction plane normal; a mesh that needs
      // a clean-up may be split and cut as well, and the cutters after it keep their own clean-up.
      Import(ObjBox("D", 5, 0, 0, 6, 1, 1, 6) + "o K\nv 4.5 0.45 0.5\nv 6.5 0.6 0.5\nl 295 296\n" +
        "o bad\nv 8 0 0\nv 9 0 0\nv 8 1 0\nv 9 .0002 0\nf 297 298 299\nf 298 300 299\n");
      // D's 6 sides of 7 x 7 vertices take the numbers 1 to 294, so K's line joins 295 and 296 and
      // the triangles of bad use 297 to 300. D and bad are the meshes to split, and bad and K are
      // the cutters.
      StringAssert.Contains("One mesh was split into a total of 2 meshes.", Run("MeshSplit D bad _Enter bad K _Enter"));
    }

    [Test]
    public void MeshSplitWithAPlaneThatStopsInsideSeparatesNothingAndMarksTheOpenEnds()
    {
      Import(ObjBox("C", 0, 0, 0, 1, 1, 1, 6));
      // Q ends at x = 0.55, inside the unit box, so its cut cannot separate C.
      Import(ObjSheet("Q", -0.5, 0.55, -0.5, 1.5, 0.4, 3));
      string output = Run("MeshSplit Tolerance=Auto DiscardUnsplitMeshes=Yes CompleteOpenCuts=No MarkOpenCuts=No C _Enter Q _Enter");
      StringAssert.Contains("No meshes were split. Try setting DiscardUnsplitMeshes=No", output);
      StringAssert.Contains("The cutting objects do not separate a mesh.", output);
      StringAssert.Contains("2 points mark where an intersection stops inside the mesh", Run("MeshSplit MarkOpenCuts=Yes C _Enter Q _Enter"));
      // Both marks lie on Q's end at x = 0.55 and at its height of 0.4.
      Assert.AreEqual(2, Regex.Matches(Run("List"), @"Point at \(0\.55,\S+,0\.4\) selected").Count);
      // With CompleteOpenCuts=Yes, the same open cut is expected to split C in two.
      StringAssert.Contains("One mesh was split into a total of 2 meshes.", Run("MeshSplit MarkOpenCuts=No CompleteOpenCuts=Yes C _Enter Q _Enter"));
      // Sets CompleteOpenCuts back to No and cancels before anything is picked.
      Run("MeshSplit CompleteOpenCuts=No _Cancel");
    }

    [Test]
    public void MeshSelfSplitCutsAFoldedStripWhereItPassesThroughItself()
    {
      // A strip along x at z=0, up at x=4, then back down through the first part at x=2.15.
      var text = new StringBuilder("o F\n");
      // Each point is (x, z): 9 along the base from 0 to 4, then 4 up at x = 4 to z = 2, then 8
      // down to (0.3, -2). At k = 4 the descent is at (4 - 1.85, 0) = (2.15, 0), where it passes
      // through the base.
      var path = Enumerable.Range(0, 9).Select(i => new[] { i * 0.5, 0 }).Concat(Enumerable.Range(1, 4).Select(k => new[] { 4, k * 0.5 }))
        .Concat(Enumerable.Range(1, 8).Select(k => new[] { 4 - 3.7 * k / 8, 2 - 4.0 * k / 8 })).ToArray();
      foreach (double[] p in path)
        foreach (double y in new[] { 0, 0.5, 1 })
          text.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", p[0], y, p[1]));
      // Point i owns vertices 3i + 1 to 3i + 3, at y = 0, 0.5 and 1, so each of the 20 segments
      // gives 2 quads; i = 0, j = 0 writes f 1 4 5 2.
      for (int i = 0; i + 1 < path.Length; i++)
        for (int j = 0; j < 2; j++)
          text.AppendLine(string.Format("f {0} {1} {2} {3}", i * 3 + j + 1, i * 3 + j + 4, i * 3 + j + 5, i * 3 + j + 2));
      Import(text.ToString());
      Import(ObjBox("B", 10, 0, 0, 11, 1, 1));
      StringAssert.Contains("One mesh was split into a total of 3 meshes.", Run("MeshSelfSplit F B _Enter"));
      // F's 40 faces become parts of 8, 8 and 24 faces, and B, which F does not touch, keeps its
      // 6.
      CollectionAssert.AreEquivalent(new[] { "B faces=6 closed", "F faces=8 open", "F faces=8 open", "F faces=24 open" }, Meshes(Run("List")));
    }

    [Test]
    public void NewMeshSplitWithCurveSplitsASheetAlongThePulledCurve()
    {
      // M takes vertices 1 to 49, so K joins 50 and 51; K lies above the sheet and reaches past
      // both of its sides.
      Import(ObjSheet("M", 0, 2, 0, 2, 0, 6) + "o K\nv -0.2 0.7 1\nv 2.2 1.1 0.5\nl 50 51\n");
      StringAssert.IsMatch(@"Curve points=\(0,0\.7,0\) .* \(2,1\.1,0\)", Run("TestPullCurveToMesh M K _Enter List"));
      Run("NewMeshSplitWithCurve M K _Enter");
      // The two new parts have 16 + 20 = 36 faces, the count of the whole 6 x 6 sheet, and a
      // 36-face M is listed beside them.
      CollectionAssert.AreEquivalent(new[] { "M faces=36 open", "M faces=16 open", "M faces=20 open" }, Meshes(Run("List")));
    }

    [Test]
    public void MeshFromLinesMakesFourQuadsOfATwoByTwoGrid()
    {
      var text = new StringBuilder();
      // Each pass adds H{k/2} from (j, i) to (j + 1, i) and V{k/2} from (i, j) to (i, j + 1), with
      // 4 vertices numbered 2k + 1 to 2k + 4. For i = 1, j = 0, k = 4 it writes H2 from (0,1) to
      // (1,1) as l 9 10 and V2 from (1,0) to (1,1) as l 11 12. The 12 lines make a 2 x 2 grid of
      // unit squares.
      for (int i = 0, k = 0; i < 3; i++)
        for (int j = 0; j < 2; j++, k += 2)
          text.AppendFormat("o H{0}\nv {1} {2} 0\nv {3} {2} 0\nl {4} {5}\no V{0}\nv {2} {1} 0\nv {2} {3} 0\nl {6} {7}\n", k / 2, j, i, j + 1, 2 * k + 1, 2 * k + 2, 2 * k + 3, 2 * k + 4);
      Import(text.ToString());
      string lines = "H0 V0 H1 V1 H2 V2 H3 V3 H4 V4 H5 V5 _Enter";
      StringAssert.Contains("Added a mesh with 4 polygons and 9 vertices.", Run("MeshFromLines MaxSidesPerFace=4 DeleteInput=No " + lines));
      // H0, H1 and V2 only meet at (1, 0) and close no loop.
      StringAssert.Contains("Lines did not form any polygon.", Run("MeshFromLines H0 H1 V2 _Enter"));
      Run("MeshFromLines DeleteInput=Yes " + lines);
      // Sets DeleteInput back to No after the run above chose Yes; List is then expected to show
      // no curve left.
      Run("MeshFromLines DeleteInput=No _Cancel");
      Assert.That(Run("List"), Does.Not.Contain("Curve").And.Contain("Mesh vertices=9 faces=4 open"));
    }

    [Test]
    public void TestRemoveJustBeforeMeshSplitAsksForTheSplitterAndTheMeshToSplit()
    {
      Import(ObjBox("C", 0, 0, 0, 1, 1, 1));
      // C is given once as the splitter and once as the mesh to split; the echoed "Command: List"
      // shows the command took just those two tokens and left List to run next.
      string output = Run("TestRemoveJustBeforeMeshSplit C C List");
      StringAssert.Contains("Splitter: C", output);
      StringAssert.Contains("Split: C", output);
      StringAssert.Contains("Command: List", output);
    }
  }
}
