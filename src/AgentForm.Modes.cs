/*
 * What Program's command-line modes call on the form: an offscreen picture of the whole window,
 * synthetic attachments for the render modes, and the self-test checks, each of which throws when
 * the rule it checks is broken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

public sealed partial class AgentForm : Form {
    /// <summary>Draws the form with page shown into a PNG, each control into its place.</summary>
    internal void SaveUiImage(string path, int page) {
        // ShowPage comes first so the chosen page is current before PerformLayout places the
        // controls. That layout is forced because the form may never have been shown.
        ShowPage(page); PerformLayout();
        // The bitmap covers only the client area. It is cleared to BackColor so the gaps between
        // controls match the form.
        using (var image = new Bitmap(ClientSize.Width, ClientSize.Height)) {
            using (var g = Graphics.FromImage(image)) g.Clear(BackColor);
            DrawControls(this, image, Point.Empty);
            image.Save(path, ImageFormat.Png);
        }
    }
    private static void DrawControls(Control parent, Bitmap image, Point offset) {
        // The walk runs from the last index to the first. Index 0 is the top of the z-order, so
        // the topmost control is painted last, over the ones beneath it.
        for (int i = parent.Controls.Count - 1; i >= 0; i--) {
            var c = parent.Controls[i];
            // A hidden control is drawn only when its parent is hidden too and IsShownPart accepts
            // it. That is the case of a form that was never shown.
            if (!c.Visible && (parent.Visible || !IsShownPart(c))) continue;
            var at = new Point(offset.X + c.Left, offset.Y + c.Top);
            // Reading Handle creates the control's window handle before DrawToBitmap runs. The
            // ToString only turns the read into a statement.
            if (!c.IsHandleCreated) c.Handle.ToString();
            c.DrawToBitmap(image, new Rectangle(at, c.Size));
            // A panel's children are drawn at the panel's form position plus their own, under the
            // same rules.
            if (c is Panel) DrawControls(c, image, at);
        }
    }
    // A form that was never shown reports every child as hidden, so the pages ShowPage hides and
    // the empty-list label are left out by name; controls other than panels paint their own parts.
    private static bool IsShownPart(Control c) {
        var form = c.FindForm() as AgentForm;
        if (form == null) return true;
        // The current page is recognised only by pageTitle's text, so these strings must match
        // what ShowPage sets.
        if (c == form.composePage) return form.pageTitle.Text == "提交问题";
        if (c == form.historyPage) return form.pageTitle.Text == "我的报障";
        if (c == form.settingsPage) return form.pageTitle.Text == "设备设置";
        // The empty-list label belongs in the picture only while photos is empty.
        return c != form.attachmentEmpty || form.photos.Count == 0;
    }

    internal void AddSyntheticPhotos() {
        for (int i = 1; i <= 3; i++) {
            using (var b = new Bitmap(1600, 900)) {
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.FromArgb(230, 240, 245)); g.DrawString("Synthetic screenshot " + i, new Font(FontFamily.GenericSansSerif, 48), Brushes.Teal, 80, 380); }
                AddImage(b);
            }
            // The name is set on photos' last entry, which is the one AddImage left at the end of
            // the list.
            photos[photos.Count - 1]["filename"] = "synthetic-" + i + ".jpg";
        }
        // PhotosChanged runs once, after all three images are in.
        PhotosChanged();
    }
    internal void AddSyntheticFiles() {
        // Both files are written under home and passed to AddFiles by path.
        string log = Path.Combine(home, "synthetic-log.txt"), sheet = Path.Combine(home, "synthetic-devices.csv");
        File.WriteAllText(log, "synthetic test log\n", Encoding.UTF8);
        File.WriteAllText(sheet, "device,state\nprinter,offline\n", Encoding.UTF8);
        AddFiles(new[] { log, sheet });
    }

    internal void TestResetReport() {
        // Each field ResetReport must clear is first given a non-empty value, so the check below
        // can tell a cleared field from an untouched one.
        problem.Text = "synthetic"; AddSyntheticPhotos(); submittedPayload = "{}"; reportId = "T-1"; draftScope = "scope";
        ResetReport();
        if (problem.Text != "" || photos.Count != 0 || photosList.Items.Count != 0 || submittedPayload != "" || reportId != "" || draftScope != "" || attachmentHeading.Text != "截图与文件 · 0 / 5")
            throw new Exception("reset report failed");
    }
    /// <summary>Six dropped noisy images: five are added, each at most 300 KiB, and the sixth is refused with its reason.</summary>
    internal void TestPhotoDrop() {
        string file = Path.Combine(home, "drop.png");
        using (var b = new Bitmap(1600, 1000, PixelFormat.Format32bppArgb)) {
            var bits = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, b.PixelFormat);
            // The fixed seed 7 gives the same noise on each run. Setting every fourth byte, the
            // alpha channel, to 255 makes all pixels opaque.
            var noise = new byte[bits.Stride * b.Height]; new Random(7).NextBytes(noise);
            for (int i = 3; i < noise.Length; i += 4) noise[i] = 255;
            Marshal.Copy(noise, 0, bits.Scan0, noise.Length); b.UnlockBits(bits);
            b.Save(file, ImageFormat.Png);
        }
        // Random noise compresses poorly, so the saved PNG must exceed MaxImageBytes; this forces
        // PhotoDrop to shrink it.
        if (new FileInfo(file).Length <= MaxImageBytes) throw new Exception("photo drop test image too small");
        status.Text = "";
        // Dropping the same path six times in one drop exercises the five-attachment limit.
        PhotoDrop(this, new DragEventArgs(new DataObject(DataFormats.FileDrop, Enumerable.Repeat(file, 6).ToArray()), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        if (photos.Count != 5 || photos.Any(p => Convert.ToInt32(p["size"]) > MaxImageBytes || Convert.ToString(p["mime"]) != "image/jpeg") || !status.Text.Contains("最多5个附件"))
            throw new Exception("photo drop failed");
        ResetReport();
    }
    internal void TestAutomaticTitle() {
        // Leading line breaks, runs of spaces and a second line check that only the first
        // non-blank line is used, with its spaces collapsed. For ReportTitle, 40 characters become
        // 30 plus "…", and blank text gives the default title.
        problem.Text = "\r\n   打印机   无法打印  \r\n第二行";
        if (SubmissionTitle() != "打印机 无法打印" || ReportTitle(new string('长', 40)) != new string('长', 30) + "…" || ReportTitle("  ") != "客户报障")
            throw new Exception("automatic title failed");
        problem.Text = "";
    }
    internal void TestChatReadMarkers() {
        if (!HasUnreadChat("T-9", "请重启打印机") || HasUnreadChat("T-9", "")) throw new Exception("chat unread failed");
        MarkChatRead("T-9", new Dictionary<string, object> { { "latest_staff_message", "请重启打印机" } });
        // readMarkers is cleared between marking and checking, so the checks run without the
        // in-memory markers.
        readMarkers = null;
        // A read mark covers one task and one message: a new message on T-9, or the same text on
        // T-8, still counts as unread.
        if (HasUnreadChat("T-9", "请重启打印机") || !HasUnreadChat("T-9", "已远程处理") || !HasUnreadChat("T-8", "请重启打印机"))
            throw new Exception("chat read markers failed");
    }
    internal void TestFileAttachments() {
        string text = Path.Combine(home, "note.txt"), large = Path.Combine(home, "large.log");
        File.WriteAllText(text, "打印机日志", Encoding.UTF8);
        var item = ReadAttachment(text);
        if (Convert.ToString(item["mime"]) != "text/plain" || Convert.ToString(item["filename"]) != "note.txt" || !Convert.FromBase64String(Convert.ToString(item["content"])).SequenceEqual(File.ReadAllBytes(text)))
            throw new Exception("file attachment failed");
        // SetLength makes the file one byte over MaxFileBytes without writing any content. Only an
        // exception whose message mentions 10MB counts as a refusal.
        using (var stream = File.Create(large)) stream.SetLength(MaxFileBytes + 1);
        bool refused = false;
        try { ReadAttachment(large); } catch (Exception ex) { refused = ex.Message.Contains("10MB"); }
        if (!refused) throw new Exception("file size limit failed");
    }
}
