/*
 * A modal editor for marking an image: dragging with the left button draws a red box, 撤销 removes
 * the last one, 完成 closes with OK and 取消 or Esc with Cancel. The source is copied, so it stays
 * as it was; RenderImage returns a new bitmap with the boxes drawn on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Each box is stored in the image's own pixel coordinates rather than the canvas's, so the boxes
/// stay in place when the window is resized and RenderImage can draw them on the full-size copy
/// without any scaling.
/// </summary>
public sealed class ImageAnnotator : Form {
    private readonly Bitmap image;
    /// <summary>
    /// Committed boxes in the order they were drawn; undo removes the last one.
    /// </summary>
    private readonly List<Rectangle> marks = new List<Rectangle>();
    private readonly PictureBox canvas;
    /// <summary>
    /// start is where the current drag began, in image coordinates; current is the box being
    /// dragged; drawing is true from a left-button press until the next mouse-up.
    /// </summary>
    private Point start; private Rectangle current; private bool drawing;

    public ImageAnnotator(Bitmap source) {
        image = new Bitmap(source);
        Text = "标记截图 · 按住左键拖动框出问题位置"; Size = new Size(1100, 780); StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
        canvas = new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Cross, BackColor = Color.FromArgb(60, 64, 70) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var done = new Button { Text = "完成", Width = 110, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        var undo = new Button { Text = "撤销", Width = 110, Height = 34 };
        // With no boxes left, undo does nothing.
        undo.Click += (_, __) => { if (marks.Count > 0) { marks.RemoveAt(marks.Count - 1); canvas.Invalidate(); } };
        bar.Controls.AddRange(new Control[] { done, cancel, undo });
        Controls.Add(canvas); Controls.Add(bar);
        AcceptButton = done; CancelButton = cancel;
        canvas.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) MarkStart(e.Location); };
        canvas.MouseMove += (_, e) => MarkMove(e.Location);
        canvas.MouseUp += (_, e) => MarkEnd(e.Location);
        canvas.Paint += (_, e) => {
            float scale; PointF origin = ImageArea(out scale);
            // While a drag is in progress, the live box is painted along with the committed ones
            // through a temporary list, so marks is not changed. Each box is mapped from image to
            // canvas coordinates as origin + value × scale.
            using (var pen = new Pen(Color.Red, 3)) foreach (var r in drawing ? new List<Rectangle>(marks) { current } : marks)
                e.Graphics.DrawRectangle(pen, origin.X + r.X * scale, origin.Y + r.Y * scale, r.Width * scale, r.Height * scale);
        };
        // The form owns the working copy and frees it when disposed, so RenderImage has to be
        // called before the form is disposed.
        Disposed += (_, __) => image.Dispose();
    }
    /// <summary>
    /// current is cleared so that a box from an earlier drag is not painted before the first move.
    /// </summary>
    internal void MarkStart(Point p) { start = ToImage(p); current = Rectangle.Empty; drawing = true; }
    internal void MarkMove(Point p) { if (!drawing) return; current = Box(start, ToImage(p)); canvas.Invalidate(); }
    internal void MarkEnd(Point p) {
        if (!drawing) return;
        drawing = false; current = Box(start, ToImage(p));
        // A box of 3 image pixels or less on either side is dropped, so a plain click adds no
        // mark.
        if (current.Width > 3 && current.Height > 3) marks.Add(current);
        canvas.Invalidate();
    }
    /// <summary>
    /// Gives the same box whatever way the drag went: from (300,150) back to (100,50) gives left
    /// 100, top 50, width 200, height 100.
    /// </summary>
    private static Rectangle Box(Point a, Point b) { return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }
    /// <summary>Where the zoomed image sits in the canvas and its scale.</summary>
    private PointF ImageArea(out float scale) {
        // Zoom fit: on an 800×600 canvas a 400×200 image gets scale min(2, 3) = 2, and the origin
        // is (0, (600 − 400) / 2) = (0, 100), so the image is centred with bars above and below.
        scale = Math.Min((float)canvas.ClientSize.Width / image.Width, (float)canvas.ClientSize.Height / image.Height);
        return new PointF((canvas.ClientSize.Width - image.Width * scale) / 2, (canvas.ClientSize.Height - image.Height * scale) / 2);
    }
    private Point ToImage(Point p) {
        float scale; PointF origin = ImageArea(out scale);
        // The scale is 0 when the canvas has no client area, and this check keeps the division
        // below from dividing by zero.
        if (scale <= 0) return Point.Empty;
        // The mapping is clamped, so a drag that ends in the bars beside the image is pinned to
        // the image's edge.
        return new Point(Math.Max(0, Math.Min(image.Width - 1, (int)((p.X - origin.X) / scale))), Math.Max(0, Math.Min(image.Height - 1, (int)((p.Y - origin.Y) / scale))));
    }

    public Bitmap RenderImage() {
        // The working image is left unmarked, so this method can be called more than once, and
        // each call returns a new bitmap for the caller to dispose.
        var copy = new Bitmap(image);
        using (var g = Graphics.FromImage(copy))
        using (var pen = new Pen(Color.Red, Math.Max(3, Math.Min(image.Width, image.Height) / 150)))
            foreach (var r in marks) g.DrawRectangle(pen, r);
        return copy;
    }

    /// <summary>A box drawn by the mouse must land on the rendered copy, and only there.</summary>
    public static void SelfTest() {
        using (var source = new Bitmap(400, 200)) {
            using (var g = Graphics.FromImage(source)) g.Clear(Color.White);
            using (var editor = new ImageAnnotator(source)) {
                // Undocking the canvas and giving it the image's size makes the scale 1 and the
                // origin 0 without showing the form, so canvas points equal image points.
                editor.canvas.Dock = DockStyle.None; editor.canvas.Size = new Size(400, 200);
                editor.MarkStart(new Point(100, 50)); editor.MarkMove(new Point(200, 120)); editor.MarkEnd(new Point(300, 150));
                using (var marked = editor.RenderImage()) {
                    // The drag yields the box 100..300 × 50..150, because MarkEnd replaces the box
                    // from the move. Pixel (100,100) lies on its left edge and is red, (200,100)
                    // is inside it and stays white, and the source stays white because it was
                    // copied.
                    if (marked.GetPixel(100, 100).ToArgb() != Color.Red.ToArgb() || marked.GetPixel(200, 100).ToArgb() != Color.White.ToArgb() || source.GetPixel(100, 100).ToArgb() != Color.White.ToArgb())
                        throw new Exception("image annotation failed");
                }
            }
        }
    }
}
