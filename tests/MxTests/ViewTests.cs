/*
 * Drives the host's view and dialogs with the xdotool program on an X display, so that a test sees
 * key presses, mouse moves, clicks and windows found by title. Xdotool runs one command line and
 * fails the test on a non-zero exit. WaitFor polls a condition until a deadline, and HasColourNear
 * checks a 3 by 3 patch of pixels. The report test starts a second host process with a temporary
 * home folder and reads the files it leaves on that folder's Desktop. Tests ignore themselves when
 * no display is there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace MxTests
{
  /// <summary>The view's window, its mouse and the dialogs, used on the X display through xdotool.</summary>
  public class ViewTests : HostTest
  {
    static string Xdotool(string arguments)
    {
      // Standard output is read asynchronously before waiting, so xdotool cannot stall on a full
      // pipe; after 20 seconds it is killed.
      using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
      {
        var output = xdotool.StandardOutput.ReadToEndAsync();
        if (!xdotool.WaitForExit(20000))
          xdotool.Kill();
        Assert.AreEqual(0, xdotool.ExitCode, "xdotool " + arguments);
        return output.Result;
      }
    }

    static void WaitFor(Func<bool> condition, string what)
    {
      var clock = Stopwatch.StartNew();
      // Polls every 50 ms and fails with the given message once 10 seconds have passed.
      while (!condition())
      {
        Assert.Less(clock.ElapsedMilliseconds, 10000, what);
        Thread.Sleep(50);
      }
    }

    /// <summary>
    /// Looks at the pixel under the point and its eight neighbours, comparing full ARGB values.
    /// </summary>
    static bool HasColourNear(Bitmap bitmap, Point3d at, Color colour) =>
      Enumerable.Range(-1, 3).Any(dx => Enumerable.Range(-1, 3).Any(dy => bitmap.GetPixel((int)at.X + dx, (int)at.Y + dy).ToArgb() == colour.ToArgb()));

    [Test]
    public void SmartSelectEdgesDrawsAndSelectsTheRidgeUnderThePointer()
    {
      if (!ViewWindow.Open())
        Assert.Ignore("The view's window needs an X display.");
      Import(Grid(4));
      Run("TestSmartSelect_Edges");
      RhinoView view = Doc.Views.ActiveView;
      Transform to_screen = view.ActiveViewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
      // ScreenToClient of the screen origin gives minus the client area's screen position, so
      // subtracting it turns view pixels into the screen coordinates that mousemove expects.
      System.Drawing.Point corner = view.ActiveViewport.ScreenToClient(System.Drawing.Point.Empty);
      // The pointer goes over (1.5, 1), and beige is looked for at (3.5, 1), two units away, so
      // only a ridge drawn along y = 1 can show there.
      Point3d over = to_screen * new Point3d(1.5, 1, 0), far = to_screen * new Point3d(3.5, 1, 0);
      Func<bool> ridge_drawn = () =>
      {
        using (Bitmap picture = view.CaptureToBitmap(new Size(800, 600)))
          return HasColourNear(picture, far, Color.Beige);
      };
      Xdotool($"mousemove {(int)over.X - corner.X} {(int)over.Y - corner.Y}");
      Assert.IsFalse(ridge_drawn(), "no ridge while no key is held");
      RhinoObject grid = Doc.Objects.Single();
      Xdotool("keydown ctrl");
      try
      {
        // Gives the view time to redraw, so a wrongly drawn ridge would show.
        Thread.Sleep(500);
        Assert.IsFalse(ridge_drawn(), "no ridge while Ctrl alone is held");
      }
      finally
      {
        // Releasing keys in finally keeps a failed assertion from leaving Ctrl held for later
        // tests.
        Xdotool("keyup ctrl");
      }
      Xdotool("keydown ctrl keydown shift");
      try
      {
        WaitFor(ridge_drawn, "the ridge is drawn while Ctrl and Shift are held");
        Xdotool("click 1");
        WaitFor(() => grid.GetSelectedSubObjects() != null, "the click selects the ridge");
      }
      finally
      {
        Xdotool("keyup ctrl keyup shift");
      }
      int[] edges = grid.GetSelectedSubObjects().Select(c => c.Index).ToArray();
      Line[] lines = edges.Select(e => ((Mesh)grid.Geometry).TopologyEdges.EdgeLine(e)).ToArray();
      Assert.That(lines.Length == 4 && lines.All(l => l.From.Y == 1 && l.To.Y == 1), "the four edges along y = 1");
      StringAssert.Contains("selected edges=" + string.Join(",", edges), Run("List"));
    }

    [Test]
    public void MeshSplitReportWritesTheModelAndItsPictureOnTheDesktop()
    {
      if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        Assert.Ignore("The message box needs an X display.");
      // A fresh home folder for each run, set as HOME below, receives the report on its Desktop.
      string home = Path.Combine(Path.GetTempPath(), "MxTests-home-" + Guid.NewGuid().ToString("N"));
      string desktop = Path.Combine(home, "Desktop");
      Directory.CreateDirectory(desktop);
      // The grid's vertices come first, so cutter's two vertices are numbered 26 and 27, hence l
      // 26 27.
      File.WriteAllText(Path.Combine(home, "model.obj"), Grid(4) + "o cutter\nv -0.5 2.5 0\nv 4.5 1.5 0\nl 26 27\n");
      string host_exe = Path.Combine(Path.GetDirectoryName(typeof(ViewTests).Assembly.Location), "Rhino.exe");
      var start = new ProcessStartInfo("mono", $"\"{host_exe}\" model.obj")
      {
        WorkingDirectory = home,
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      };
      start.EnvironmentVariables["HOME"] = home;
      string output;
      using (Process host = Process.Start(start))
      {
        // The two empty lines answer the command's prompts with Enter, and Exit then closes the
        // host.
        host.StandardInput.Write("MeshSplitReport grid cutter\n\n\nExit\n");
        host.StandardInput.Close();
        try
        {
          // --sync waits until a window titled exactly Send report appears, and the first id found
          // is used.
          string box = Xdotool("search --sync --name \"^Send report$\"").Split('\n')[0];
          Xdotool($"mousemove --window {box} 20 20 key Return");
          output = host.StandardOutput.ReadToEnd();
          Assert.IsTrue(host.WaitForExit(20000), "the host exits");
        }
        finally
        {
          if (!host.HasExited)
            host.Kill();
        }
      }
      StringAssert.Contains("Select expected results (optional): _Enter", output);
      string model = File.ReadAllText(Path.Combine(desktop, "MeshSplitReport.3dm"));
      StringAssert.Contains("layer A Magenta visible\nlayer B Aqua visible\nlayer C DarkGreen hidden\nnotes visible\nMEASURED SPLITS", model.Replace("\r", ""));
      StringAssert.Contains("#Rhino version: " + Rhino.RhinoApp.Version.ToString(4), model);
      StringAssert.Contains("o mesh layer A\nv ", model);
      StringAssert.Contains("o polylinecurve layer B\nv -0.5 2.5 0\nv 4.5 1.5 0\nl 26 27", model);
      // Every JPEG file starts with the bytes FF D8.
      CollectionAssert.AreEqual(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(desktop, "MeshSplitReport.jpg")).Take(2), "a JPEG file");
      using (var picture = new Bitmap(Path.Combine(desktop, "MeshSplitReport.jpg")))
      {
        Assert.AreEqual(new Size(800, 600), picture.Size);
        Assert.That(Enumerable.Range(0, 800).Count(x => picture.GetPixel(x, 300).GetBrightness() < 0.3), Is.GreaterThan(4), "the wires across the middle");
      }
      Directory.Delete(home, true);
    }
  }
}
