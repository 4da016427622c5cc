// Stand-in for RhinoCommon's File3dm: a plain text file of its layers, notes and objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  public class File3dmWriteOptions { }

  /// <summary>
  /// Written as text: a line per layer, the notes between "notes" and "end notes", then each
  /// object as OBJ lines ("o" with its layer, "v", "f", "l").
  /// </summary>
  public class File3dm : IDisposable
  {
    public File3dmLayerTable AllLayers { get; } = new File3dmLayerTable();
    public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
    public File3dmNotes Notes { get; } = new File3dmNotes();

    /// <summary>
    /// The options are ignored and the result is always true; a failed write throws from
    /// File.WriteAllText rather than giving false as RhinoCommon does.
    /// </summary>
    public bool Write(string path, File3dmWriteOptions options)
    {
      var text = new StringBuilder();
      foreach (File3dmLayer layer in AllLayers.Layers)
        text.AppendLine("layer " + layer.Name + " " + layer.Color.Name + (layer.IsVisible ? " visible" : " hidden"));
      text.AppendLine("notes" + (Notes.IsVisible ? " visible" : " hidden"));
      text.AppendLine((Notes.Notes ?? "").TrimEnd('\n'));
      text.AppendLine("end notes");
      int base_index = 1;
      foreach (var item in Objects.Items)
      {
        text.AppendLine("o " + item.Item1.GetType().Name.ToLowerInvariant() + " layer " + AllLayers.FindIndex(item.Item2)?.Name);
        base_index = Runtime.HostCommands.AppendObj(text, item.Item1, base_index);
      }
      File.WriteAllText(path, text.ToString());
      return true;
    }

    public void Dispose() { }
  }

  public class File3dmLayer
  {
    public string Name { get; internal set; }
    public Color Color { get; internal set; }
    public bool IsVisible { get; set; } = true;
  }

  public class File3dmLayerTable
  {
    internal readonly List<File3dmLayer> Layers = new List<File3dmLayer>();

    public int AddLayer(string name, Color color)
    {
      Layers.Add(new File3dmLayer { Name = name, Color = color });
      return Layers.Count - 1;
    }

    public File3dmLayer FindIndex(int index) => index >= 0 && index < Layers.Count ? Layers[index] : null;
  }

  public class File3dmObjectTable
  {
    internal readonly List<Tuple<GeometryBase, int>> Items = new List<Tuple<GeometryBase, int>>();

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);

    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);

    Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
      if (geometry == null)
        return Guid.Empty;
      // Only the layer index is kept from the attributes, so names, materials and ids never reach
      // the file.
      Items.Add(Tuple.Create(geometry.Duplicate(), attributes?.LayerIndex ?? 0));
      return Guid.NewGuid();
    }
  }

  public class File3dmNotes
  {
    public string Notes { get; set; }
    public bool IsVisible { get; set; }
  }
}
