using System;
using System.Globalization;
using System.IO;
using System.Text;
using NUnit.Framework;
using Rhino;
using Rhino.Runtime;

namespace MxTests
{
  /// <summary>Starts the host once, from the folder this assembly lies in, as Rhino.exe does.</summary>
  [SetUpFixture]
  public class HostSetUp
  {
    [OneTimeSetUp]
    public void StartHost()
    {
      // A SetUpFixture runs once for all the tests in its namespace.
      HostUtils.StartHost(Path.GetDirectoryName(typeof(HostSetUp).Assembly.Location));
    }
  }

  /// <summary>
  /// Each test works in a new document of its own; the user's document comes back after it.
  /// Commands are typed through the host's command line, and what they print is read back.
  /// </summary>
  public abstract class HostTest
  {
    RhinoDoc m_users_doc;

    protected RhinoDoc Doc { get; private set; }

    [SetUp]
    public void NewDocument()
    {
      // The active document is kept so TearDown can make it active again.
      m_users_doc = RhinoDoc.ActiveDoc;
      Doc = RhinoDoc.CreateHeadless(null);
      RhinoDoc.ActiveDoc = Doc;
    }

    [TearDown]
    public void RestoreDocument()
    {
      RhinoDoc.ActiveDoc = m_users_doc;
    }

    /// <summary>
    /// Runs the script's tokens as typed, and returns what the command line printed. A prompt
    /// left open when the script runs out is cancelled, also inside the host.
    /// </summary>
    protected static string Run(string script)
    {
      TextWriter previous = Console.Out;
      var captured = new StringWriter(CultureInfo.InvariantCulture);
      // The Tee still writes to the previous output while it captures.
      Console.SetOut(new Tee(previous, captured));
      try
      {
        // Echo is on so commands print to the command line. The two extra _Cancel tokens close a
        // prompt left open and then the command that opened it.
        RhinoApp.RunScript(script + " _Cancel _Cancel", true);
      }
      finally
      {
        // Console.Out is restored even when the script throws.
        Console.SetOut(previous);
      }
      return captured.ToString();
    }

    /// <summary>Imports OBJ text through the host's Import command.</summary>
    protected static string Import(string obj)
    {
      // Each import gets a fresh file name in the temp folder. The file is deleted afterwards, and
      // the hashing test checks that the temp folder stays unchanged.
      string path = Path.Combine(Path.GetTempPath(), "MxTests-" + Guid.NewGuid().ToString("N") + ".obj");
      File.WriteAllText(path, obj);
      try
      {
        return Run("_Import \"" + path + "\"");
      }
      finally
      {
        File.Delete(path);
      }
    }

    /// <summary>OBJ text of a flat n x n grid of unit quads at z = 0, named "grid".</summary>
    protected static string Grid(int n)
    {
      var text = new StringBuilder("o grid\n");
      // Grid point (i, j) is vertex j * (n + 1) + i + 1. Faces run counter-clockwise seen from +z.
      // Grid(8) has 81 vertices.
      for (int j = 0; j <= n; j++)
        for (int i = 0; i <= n; i++)
          text.AppendLine($"v {i} {j} 0");
      for (int j = 0; j < n; j++)
        for (int i = 0; i < n; i++)
          text.AppendLine($"f {j * (n + 1) + i + 1} {j * (n + 1) + i + 2} {(j + 1) * (n + 1) + i + 2} {(j + 1) * (n + 1) + i + 1}");
      return text.ToString();
    }

    /// <summary>OBJ text of a closed box, its faces split n times along each side, facing out.</summary>
    protected static string ObjBox(string name, double x0, double y0, double z0, double x1, double y1, double z1, int n = 1)
    {
      var text = new StringBuilder("o " + name + "\n");
      // Holds the number of vertices already written, so each side's face numbers start after it.
      // Every side adds (n + 1)^2 vertices and none are shared: n = 1 gives 24 vertices, and n = 4
      // gives 150.
      int count = 0;
      Action<Func<double, double, double[]>> side = at =>
      {
        for (int i = 0; i <= n; i++)
          for (int j = 0; j <= n; j++)
            text.AppendLine("v " + string.Join(" ", Array.ConvertAll(at((double)i / n, (double)j / n), c => c.ToString("R", CultureInfo.InvariantCulture))));
        for (int i = 0; i < n; i++)
          for (int j = 0; j < n; j++)
          {
            int a = count + i * (n + 1) + j + 1;
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "f {0} {1} {2} {3}", a, a + n + 1, a + n + 2, a + 1));
          }
        count += (n + 1) * (n + 1);
      };
      // u and v are swapped on opposite sides so each side winds outward. The bottom runs (0,0),
      // (0,1), (1,1), (1,0), which is clockwise seen from +z, so its normal points down.
      side((u, v) => new[] { x0 + v * (x1 - x0), y0 + u * (y1 - y0), z0 });
      side((u, v) => new[] { x0 + u * (x1 - x0), y0 + v * (y1 - y0), z1 });
      side((u, v) => new[] { x0 + u * (x1 - x0), y0, z0 + v * (z1 - z0) });
      side((u, v) => new[] { x0 + v * (x1 - x0), y1, z0 + u * (z1 - z0) });
      side((u, v) => new[] { x0, y0 + v * (y1 - y0), z0 + u * (z1 - z0) });
      side((u, v) => new[] { x1, y0 + u * (y1 - y0), z0 + v * (z1 - z0) });
      return text.ToString();
    }

    class Tee : TextWriter
    {
      readonly TextWriter m_first, m_second;

      public Tee(TextWriter first, TextWriter second)
      {
        m_first = first;
        m_second = second;
      }

      /// <summary>
      /// Only Write(char), Write(string) and WriteLine(string) are overridden. The other TextWriter
      /// overloads end in Write(char) in the base class, so they reach both writers.
      /// </summary>
      public override Encoding Encoding => m_first.Encoding;

      public override void Write(char value)
      {
        m_first.Write(value);
        m_second.Write(value);
      }

      public override void Write(string value)
      {
        m_first.Write(value);
        m_second.Write(value);
      }

      public override void WriteLine(string value)
      {
        m_first.WriteLine(value);
        m_second.WriteLine(value);
      }
    }
  }
}
