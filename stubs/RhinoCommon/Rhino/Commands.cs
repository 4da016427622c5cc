// Stand-in for RhinoCommon's commands, plug-ins and history records: what MeshCommands
// derives from and calls, and what the host needs to run commands and replay history.
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Commands
{
  /// <summary>
  /// Result has fewer members here than in RhinoCommon, which also has CancelModelessDialog and
  /// ExitRhino.
  /// </summary>
  public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand }

  public enum RunMode { Interactive, Scripted }

  [Flags]
  public enum Style { None = 0, Hidden = 1, Transparent = 2, ScriptRunner = 4 }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles)
    {
      Styles = styles;
    }

    public Style Styles { get; }
  }

  public abstract class Command
  {
    protected Command()
    {
      Settings = new PersistentSettings();
    }

    public abstract string EnglishName { get; }

    public PersistentSettings Settings { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    protected virtual bool ReplayHistory(ReplayHistoryData replayData)
    {
      return false;
    }

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

    internal bool Replay(ReplayHistoryData replayData) => ReplayHistory(replayData);
  }
}

namespace Rhino.DocObjects
{
  using Rhino.Commands;

  /// <summary>What a command wrote down about the inputs of an object it made.</summary>
  public class HistoryRecord
  {
    internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

    public HistoryRecord(Command command, int version)
    {
      Command = command;
      Version = version;
    }

    internal Command Command { get; }
    internal int Version { get; private set; }

    public void SetHistoryVersion(int version) => Version = version;

    public bool SetObjRef(int id, ObjRef value)
    {
      if (value == null || value.ObjectId == Guid.Empty)
        return false;
      Values[id] = value.ObjectId;
      return true;
    }

    public bool SetInt(int id, int value)
    {
      Values[id] = value;
      return true;
    }

    public bool SetDouble(int id, double value)
    {
      Values[id] = value;
      return true;
    }

    internal bool Mentions(Guid objectId)
    {
      foreach (object value in Values.Values)
        if (value is Guid id && id == objectId)
          return true;
      return false;
    }
  }

  public class ReplayHistoryData
  {
    readonly HistoryRecord m_record;
    readonly RhinoDoc m_doc;

    internal ReplayHistoryData(HistoryRecord record, RhinoDoc doc, RhinoObject result)
    {
      m_record = record;
      m_doc = doc;
      // Results holds just the one object passed in, whereas RhinoCommon gives one entry per
      // object the history record made.
      Results = new[] { new ReplayHistoryResult(doc, result) };
    }

    public int HistoryVersion => m_record.Version;

    public ReplayHistoryResult[] Results { get; }

    public ObjRef GetRhinoObjRef(int id)
    {
      if (m_record.Values.TryGetValue(id, out object value) && value is Guid guid)
      {
        RhinoObject obj = m_doc.Objects.Find(guid);
        return obj == null ? null : new ObjRef(obj);
      }
      return null;
    }

    public bool TryGetInt(int id, out int value)
    {
      value = 0;
      if (!m_record.Values.TryGetValue(id, out object o) || !(o is int))
        return false;
      value = (int)o;
      return true;
    }

    public bool TryGetDouble(int id, out double value)
    {
      value = 0;
      if (!m_record.Values.TryGetValue(id, out object o) || !(o is double))
        return false;
      value = (double)o;
      return true;
    }
  }

  public class ReplayHistoryResult
  {
    readonly RhinoDoc m_doc;
    readonly RhinoObject m_result;

    internal ReplayHistoryResult(RhinoDoc doc, RhinoObject result)
    {
      m_doc = doc;
      m_result = result;
    }

    public bool UpdateToMesh(Mesh mesh, ObjectAttributes attributes) => m_doc.Objects.UpdateGeometry(m_result, mesh, attributes);

    public bool UpdateToSubD(SubD subd, ObjectAttributes attributes) => m_doc.Objects.UpdateGeometry(m_result, subd, attributes);
  }
}

namespace Rhino.PlugIns
{
  public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

  public abstract class PlugIn
  {
    protected PlugIn()
    {
      Settings = new PersistentSettings();
    }

    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    public PersistentSettings Settings { get; }
  }
}
