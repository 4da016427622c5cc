// Stand-in for Eto.Forms: the members MeshCommands calls, handed on to System.Windows.Forms.
using System;
using WF = System.Windows.Forms;

namespace Eto.Forms
{
  public enum DialogResult { None, Ok, Cancel, Yes, No }
  public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
  public enum MessageBoxType { Information, Warning, Error, Question }
  public enum MessageBoxDefaultButton { Default, OK, No, Cancel }

  [Flags]
  public enum Keys { None = 0, Shift = 0x10000, Control = 0x20000, Alt = 0x40000 }

  public struct PointF
  {
    public float X { get; set; }
    public float Y { get; set; }
  }

  static class Gui
  {
    /// <summary>Windows.Forms needs an X display on Unix.</summary>
    internal static bool Available => Environment.OSVersion.Platform != PlatformID.Unix || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
  }

  public static class MessageBox
  {
    public static DialogResult Show(string text, string caption, MessageBoxType type) =>
      Show(text, caption, MessageBoxButtons.OK, type, MessageBoxDefaultButton.Default);

    /// <summary>Without a display the box is printed and its default button taken.</summary>
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type, MessageBoxDefaultButton defaultButton)
    {
      DialogResult[] answers = new[]
      {
        new[] { DialogResult.Ok }, new[] { DialogResult.Ok, DialogResult.Cancel },
        new[] { DialogResult.Yes, DialogResult.No }, new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }
      }[(int)buttons];
      int first = Math.Min(defaultButton == MessageBoxDefaultButton.No ? 1 : defaultButton == MessageBoxDefaultButton.Cancel ? 2 : 0, answers.Length - 1);
      // With no display this stub prints the message to the console and returns the default
      // button's answer without waiting, whereas Eto always shows a modal dialog and returns the
      // user's choice.
      if (!Gui.Available)
      {
        Console.WriteLine(caption + ": " + text);
        return answers[first];
      }
      var wf_buttons = new[] { WF.MessageBoxButtons.OK, WF.MessageBoxButtons.OKCancel, WF.MessageBoxButtons.YesNo, WF.MessageBoxButtons.YesNoCancel }[(int)buttons];
      var icon = new[] { WF.MessageBoxIcon.Information, WF.MessageBoxIcon.Warning, WF.MessageBoxIcon.Error, WF.MessageBoxIcon.Question }[(int)type];
      var wf_default = new[] { WF.MessageBoxDefaultButton.Button1, WF.MessageBoxDefaultButton.Button2, WF.MessageBoxDefaultButton.Button3 }[first];
      switch (WF.MessageBox.Show(text, caption, wf_buttons, icon, wf_default))
      {
        case WF.DialogResult.OK: return DialogResult.Ok;
        case WF.DialogResult.Cancel: return DialogResult.Cancel;
        case WF.DialogResult.Yes: return DialogResult.Yes;
        case WF.DialogResult.No: return DialogResult.No;
        default: return DialogResult.None;
      }
    }
  }

  public class Clipboard
  {
    string m_text;

    public static Clipboard Instance { get; } = new Clipboard();

    public string Text
    {
      // Without a display the text lives only in this object, so it never reaches the system
      // clipboard and is lost when the process ends, unlike Eto, which always uses the system
      // clipboard.
      get => Gui.Available ? WF.Clipboard.GetText() : m_text;
      set
      {
        m_text = value;
        if (Gui.Available)
          WF.Clipboard.SetText(value);
      }
    }
  }

  /// <summary>
  /// With no display Modifiers is fixed at Keys.None here, whereas Eto reports the keys actually
  /// held.
  /// </summary>
  public static class Keyboard
  {
    /// <summary>The keys held in the host's window, as it saw them.</summary>
    public static Keys Modifiers => Gui.Available ? (Keys)(int)(WF.Control.ModifierKeys & (WF.Keys.Shift | WF.Keys.Control | WF.Keys.Alt)) : Keys.None;
  }

  public static class Mouse
  {
    /// <summary>The pointer on the screen; with no display, the screen's corner.</summary>
    public static PointF Position
    {
      get
      {
        System.Drawing.Point p = Gui.Available ? WF.Control.MousePosition : System.Drawing.Point.Empty;
        return new PointF { X = p.X, Y = p.Y };
      }
    }
  }
}
