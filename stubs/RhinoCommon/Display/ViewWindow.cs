// Stand-in for Rhino's view window: a System.Windows.Forms window on the X display showing the
// active view's picture; its mouse events go to the mouse callbacks, and Esc cancels a waiting
// GetCancel.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Rhino.Display
{
  public static class ViewWindow
  {
    static Form g_form;

    internal static Size ClientSize { get; private set; } = new Size(800, 600);

    /// <summary>Where the window's client area starts on the screen.</summary>
    internal static System.Drawing.Point Origin { get; private set; }

    /// <summary>Opens the window on its own thread where there is a display; false if there is none.</summary>
    public static bool Open()
    {
      if (g_form != null)
        return true;
      if (Environment.OSVersion.Platform == PlatformID.Unix && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        return false;
      var shown = new ManualResetEvent(false);
      var thread = new Thread(() =>
      {
        var form = new ViewForm();
        form.Shown += (s, e) => shown.Set();
        g_form = form;
        Application.Run(form);
      });
      thread.IsBackground = true;
      thread.Start();
      shown.WaitOne();
      return true;
    }

    internal static void Invalidate(RhinoView view)
    {
      Form form = g_form;
      if (form != null && form.IsHandleCreated && view == ViewForm.View)
        form.BeginInvoke((Action)(() => form.Invalidate()));
    }

    class ViewForm : Form
    {
      public ViewForm()
      {
        Text = "Top";
        ClientSize = ViewWindow.ClientSize;
        StartPosition = FormStartPosition.Manual;
        Location = new System.Drawing.Point(0, 0);
        DoubleBuffered = true;
        KeyPreview = true;
      }

      internal static RhinoView View => RhinoDoc.ActiveDoc?.Views.ActiveView;

      protected override void OnShown(EventArgs e)
      {
        OnMove(e);
        base.OnShown(e);
        View?.Redraw();
      }

      protected override void OnMove(EventArgs e)
      {
        base.OnMove(e);
        if (IsHandleCreated)
          Origin = PointToScreen(System.Drawing.Point.Empty);
      }

      protected override void OnClientSizeChanged(EventArgs e)
      {
        base.OnClientSizeChanged(e);
        if (ClientSize.Width > 0 && ClientSize.Height > 0)
          ViewWindow.ClientSize = ClientSize;
        View?.Redraw();
      }

      protected override void OnPaint(PaintEventArgs e)
      {
        RhinoView view = View;
        if (view == null)
          return;
        lock (view)
          if (view.Image != null)
            e.Graphics.DrawImage(view.Image, 0, 0);
      }

      protected override void OnPaintBackground(PaintEventArgs e) { }

      protected override void OnMouseMove(MouseEventArgs e) => Raise(MouseCallback.EventKind.Move, e);
      protected override void OnMouseDown(MouseEventArgs e) => Raise(MouseCallback.EventKind.Down, e);
      protected override void OnMouseUp(MouseEventArgs e) => Raise(MouseCallback.EventKind.Up, e);

      void Raise(MouseCallback.EventKind kind, MouseEventArgs e)
      {
        RhinoView view = View;
        if (view == null)
          return;
        // X buttons map to None in this stub, whereas RhinoCommon's MouseButton has XButton1 and
        // XButton2.
        MouseButton button = e.Button == MouseButtons.Left ? MouseButton.Left : e.Button == MouseButtons.Right ? MouseButton.Right : e.Button == MouseButtons.Middle ? MouseButton.Middle : MouseButton.None;
        Keys keys = ModifierKeys;
        MouseCallback.Raise(kind, new MouseCallbackEventArgs(view, button, (keys & Keys.Control) != 0, (keys & Keys.Shift) != 0, e.Location));
      }

      protected override void OnKeyDown(KeyEventArgs e)
      {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
          GetCancel.Waiting?.Cancel();
      }
    }
  }
}
