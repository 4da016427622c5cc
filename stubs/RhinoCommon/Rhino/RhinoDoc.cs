// Stand-in for RhinoCommon's document: its object table with selection and history, and its
// views, as MeshCommands and the host call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
  public class RhinoDoc
  {
    static uint g_next_serial_number;
    static readonly List<RhinoDoc> g_docs = new List<RhinoDoc>();

    RhinoDoc()
    {
      RuntimeSerialNumber = ++g_next_serial_number;
      Objects = new ObjectTable(this);
      Views = new ViewTable(this);
      lock (g_docs)
        g_docs.Add(this);
    }

    /// <summary>The document the command line works on.</summary>
    public static RhinoDoc ActiveDoc { get; set; }

    /// <summary>A new, empty document with no window of its own.</summary>
    public static RhinoDoc CreateHeadless(string templateFileName)
    {
      // The templateFileName argument is ignored, so the document starts empty. Rhino reads the
      // template's settings and objects into the new document.
      return new RhinoDoc();
    }

    public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
    {
      lock (g_docs)
        return g_docs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
    }

    internal static IEnumerable<RhinoDoc> OpenDocuments
    {
      get { lock (g_docs) return g_docs.ToArray(); }
    }

    public uint RuntimeSerialNumber { get; }

    public ObjectTable Objects { get; }

    public ViewTable Views { get; }

    public double ModelAbsoluteTolerance { get; set; } = 0.001;

    public ObjectAttributes CreateDefaultAttributes()
    {
      return new ObjectAttributes();
    }

    public MeshingParameters GetCurrentMeshingParameters()
    {
      // This gives default meshing parameters, not the document's current meshing settings as
      // RhinoCommon does.
      return new MeshingParameters();
    }
  }
}

namespace Rhino.DocObjects.Tables
{
  public class ObjectTable : IEnumerable<RhinoObject>
  {
    readonly RhinoDoc m_doc;
    readonly List<RhinoObject> m_objects = new List<RhinoObject>();

    internal ObjectTable(RhinoDoc doc)
    {
      m_doc = doc;
    }

    public IEnumerator<RhinoObject> GetEnumerator()
    {
      lock (m_objects)
        return m_objects.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public RhinoObject Find(Guid id)
    {
      lock (m_objects)
        return m_objects.FirstOrDefault(o => o.Id == id);
    }

    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
    {
      return this.Where(o => (o.ObjectType & typeFilter) != 0).ToList();
    }

    #region adding
    public Guid Add(GeometryBase geometry) => Add(geometry, null, null, false);

    public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => Add(geometry, attributes, null, false);

    /// <summary>
    /// The reference flag is ignored here. In Rhino, reference objects are not saved with the
    /// document.
    /// </summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes, HistoryRecord history, bool reference)
    {
      if (geometry == null)
        return Guid.Empty;
      return AddRhinoObject(RhinoObject.Create(geometry), attributes, history);
    }

    public Guid AddMesh(Mesh mesh) => Add(mesh, null, null, false);

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes, null, false);

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes, HistoryRecord history, bool reference, bool requireValidMesh)
    {
      if (mesh == null || (requireValidMesh && !mesh.IsValid))
        return Guid.Empty;
      return Add(mesh, attributes, history, reference);
    }

    public Guid AddCurve(Curve curve) => Add(curve, null, null, false);

    public Guid AddPolyline(Polyline polyline) => AddPolyline(polyline, null);

    public Guid AddPolyline(Polyline polyline, ObjectAttributes attributes)
    {
      if (polyline == null || polyline.Count < 2)
        return Guid.Empty;
      return Add(new PolylineCurve(polyline), attributes, null, false);
    }

    public Guid AddPoint(Point3d point) => Add(new Point(point), null, null, false);

    internal Guid AddRhinoObject(RhinoObject obj, ObjectAttributes attributes, HistoryRecord history)
    {
      attributes = attributes?.Duplicate() ?? m_doc.CreateDefaultAttributes();
      if (attributes.ObjectId == Guid.Empty || Find(attributes.ObjectId) != null)
        attributes.ObjectId = Guid.NewGuid();
      obj.Attributes = attributes;
      obj.Document = m_doc;
      if (history != null && ApplicationSettings.HistorySettings.RecordingEnabled)
        obj.History = history;
      lock (m_objects)
        m_objects.Add(obj);
      return obj.Id;
    }
    #endregion

    #region replacing
    public bool Replace(ObjRef objref, Mesh mesh) => Replace(objref, mesh == null ? null : RhinoObject.Create(mesh));

    public bool Replace(ObjRef objref, SubD subd) => Replace(objref, subd == null ? null : RhinoObject.Create(subd));

    /// <summary>Puts newObject where the referenced object was, with its id and attributes.</summary>
    public bool Replace(ObjRef objref, RhinoObject newObject)
    {
      RhinoObject old = objref?.Object();
      if (old == null || newObject == null || !Swap(old, newObject, true))
        return false;
      ReplayHistoryOf(old.Id);
      return true;
    }

    internal bool UpdateGeometry(RhinoObject obj, GeometryBase geometry, ObjectAttributes attributes)
    {
      RhinoObject current = Find(obj.Id);
      if (current == null || geometry == null)
        return false;
      RhinoObject updated = RhinoObject.Create(geometry);
      updated.History = current.History;
      if (!Swap(current, updated, true))
        return false;
      if (attributes != null)
        ModifyAttributes(updated.Id, attributes, true);
      return true;
    }

    bool Swap(RhinoObject old, RhinoObject newObject, bool keepSelection)
    {
      lock (m_objects)
      {
        int index = m_objects.IndexOf(old);
        if (index < 0)
          return false;
        newObject.Attributes = old.Attributes;
        newObject.Document = m_doc;
        newObject.IsSelectedFlag = keepSelection && old.IsSelectedFlag;
        m_objects[index] = newObject;
      }
      old.Document = null;
      return true;
    }

    /// <summary>Objects whose history names the changed object are updated by their commands.</summary>
    void ReplayHistoryOf(Guid changed)
    {
      foreach (RhinoObject dependent in this.Where(o => o.History != null && o.History.Mentions(changed)).ToList())
      {
        var data = new ReplayHistoryData(dependent.History, m_doc, dependent);
        if (!dependent.History.Command.Replay(data))
          RhinoApp.WriteLine("History of an object could not be replayed; it keeps its old shape.");
      }
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
      RhinoObject obj = Find(objectId);
      if (obj == null || newAttributes == null)
        return false;
      var attributes = newAttributes.Duplicate();
      attributes.ObjectId = objectId;
      obj.Attributes = attributes;
      return true;
    }
    #endregion

    #region deleting
    public bool Delete(RhinoObject obj)
    {
      lock (m_objects)
      {
        if (obj == null || !m_objects.Remove(obj))
          return false;
      }
      obj.Document = null;
      return true;
    }

    public bool Delete(ObjRef objref, bool quiet) => Delete(objref?.Object());

    public bool Delete(Guid objectId, bool quiet) => Delete(Find(objectId));

    public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));
    #endregion

    #region selection
    public int Select(Guid objectId) => Select(objectId, true);

    public int Select(Guid objectId, bool select) => Find(objectId)?.Select(select) ?? 0;

    public int UnselectAll()
    {
      int count = 0;
      foreach (RhinoObject obj in this)
      {
        if (obj.IsSelected(true) != 0)
          count++;
        obj.Select(false);
        obj.ClearSubObjectSelection();
      }
      return count;
    }
    #endregion
  }

  public class ViewTable
  {
    internal ViewTable(RhinoDoc doc)
    {
      ActiveView = new RhinoView(doc);
    }

    public RhinoView ActiveView { get; }

    public void Redraw()
    {
      ActiveView.Redraw();
    }
  }
}
