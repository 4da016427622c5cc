/*
 * Drives the mesh commands through the host's command line on small OBJ models and checks what
 * they print and what they leave in the document. Each test imports text models, then runs a
 * command string that carries its options and the names of the objects to use. It then inspects
 * the document through All and Curves. Some tests end by running a command again with an option
 * and _Cancel, or switch a debug option off in a finally block, so that setting does not carry
 * into later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeshCommands;
using NUnit.Framework;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace MxTests
{
  public class MeshKernelTests : HostTest
  {
    // A sheet of 2 x 2 quads with a wall at x = 1 and a flap folding back through the sheet.
    const string Fold = "o fold\nv 0 0 0\nv .5 0 0\nv .5 .5 0\nv 0 .5 0\nv .5 1 0\nv 0 1 0\nv 1 0 0\nv 1 .5 0\nv 1 1 0\n" +
      "v 1 0 1\nv 1 .5 1\nv .5 0 -.01\nv .5 .5 -.01\nv 1 1 1\nv .5 1 -.01\n" +
      "f 1 2 3 4\nf 4 3 5 6\nf 2 7 8 3\nf 3 8 9 5\nf 7 10 11 8\nf 10 12 13 11\nf 8 11 14 9\nf 11 13 15 14\n";

    // The second face of "bad" collapses under 0.001: two of its corners are 0.0002 apart.
    const string Collapsed = "o bad\nv 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 .0002 0\nf 1 2 3\nf 2 4 3\n" +
      "o good\nv 5 0 0\nv 6 0 0\nv 5 1 0\nf 5 6 7\n";

    /// <summary>
    /// Objects of one type in the document's enumeration order; tests that index the result, such
    /// as [0] or [2], count on imported objects coming before the ones a command adds.
    /// </summary>
    List<RhinoObject> All(ObjectType type) => Doc.Objects.Where(o => o.ObjectType == type).ToList();

    List<Polyline> Curves() => All(ObjectType.Curve).Select(o => { ((Curve)o.Geometry).TryGetPolyline(out Polyline p); return p; }).ToList();

    [Test]
    public void MeshIntersectGivesAClosedPolylineAroundTheOverlapOfTwoBoxes()
    {
      Import(ObjBox("A", 0, 0, 0, 2, 2, 2, 2));
      Import(ObjBox("B", 1.5, 1.5, 1.5, 3, 3, 3));
      // A spans 0 to 2 and B spans 1.5 to 3 on each axis, so they overlap in the cube from 1.5 to
      // 2, and their surfaces meet in one closed loop on its boundary.
      StringAssert.Contains("A total of 1 intersections were computed.", Run("MeshIntersect SecondSet=No CoplanarFaces=Drop A B _Enter"));
      Polyline loop = Curves().Single();
      Assert.That(loop.IsClosed && loop.All(p => p.X >= 1.5 && p.X <= 2 && p.Y >= 1.5 && p.Y <= 2 && p.Z >= 1.5 && p.Z <= 2));
      // IsSelected returns 1 for an object that is selected but not persistently, so the command
      // leaves its new curve selected.
      Assert.That(All(ObjectType.Curve)[0].IsSelected(false), Is.EqualTo(1));
    }

    [Test]
    public void MeshSelfIntersectFindsWhereTheFlapCrossesTheSheet()
    {
      Import(Fold);
      Import(ObjBox("box", 3, 0, 0, 4, 1, 1));
      StringAssert.Contains("A total of 1 intersections were computed.", Run("MeshSelfIntersect CoplanarFaces=Drop fold box _Enter"));
      Polyline cut = Curves().Single();
      // The flap runs from the wall's top at x = 1, z = 1 down to x = 0.5, z = -0.01. It therefore
      // meets z = 0 at x = 1 - 0.5 / 1.01, about 0.50495, and the cut spans the sheet's whole unit
      // width in y.
      Assert.That(cut.All(p => Math.Abs(p.X - 0.505) < 0.001 && p.Z == 0) && cut.Length > 0.999);
    }

    [Test]
    public void MeshSplitNon2ManifoldsSplitsThreeFacesOnOneEdge()
    {
      Import("o fin\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv -1 1 0\nv -1 0 0\nv 0 1 1\nv 0 0 1\nf 1 2 3 4\nf 1 4 5 6\nf 1 4 7 8\n");
      Import(ObjBox("box", 3, 0, 0, 4, 1, 1));
      // The three quads of fin share the edge from (0,0,0) to (0,1,0), so fin is split into three
      // one-face meshes; the box has no such edge.
      StringAssert.Contains("One mesh was split into a total of 3 meshes.", Run("MeshSplitNon2Manifolds DiscardUnsplitMeshes=Yes fin box _Enter"));
      Assert.That(All(ObjectType.Mesh).Select(o => ((Mesh)o.Geometry).Faces.Count), Is.EqualTo(new[] { 6, 1, 1, 1 }));
    }

    [Test]
    public void TestNewMeshCleanUpReplacesTheMeshWithACollapsedFace()
    {
      Import(Collapsed);
      Run("MeshIntersect Tolerance=Auto _Cancel");
      string output = Run("TestNewMeshCleanUp bad good _Enter");
      StringAssert.Contains("merge features to 0.001 units", output);
      StringAssert.IsMatch("Mesh 0 was broken. Fixed with [-0-9a-f]+.", output);
      StringAssert.Contains("Mesh 1 is OK.", output);
      Assert.That(All(ObjectType.Mesh).Select(o => ((Mesh)o.Geometry).Faces.Count), Is.EqualTo(new[] { 1, 1 }));
    }

    [Test]
    public void TestMeshUntangleRepairsTheFold()
    {
      Import(Fold);
      // The flap's lower edge lies 0.01 below the sheet, within the 0.02 budget given here.
      string output = Run("-TestMeshUntangle Tolerance=Auto MaxDistance=0.02 MaxRounds=12 SelfSplit=No KeepRemovedShells=No DeleteInput=Yes fold _Enter");
      StringAssert.Contains("fold: before - 8 faces in 1 pieces, 1 tangles", output);
      StringAssert.Contains("fold: after  - 6 faces in 1 pieces, 0 tangles", output);
      StringAssert.Contains("Untangled 1 of 1 meshes.", output);
      var mesh = (Mesh)All(ObjectType.Mesh).Single().Geometry;
      mesh.GetSelfIntersections(0.0005, out Polyline[] tangles, true, out Polyline[] overlaps, false, out _, null, default, null);
      Assert.That(tangles.Length + overlaps.Length, Is.EqualTo(0));
    }

    [Test]
    public void MeshUntangleGathersTheBoxesOfAChainOfTanglesIntoOne()
    {
      // A sheet of 8 x 8 quads crossed by five flaps; the boxes around their tangles, in the
      // order of their corners, overlap as 1-4, 2-3, 2-4 and 4-5.
      var obj = new StringBuilder(Grid(8));
      // Each flap: x from, x to, y.
      string[] flaps = { "2.32 3.12 4.72", "2.52 3.32 3.52", "2.72 3.52 2.8", "3.72 4.52 4.12", "4.92 5.72 4.12" };
      // The face indices show the grid's vertices numbered 1 to 81, so flap k's four OBJ vertices
      // are 82 + 4k to 85 + 4k; flap 2, for instance, uses 90 to 93.
      for (int k = 0; k < 5; k++)
      {
        string[] p = flaps[k].Split(' ');
        obj.Append($"v {p[0]} {p[2]} -.4\nv {p[1]} {p[2]} -.4\nv {p[1]} {p[2]} .4\nv {p[0]} {p[2]} .4\nf {82 + 4 * k} {83 + 4 * k} {84 + 4 * k} {85 + 4 * k}\n");
      }
      Import(obj.ToString());
      // Debug option 18 is on only for this command; the finally block turns it off even when the
      // assertion fails.
      Run("TestMXDebug 18 True");
      try
      {
        StringAssert.Contains("No tangles (self intersections) detected", Run("MeshUntangle grid"));
      }
      finally
      {
        Run("TestMXDebug 18 False");
      }
      // The overlaps 1-4, 2-3, 2-4 and 4-5 link all five boxes into one chain, so a single Brep
      // box is expected.
      Assert.That(All(ObjectType.Brep).Count, Is.EqualTo(1), "one box around the whole chain");
      Assert.That(((Mesh)All(ObjectType.Mesh).Single().Geometry).Faces.Count, Is.EqualTo(62));
    }

    [Test]
    public void TestBlastBadMeshPicksMeshesAndLeavesThemAlone()
    {
      Import(Fold);
      Mesh before = (Mesh)All(ObjectType.Mesh)[0].Geometry;
      StringAssert.DoesNotContain("Unknown", Run("TestBlastBadMesh fold _Enter"));
      Assert.That(Doc.Objects.Single().Geometry, Is.SameAs(before));
    }

    [Test]
    public void UntangleBudgetUndoAndScoringFollowTheChoices()
    {
      Import(Fold);
      const string options = "Tolerance=Auto MaxRounds=12 SelfSplit=No Preview=No MarkRemainingTangles=Yes DeleteInput=Yes ";
      // Too small a budget moves nothing, and a round that does not better the score is not kept.
      StringAssert.Contains("1 tangles could not be repaired. They are selected as curves.",
        Run("-TestMeshUntangle " + options + "MaxDistance=0.001 fold _Enter"));
      Assert.That(Curves().Single().Length, Is.GreaterThan(0.999));
      // Esc leaves the mesh alone.
      StringAssert.Contains("Untangle was stopped. Nothing was changed.",
        Run("TestMeshUntangle " + options + "Interactive=Yes MaxDistance=0.02 fold _Enter _Cancel"));
      Assert.That(((Mesh)All(ObjectType.Mesh).Single().Geometry).Faces.Count, Is.EqualTo(8));

      string output = Run("TestMeshUntangle " + options + "Interactive=Yes MaxDistance=0.005 fold _Enter Again Loosen Undo Tighten MaxDistance=0.02 _Enter");
      // Keeps only the per-round report lines, which come in pairs: a tangle line first, then a
      // "The surface moved" line.
      string[] lines = output.Split('\n').Where(l => l.Contains("tangles left") || l.StartsWith("The surface moved")).ToArray();
      // First and Again: 0.005 is too small. Loosen doubles the budget, which is enough;
      // Undo takes that step back, Tighten halves the budget, MaxDistance sets it.
      Assert.That(string.Concat(lines.Where((l, i) => i % 2 == 0).Select(l => l[0])), Is.EqualTo("001001"));
      // Word 10, counted from 0, of each "The surface moved" line is the budget that round used.
      Assert.That(lines.Where((l, i) => i % 2 == 1).Select(l => l.Split(' ')[10]), Is.EqualTo(new[] { "0.005", "0.005", "0.01", "0.01", "0.005", "0.02" }));
      StringAssert.Contains("out of a 0.02 unit budget, in 4 rounds.", output);
      Assert.That(((Mesh)All(ObjectType.Mesh).Single().Geometry).Faces.Count, Is.EqualTo(6));
    }

    [Test]
    public void ToleranceChoicesDecideTheIntersectionToleranceAndTheCleanUp()
    {
      Import(Collapsed);
      StringAssert.Contains("merge features to 0.0005 units", Run("MeshIntersect SecondSet=No Tolerance=Auto bad good _Enter"));
      Assert.That(Doc.GetAdmendedTolerance(), Is.EqualTo(0.0005));
      // Document uses the document tolerance, 0.001, at which bad's 0.0002 gap collapses, so the
      // output asks for a clean-up; Auto above picks 0.0005 instead.
      StringAssert.Contains("require a cleanup step with this tolerance", Run("MeshIntersect Tolerance=Document bad good _Enter"));
      Assert.That(Doc.GetAdmendedTolerance(), Is.EqualTo(0.001));
      StringAssert.DoesNotContain("cleanup", Run("MeshIntersect Tolerance=Zero bad good _Enter"));
      Assert.That(Doc.GetAdmendedTolerance(), Is.LessThan(1e-8));
      Run("MeshIntersect Tolerance=Auto _Cancel");
    }

    [Test]
    public void CoplanarFacesComeAsAMeshOrAsTheirOutline()
    {
      Import(ObjBox("A", 0, 0, 0, 2, 2, 2));
      // B spans x and y from 1 to 3 and z from 0 to 1, so its bottom lies in A's bottom plane z =
      // 0 and overlaps it on the square from 1 to 2.
      Import(ObjBox("B", 1, 1, 0, 3, 3, 1));
      Run("MeshIntersect SecondSet=No CoplanarFaces=Drop A B _Enter");
      int plain = Curves().Count;
      Assert.That(All(ObjectType.Mesh).Count, Is.EqualTo(2));
      Run("MeshIntersect CoplanarFaces=Mesh A B _Enter");
      Mesh overlap = (Mesh)All(ObjectType.Mesh)[2].Geometry;
      // The assertion expects one face spanning A's whole 2 by 2 bottom, not just the 1 by 1
      // overlap.
      Assert.That(overlap.Faces.Count == 1 && overlap.GetBoundingBox(true).Diagonal == new Vector3d(2, 2, 0));
      // Each run adds its plain intersection curves again, so two runs give twice as many.
      Assert.That(Curves().Count, Is.EqualTo(2 * plain));
      // The outline of A's bottom face, which B's bottom face overlaps.
      Run("MeshIntersect CoplanarFaces=Polylines A B _Enter");
      Assert.That(Curves().Count, Is.EqualTo(3 * plain + 1));
      Assert.That(Curves().Single(c => c.Contains(Point3d.Origin)).IsClosed);
      Run("MeshIntersect CoplanarFaces=Polylines _Cancel");
      // Two faces of one mesh that overlap in their plane.
      Import("o lap\nv 5 0 0\nv 7 0 0\nv 7 2 0\nv 5 2 0\nv 6 1 0\nv 8 1 0\nv 8 3 0\nv 6 3 0\nf 1 2 3 4\nf 5 6 7 8\n");
      // The squares of lap overlap on x from 6 to 7 and y from 1 to 2. The mesh for that overlap
      // joins A, B, the earlier overlap mesh and lap itself, five in all.
      Run("MeshSelfIntersect CoplanarFaces=Mesh lap _Enter");
      Assert.That(All(ObjectType.Mesh).Count, Is.EqualTo(5), "the overlap of lap's faces");
      Run("MeshSelfIntersect CoplanarFaces=Polylines _Cancel");
    }

    [Test]
    public void ParallelProgressAdapterTotalsTheMeanOfItsParts()
    {
      var reported = new List<double>();
      var adapter = new ParallelProgressAdapter(new Reporter(reported.Add), 4);
      adapter[0].Report(0.5);
      adapter[0].Report(1.0);
      adapter[2].Report(0.5);
      adapter[1].Report(1.0);
      adapter[3].Report(1.0);
      adapter[2].Report(1.0);
      // Each of the four parts weighs a quarter. Traced: 0.5 / 4 = 0.125, then part 0 at 1 gives
      // 0.25, and part 2 at 0.5 gives 0.375. Parts 1 and 3 at 1 then give 0.625 and 0.875, and
      // part 2 at 1 gives 1.0.
      Assert.That(reported, Is.EqualTo(new[] { 0.125, 0.25, 0.375, 0.625, 0.875, 1.0 }).Within(1e-12));
    }

    /// <summary>
    /// Forwards each reported value to a delegate, here the list's Add, so the test sees every
    /// total in order.
    /// </summary>
    class Reporter : IProgress<double>
    {
      readonly Action<double> m_report;
      public Reporter(Action<double> report) => m_report = report;
      public void Report(double value) => m_report(value);
    }
  }
}
