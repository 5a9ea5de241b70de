// The compose page's attachment jobs, driven through the form's own buttons and handlers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test drives the form through its buttons and through protected Control handlers invoked by
/// reflection, so the form's own event code runs as it would for a user.
/// </summary>
public class ComposeTests {
    /// <summary>
    /// Creates folder if needed and writes a 640×400 PNG filled with one colour; the first test
    /// expects the form to list this picture under a .jpg name, not .png.
    /// </summary>
    static string Picture(string folder, string name) {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        using (var image = new Bitmap(640, 400)) { using (var g = Graphics.FromImage(image)) g.Clear(Color.LightSteelBlue); image.Save(path, ImageFormat.Png); }
        return path;
    }
    static void Drop(AgentForm form, params string[] files) {
        // The three zeros are key state, x and y; the data object carries the file paths under
        // FileDrop, as Explorer hands them over.
        var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
        // OnDragDrop is protected, so reflection calls it on photosList itself; that raises the
        // list's DragDrop handlers exactly as a real drop would.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Ui.Get<ListBox>(form, "photosList"), new object[] { args });
    }
    /// <summary>
    /// Each attachment is a dictionary whose "content" entry the tests read as a base64 string.
    /// </summary>
    static List<Dictionary<string, object>> Photos(AgentForm form) { return Ui.Get<List<Dictionary<string, object>>>(form, "photos"); }
    /// <summary>
    /// One drag from (200,200) through (300,260) to (400,320) gives the annotator a mark, so its
    /// result differs from the picture it was given.
    /// </summary>
    static void Mark(ImageAnnotator editor) { editor.MarkStart(new Point(200, 200)); editor.MarkMove(new Point(300, 260)); editor.MarkEnd(new Point(400, 320)); }

    [Fact]
    public void AttachmentsAreDroppedMarkedViewedRemovedAndCleared() {
        Ui.Run(() => {
            string home = Ui.NewHome();
            using (var form = Ui.Form(home)) {
                string text = Path.Combine(home, "log.txt"); File.WriteAllText(text, "printer log", Encoding.UTF8);
                // A picture and a plain text file are dropped together; both must be listed, in
                // drop order, and the heading counts 2.
                Drop(form, Picture(home, "screen.png"), text);
                var list = Ui.Get<ListBox>(form, "photosList");
                Assert.Equal(new object[] { "screen.jpg", "log.txt" }, list.Items.Cast<object>().ToArray());
                Assert.Equal("截图与文件 · 2 / 5", Ui.Get<Label>(form, "attachmentHeading").Text);

                list.SelectedIndex = 0;
                // The content is kept before marking so the assert below can prove the annotator's
                // 完成 result replaced the selected attachment's data.
                string before = (string)Photos(form)[0]["content"];
                // The handler passes over any form that is not an ImageAnnotator, so only the
                // editor opened by 标记 is marked and confirmed.
                Ui.Answer(f => { var editor = f as ImageAnnotator; if (editor == null) return false; Mark(editor); Ui.Button(editor, "完成").PerformClick(); return true; });
                Ui.Button(form, "标记").PerformClick();
                Assert.NotEqual(before, Photos(form)[0]["content"]);

                bool shown = false;
                // The viewer is recognised by its title prefix and closed at once; shown proves
                // 查看附件 opened the selected screen.jpg.
                Ui.Answer(f => { if (!f.Text.StartsWith("查看附件 · screen.jpg")) return false; shown = true; f.Close(); return true; });
                Ui.Button(form, "查看附件").PerformClick();
                Assert.True(shown);

                list.SelectedIndex = 1;
                // With the second item selected, 移除 drops log.txt and the heading count falls from
                // 2 to 1.
                Ui.Button(form, "移除").PerformClick();
                Assert.Equal("截图与文件 · 1 / 5", Ui.Get<Label>(form, "attachmentHeading").Text);

                // Text is typed first so the 清空内容 click can be seen clearing the problem box as
                // well as the attachments and showing attachmentEmpty again.
                Ui.Get<TextBox>(form, "problem").Text = "打印机无法打印";
                Ui.Button(form, "清空内容").PerformClick();
                Assert.Empty(Photos(form));
                Assert.Equal("", Ui.Get<TextBox>(form, "problem").Text);
                Assert.True(Ui.Get<Label>(form, "attachmentEmpty").Visible);
            }
        });
    }

    [Fact]
    public void RegionCaptureAddsTheMarkedRegionAndEscapeAddsNothing() {
        Ui.Run(() => {
            using (var form = Ui.Form()) {
                // The selector is given a 300×200 rectangle and OK; the decoded attachment below
                // must have exactly that size.
                Ui.Answer(f => { var selector = f as CaptureSelector; if (selector == null) return false; selector.Selection = new Rectangle(20, 20, 300, 200); selector.DialogResult = DialogResult.OK; return true; });
                Ui.Answer(f => { var editor = f as ImageAnnotator; if (editor == null) return false; Mark(editor); editor.DialogResult = DialogResult.OK; return true; });
                Ui.Button(form, "区域截图").PerformClick();
                // The wait also needs the form visible and not busy, so the capture has wholly
                // finished before the photos are read.
                Ui.Until(() => Photos(form).Count == 1 && form.Visible && !Ui.Get<bool>(form, "busy"));
                using (var stream = new MemoryStream(Convert.FromBase64String((string)Photos(form)[0]["content"])))
                using (var image = Image.FromStream(stream)) Assert.Equal(new Size(300, 200), image.Size);

                Ui.Answer(f => {
                    if (!(f is CaptureSelector)) return false;
                    // Escape is sent through the protected OnKeyDown of the selector; this second
                    // capture must add nothing, leaving one photo.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { new KeyEventArgs(Keys.Escape) });
                    return true;
                });
                Ui.Button(form, "区域截图").PerformClick();
                Ui.Until(() => form.Visible && !Ui.Get<bool>(form, "busy"));
                Assert.Single(Photos(form));
            }
        });
    }
}
