// Part of the host stand-in: Rhino's own commands that the host offers (Import, Export, List,
// ToSubD, Exit), with a plain OBJ reader and writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Runtime
{
  static class HostCommands
  {
    static readonly CultureInfo g_invariant = CultureInfo.InvariantCulture;

    internal static bool IsExit(string token) => string.Equals(token.TrimStart('_', '-'), "Exit", StringComparison.OrdinalIgnoreCase);

    internal static bool TryRun(string name, RhinoDoc doc, out Result result)
    {
      result = Result.Success;
      switch (name.ToLowerInvariant())
      {
        case "import":
          // The path always comes as a command-line token, even in interactive mode, where Rhino's
          // own Import opens a file dialog; null from Cancel or the end of input gives
          // Result.Cancel without reading anything.
          string path = CommandLine.NextToken("Name of the file to import:");
          result = path == null ? Result.Cancel : Import(doc, path);
          return true;
        case "export":
          // As with Import, the target path is read from the command line rather than from a save
          // dialog, and Cancel gives Result.Cancel.
          string target = CommandLine.NextToken("Name of the file to export:");
          result = target == null ? Result.Cancel : Export(doc, target);
          return true;
        case "list":
          List(doc);
          return true;
        case "tosubd":
          result = ToSubD(doc);
          return true;
        default:
          return false;
      }
    }

    static double Number(string text) => double.Parse(text, NumberStyles.Float, g_invariant);

    /// <summary>Reads an OBJ file: o starts an object; v, f, l and p make its geometry.</summary>
    internal static Result Import(RhinoDoc doc, string path)
    {
      // Any file is read as OBJ text whatever its extension, unlike Rhino's Import, which picks a
      // reader by file type; only the vertex index before the first '/' of a face corner is kept,
      // so texture and normal indices are dropped.
      if (!File.Exists(path))
      {
        RhinoApp.WriteLine("File not found: " + path);
        return Result.Failure;
      }
      var points = new List<Point3d>();
      var made = new List<Tuple<string, GeometryBase>>();
      string name = Path.GetFileNameWithoutExtension(path);
      var faces = new List<int[]>();

      Action flush = () =>
      {
        if (faces.Count == 0)
          return;
        var mesh = new Mesh();
        var map = new Dictionary<int, int>();
        foreach (int[] face in faces)
        {
          int[] local = face.Select(i =>
          {
            if (!map.TryGetValue(i, out int v))
            {
              v = map[i] = mesh.Vertices.Count;
              mesh.Vertices.Add(points[i]);
            }
            return v;
          }).ToArray();
          if (local.Length == 3 || local.Length == 4)
            mesh.Faces.AddFace(local[0], local[1], local[2], local.Length == 4 ? local[3] : local[2]);
          else
            for (int k = 1; k + 1 < local.Length; k++)
              mesh.Faces.AddFace(local[0], local[k], local[k + 1]);
        }
        mesh.Normals.ComputeNormals();
        made.Add(Tuple.Create(name, (GeometryBase)mesh));
        faces.Clear();
      };

      Func<string, int> index = s =>
      {
        int i = int.Parse(s.Split('/')[0], g_invariant);
        return i < 0 ? points.Count + i : i - 1;
      };

      foreach (string raw in File.ReadAllLines(path))
      {
        string[] parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0].StartsWith("#"))
          continue;
        switch (parts[0])
        {
          case "o":
          case "g":
            flush();
            name = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : name;
            break;
          case "v":
            points.Add(new Point3d(Number(parts[1]), Number(parts[2]), Number(parts[3])));
            break;
          case "f":
            faces.Add(parts.Skip(1).Select(index).ToArray());
            break;
          case "l":
            made.Add(Tuple.Create(name, (GeometryBase)new PolylineCurve(parts.Skip(1).Select(s => points[index(s)]))));
            break;
          case "p":
            foreach (string s in parts.Skip(1))
              made.Add(Tuple.Create(name, (GeometryBase)new Point(points[index(s)])));
            break;
        }
      }
      flush();

      foreach (var group in made.GroupBy(t => t.Item1))
      {
        int n = 0;
        foreach (var item in group)
        {
          var attributes = doc.CreateDefaultAttributes();
          attributes.Name = ++n == 1 ? item.Item1 : item.Item1 + "." + n.ToString(g_invariant);
          doc.Objects.Add(item.Item2, attributes);
        }
      }
      RhinoApp.WriteLine("Imported {0} objects from {1}.", made.Count, Path.GetFileName(path));
      doc.Views.Redraw();
      return Result.Success;
    }

    static string Format(Point3d p) =>
      string.Format(g_invariant, "{0:R} {1:R} {2:R}", p.X, p.Y, p.Z);

    /// <summary>
    /// Appends the OBJ lines of a mesh or control net, polyline or point whose vertices are
    /// numbered from baseIndex; returns the number after them.
    /// </summary>
    internal static int AppendObj(StringBuilder text, GeometryBase geometry, int baseIndex)
    {
      Mesh net = geometry as Mesh ?? geometry?.ControlNet();
      if (net != null)
      {
        for (int i = 0; i < net.Vertices.Count; i++)
          text.AppendLine("v " + Format(net.Vertices.Point3dAt(i)));
        foreach (MeshFace f in net.Faces)
          text.AppendLine("f " + string.Join(" ", f.Corners.Select(i => (i + baseIndex).ToString(g_invariant))));
        return baseIndex + net.Vertices.Count;
      }
      if (geometry is Curve curve && curve.TryGetPolyline(out Polyline polyline))
      {
        foreach (Point3d p in polyline)
          text.AppendLine("v " + Format(p));
        text.AppendLine("l " + string.Join(" ", Enumerable.Range(baseIndex, polyline.Count).Select(i => i.ToString(g_invariant))));
        return baseIndex + polyline.Count;
      }
      if (geometry is Point point)
      {
        text.AppendLine("v " + Format(point.Location));
        text.AppendLine("p " + baseIndex.ToString(g_invariant));
        return baseIndex + 1;
      }
      return baseIndex;
    }

    /// <summary>Writes every object: meshes, control nets, polylines and points.</summary>
    internal static Result Export(RhinoDoc doc, string path)
    {
      // Every object in the document is written, whereas Rhino's Export writes only the selected
      // objects; the output is always OBJ text whatever extension the path has.
      var text = new StringBuilder();
      int base_index = 1, number = 0;
      foreach (RhinoObject obj in doc.Objects)
      {
        number++;
        text.AppendLine("o " + (string.IsNullOrEmpty(obj.Attributes.Name) ? "object" + number.ToString(g_invariant) : obj.Attributes.Name));
        base_index = AppendObj(text, obj.Geometry, base_index);
      }
      File.WriteAllText(path, text.ToString());
      RhinoApp.WriteLine("Exported {0} objects to {1}.", number, Path.GetFileName(path));
      return Result.Success;
    }

    /// <summary>One line each object, numbered as picks take them.</summary>
    internal static void List(RhinoDoc doc)
    {
      int number = 0;
      foreach (RhinoObject obj in doc.Objects)
      {
        var line = new StringBuilder();
        line.AppendFormat(g_invariant, "{0} {1} {2} {3}", ++number, obj.Attributes.Name ?? "-", obj.Id, obj.ObjectType);
        switch (obj.Geometry)
        {
          case Mesh mesh:
            line.AppendFormat(g_invariant, " vertices={0} faces={1} {2}", mesh.Vertices.Count, mesh.Faces.Count, mesh.IsClosed ? "closed" : "open");
            if (mesh.VertexColors.Count > 0)
              line.Append(" colored");
            break;
          case SubD subd:
            Mesh cage = subd.ControlNet();
            line.AppendFormat(g_invariant, " vertices={0} faces={1}", cage.Vertices.Count, cage.Faces.Count);
            break;
          case Curve curve when curve.TryGetPolyline(out Polyline polyline):
            line.Append(" points=" + string.Join(" ", polyline.Select(p => "(" + p.ToString() + ")")));
            break;
          case Point point:
            line.Append(" at (" + point.Location.ToString() + ")");
            break;
        }
        if (obj.IsSelected(false) != 0)
          line.Append(" selected");
        ComponentIndex[] parts = obj.GetSelectedSubObjects();
        if (parts != null)
          line.Append(" selected edges=" + string.Join(",", parts.Select(c => c.Index.ToString(g_invariant))));
        if (obj.AnalysisModes.Any())
          line.Append(" analysis=" + string.Join(",", obj.AnalysisModes.Select(m => m.Name)));
        RhinoApp.WriteLine(line.ToString());
      }
      if (number == 0)
        RhinoApp.WriteLine("The document is empty.");
    }

    /// <summary>Replaces the picked meshes with SubD objects made from them.</summary>
    static Result ToSubD(RhinoDoc doc)
    {
      using (var go = new GetObject())
      {
        go.SetCommandPrompt("Select meshes to convert to SubD");
        go.GeometryFilter = ObjectType.Mesh;
        if (go.GetMultiple(1, 0) != GetResult.Object)
          return go.CommandResult();
        int count = 0;
        foreach (ObjRef objref in go.Objects())
        {
          SubD subd = SubD.CreateFromMesh(objref.Mesh(), SubD.InteriorCreaseOption.None);
          if (subd != null && doc.Objects.Replace(objref, subd))
            count++;
        }
        RhinoApp.WriteLine("{0} meshes were converted to SubD.", count);
        doc.Views.Redraw();
        return Result.Success;
      }
    }
  }
}
