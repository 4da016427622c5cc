// Stand-in for RhinoCommon's File3dm: a plain text file of its layers, notes and objects.
using System;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  public class File3dmWriteOptions { }

  public class File3dm
  {
    public File3dmLayerTable AllLayers => throw new NotImplementedException();
    public File3dmObjectTable Objects => throw new NotImplementedException();
    public File3dmNotes Notes => throw new NotImplementedException();
    public bool Write(string path, File3dmWriteOptions options) => throw new NotImplementedException();
  }

  public class File3dmLayer
  {
    public bool IsVisible { get; set; }
  }

  public class File3dmLayerTable
  {
    public int AddLayer(string name, Color color) => throw new NotImplementedException();
    public File3dmLayer FindIndex(int index) => throw new NotImplementedException();
  }

  public class File3dmObjectTable
  {
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => throw new NotImplementedException();
    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => throw new NotImplementedException();
  }

  public class File3dmNotes
  {
    public string Notes { get; set; }
    public bool IsVisible { get; set; }
  }
}
