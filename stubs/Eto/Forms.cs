// Stand-in for Eto.Forms: the members MeshCommands calls, handed on to System.Windows.Forms.
using System;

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

  public static class MessageBox
  {
    public static DialogResult Show(string text, string caption, MessageBoxType type) => throw new NotImplementedException();
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxType type, MessageBoxDefaultButton defaultButton) => throw new NotImplementedException();
  }

  public class Clipboard
  {
    public static Clipboard Instance => throw new NotImplementedException();
    public string Text { get; set; }
  }

  public static class Keyboard
  {
    public static Keys Modifiers => throw new NotImplementedException();
  }

  public static class Mouse
  {
    public static PointF Position => throw new NotImplementedException();
  }
}
