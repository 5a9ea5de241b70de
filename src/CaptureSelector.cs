/*
 * Shows a borderless, topmost window over the given bounds with a still screenshot as its
 * background, and lets the user drag out a rectangle with the left mouse button. Releasing over a
 * box wider and taller than 5 pixels closes the window with OK and leaves that box in Selection,
 * in the form's client coordinates; Esc closes it with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class CaptureSelector : Form {
  private Point start; private bool selecting; public Rectangle Selection;
  public CaptureSelector(Bitmap screenshot, Rectangle bounds) {
    FormBorderStyle=FormBorderStyle.None; StartPosition=FormStartPosition.Manual; Bounds=bounds; BackgroundImage=screenshot; TopMost=true; Cursor=Cursors.Cross; KeyPreview=true; DoubleBuffered=true;
    MouseDown+=delegate(object s,MouseEventArgs e){ if(e.Button!=MouseButtons.Left)return; start=e.Location; Selection=Rectangle.Empty; selecting=true; };
    // Min and max put the corners in order, so dragging in any direction gives a positive width
    // and height.
    MouseMove+=delegate(object s,MouseEventArgs e){ if(selecting){Selection=Rectangle.FromLTRB(Math.Min(start.X,e.X),Math.Min(start.Y,e.Y),Math.Max(start.X,e.X),Math.Max(start.Y,e.Y));Invalidate();}};
    MouseUp+=delegate(object s,MouseEventArgs e){if(selecting){Selection=Rectangle.FromLTRB(Math.Min(start.X,e.X),Math.Min(start.Y,e.Y),Math.Max(start.X,e.X),Math.Max(start.Y,e.Y));}if(selecting&&Selection.Width>5&&Selection.Height>5){DialogResult=DialogResult.OK;Close();}selecting=false;Invalidate();};
    KeyDown+=delegate(object s,KeyEventArgs e){if(e.KeyCode==Keys.Escape){DialogResult=DialogResult.Cancel;Close();}};
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); e.Graphics.FillRectangle(Brushes.Black,12,12,390,36); e.Graphics.DrawString("按住鼠标左键拖动框选区域 · Esc取消",SystemFonts.MessageBoxFont,Brushes.White,20,22);
    if(selecting) using(Pen p=new Pen(Color.Red,2)) e.Graphics.DrawRectangle(p,Selection);
  }
}
