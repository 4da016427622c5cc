// Stand-in for RhinoCommon's user-interface helpers: English-only localization, the edit box
// on the command line, and mouse callbacks fed by the host's view window.
using System;
using System.Collections.Generic;
using Rhino.Display;

namespace Rhino.UI
{
  /// <summary>An English string and its local translation (the same here).</summary>
  public struct LocalizeStringPair
  {
    public LocalizeStringPair(string english, string local)
    {
      English = english;
      Local = local;
    }

    public string English { get; }
    public string Local { get; }

    public static implicit operator string(LocalizeStringPair pair) => pair.English;

    public override string ToString() => English;
  }

  public static class Localization
  {
    public static string LocalizeString(string english, int contextId) => english;

    public static LocalizeStringPair LocalizeCommandOptionName(string english, int contextId) => new LocalizeStringPair(english, english);

    public static LocalizeStringPair LocalizeCommandOptionValue(string english, int contextId) => new LocalizeStringPair(english, english);
  }

  public static class LOC
  {
    public static string COMMANDNAME(string english) => english;
  }

  public static class Dialogs
  {
    /// <summary>Shows the box on the command line; the text comes back as it was.</summary>
    public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
    {
      RhinoApp.WriteLine(title);
      if (!string.IsNullOrEmpty(message))
        RhinoApp.WriteLine(message);
      RhinoApp.WriteLine(defaultText);
      text = defaultText;
      return true;
    }
  }

  public enum MouseButton { None, Left, Right, Middle }

  public class MouseCallbackEventArgs : EventArgs
  {
    internal MouseCallbackEventArgs(RhinoView view, MouseButton button, bool ctrl, bool shift, System.Drawing.Point location)
    {
      View = view;
      MouseButton = button;
      CtrlKeyDown = ctrl;
      ShiftKeyDown = shift;
      ViewportPoint = location;
    }

    public RhinoView View { get; }
    public MouseButton MouseButton { get; }
    public bool CtrlKeyDown { get; }
    public bool ShiftKeyDown { get; }
    public System.Drawing.Point ViewportPoint { get; }
    public bool Cancel { get; set; }
  }

  /// <summary>Gets the mouse events of the views while it is enabled.</summary>
  public abstract class MouseCallback
  {
    static readonly Runtime.EnabledList<MouseCallback> g_enabled = new Runtime.EnabledList<MouseCallback>();

    public bool Enabled
    {
      get => g_enabled.Contains(this);
      set => g_enabled.Set(this, value);
    }

    protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

    internal enum EventKind { Move, Down, Up }

    /// <summary>Hands a view's mouse event to every enabled callback; true if one cancelled it.</summary>
    internal static bool Raise(EventKind kind, MouseCallbackEventArgs e)
    {
      foreach (MouseCallback callback in g_enabled.ToArray())
      {
        if (kind == EventKind.Move)
          callback.OnMouseMove(e);
        else if (kind == EventKind.Down)
          callback.OnMouseDown(e);
        else
          callback.OnMouseUp(e);
      }
      return e.Cancel;
    }
  }
}
