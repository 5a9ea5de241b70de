/*
 * The compose page's attachments and its encrypted draft. Images are re-encoded as JPEG of at most
 * 300 KiB, other files are taken as they are up to 10 MB, and a report holds at most five. The
 * draft keeps what a retry needs: the text, the attachments, the submitted payload, the report id,
 * its scope and due date. The report window's uploads and downloads are here too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class AgentForm : Form {
    /// <summary>
    /// Each label is followed by its pattern list, separated by '|'. The second pair lets any file
    /// be chosen, so ReadAttachment's own checks decide what is accepted.
    /// </summary>
    internal const string AttachmentFilter = "图片或文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.pdf;*.txt;*.log;*.csv;*.doc;*.docx;*.xls;*.xlsx;*.zip|所有文件|*.*";
    /// <summary>
    /// MaxAttachments is shared by AddImage, AddFiles and the report window's edit dialog.
    /// </summary>
    private const int MaxAttachments = 5, MaxImageBytes = 300 * 1024;
    private const long MaxFileBytes = 10 * 1024 * 1024;
    /// <summary>
    /// These are matched against the lower-cased extension, so ".PNG" also counts as an image.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

    /// <summary>
    /// Images are recognised by extension, not by their contents. An image is never checked against
    /// the 10 MB limit, because CompressImage caps its output.
    /// </summary>
    internal Dictionary<string, object> ReadAttachment(string path) {
        var file = new FileInfo(path);
        if (!file.Exists) throw new Exception(file.Name + "：文件不存在");
        // An image keeps its base name but always becomes .jpg with mime image/jpeg; for example,
        // shot.png becomes shot.jpg.
        if (Array.IndexOf(ImageExtensions, file.Extension.ToLowerInvariant()) >= 0) {
            Bitmap image;
            // Unreadable image data makes Bitmap throw ArgumentException, which becomes a per-file
            // message that AddFiles collects.
            try { image = new Bitmap(path); } catch (ArgumentException) { throw new Exception(file.Name + "：不是可读取的图片"); }
            using (image) return Attachment(Path.GetFileNameWithoutExtension(path) + ".jpg", file.FullName, "image/jpeg", CompressImage(image));
        }
        // The limit is checked from the file length before reading, so an oversized file is never
        // loaded.
        if (file.Length > MaxFileBytes) throw new Exception(file.Name + "：文件超过10MB");
        return Attachment(file.Name, file.FullName, System.Web.MimeMapping.GetMimeMapping(file.Name), File.ReadAllBytes(path));
    }
    private static Dictionary<string, object> Attachment(string filename, string path, string mime, byte[] content) {
        // size is the raw byte count before base64, which grows the text by a third; a 3000-byte
        // file gives size 3000 and 4000 characters of content.
        return new Dictionary<string, object> { { "filename", filename }, { "path", path }, { "mime", mime }, { "size", content.Length }, { "content", Convert.ToBase64String(content) } };
    }

    /// <summary>A JPEG of at most 300 KiB: quality falls first, then the size by a quarter at a time.</summary>
    internal static byte[] CompressImage(Image image) {
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        // The starting scale never enlarges. A 3840×2160 image starts at 0.5, giving 1920×1080,
        // then 1440×810, then 1080×607. The loop leaves only through return, and each side stays
        // at least 1 pixel.
        for (double scale = Math.Min(1, 1920.0 / Math.Max(image.Width, image.Height)); ; scale *= 0.75) {
            using (var copy = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)))) {
                // The white fill comes first so that transparent areas come out white in the JPEG,
                // which has no alpha channel.
                using (var g = Graphics.FromImage(copy)) { g.Clear(Color.White); g.DrawImage(image, 0, 0, copy.Width, copy.Height); }
                // All four qualities are tried at each size before shrinking, so the first fit
                // keeps the most pixels.
                foreach (long quality in new long[] { 85, 70, 55, 40 }) {
                    using (var stream = new MemoryStream())
                    using (var parameters = new EncoderParameters(1)) {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        copy.Save(stream, codec, parameters);
                        // The limit is inclusive: exactly 307200 bytes passes.
                        if (stream.Length <= MaxImageBytes) return stream.ToArray();
                    }
                }
            }
        }
    }

    /// <summary>
    /// A screenshot exists only in memory, so it gets a timestamped name and an empty path. A full
    /// list throws before anything changes.
    /// </summary>
    private void AddImage(Bitmap image) {
        if (photos.Count >= MaxAttachments) throw new Exception("最多5个附件");
        photos.Add(Attachment("截图-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg", "", "image/jpeg", CompressImage(image)));
        PhotosChanged();
    }
    /// <summary>Adds each file it can; the refused ones are named with the reason in one error.</summary>
    private void AddFiles(IEnumerable<string> paths) {
        // There is one message per refused file, and the loop carries on, so later files can still
        // be added.
        var refused = new List<string>();
        foreach (var path in paths) {
            try {
                // Once the limit is reached, each remaining file is refused under its own name.
                if (photos.Count >= MaxAttachments) throw new Exception(Path.GetFileName(path) + "：最多5个附件");
                photos.Add(ReadAttachment(path));
            } catch (Exception ex) { refused.Add(ex.Message); }
        }
        // The list and draft are refreshed before the error is thrown, so the files that were
        // added are kept.
        PhotosChanged();
        if (refused.Count > 0) throw new Exception("未添加 " + string.Join("；", refused));
    }
    private void AddPicture() {
        using (var picker = new OpenFileDialog { Filter = AttachmentFilter, Multiselect = true }) {
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            AddFiles(picker.FileNames);
        }
    }
    private void PhotoDragEnter(object sender, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; }
    private void PhotoDrop(object sender, DragEventArgs e) {
        // A drop handler has no caller to report to, so its errors go to the status line.
        try { AddFiles((string[])e.Data.GetData(DataFormats.FileDrop)); } catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// The list index maps onto photos because ShowPhotos adds the items in photos order.
    /// </summary>
    private Dictionary<string, object> SelectedPhoto() {
        int i = photosList.SelectedIndex;
        if (i < 0 || i >= photos.Count) throw new Exception("请先在列表中选择附件");
        return photos[i];
    }
    /// <summary>
    /// This is decided by the stored mime, so attachments restored from the draft are judged the
    /// same way.
    /// </summary>
    private static bool IsImage(Dictionary<string, object> item) { return Convert.ToString(item["mime"]).StartsWith("image/"); }
    private static Bitmap Picture(Dictionary<string, object> item) {
        // new Bitmap(image) copies the pixels, so the result stays valid after the stream, which
        // Image.FromStream needs, is disposed.
        using (var stream = new MemoryStream(Convert.FromBase64String(Convert.ToString(item["content"])))) using (var image = Image.FromStream(stream)) return new Bitmap(image);
    }
    private void UpdateAnnotationState() {
        int i = photosList.SelectedIndex;
        // The button is off while busy or without a valid selection, so AnnotatePicture is reached
        // only for an image.
        annotationButton.Enabled = !busy && i >= 0 && i < photos.Count && IsImage(photos[i]);
    }
    private void AnnotatePicture() {
        var item = SelectedPhoto();
        if (!IsImage(item)) throw new Exception("只能标记图片");
        using (var source = Picture(item))
        using (var editor = new ImageAnnotator(source)) {
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            // The marked image replaces content and size in place; filename and mime stay
            // unchanged.
            using (var marked = editor.RenderImage()) { var content = CompressImage(marked); item["size"] = content.Length; item["content"] = Convert.ToBase64String(content); }
        }
        // PhotosChanged rebuilds the list, which clears the selection, so the index is saved first
        // and restored afterwards.
        int index = photosList.SelectedIndex; PhotosChanged(); photosList.SelectedIndex = index;
    }
    // Also the list's double-click handler, so a failure goes to the status line instead of escaping.
    private void Preview() {
        try { ShowAttachment(SelectedPhoto()); } catch (Exception ex) { Fail(ex.Message); }
    }
    private void ShowAttachment(Dictionary<string, object> item) {
        if (!IsImage(item)) {
            // A non-image is written to the temp folder under its stored filename and opened with
            // the shell's associated program.
            string copy = Path.Combine(Path.GetTempPath(), Convert.ToString(item["filename"]));
            File.WriteAllBytes(copy, Convert.FromBase64String(Convert.ToString(item["content"])));
            Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
            return;
        }
        using (var view = new Form { Text = "查看附件 · " + item["filename"], Size = new Size(1000, 740), StartPosition = FormStartPosition.CenterParent })
        using (var picture = new PictureBox { Image = Picture(item), Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom }) {
            // KeyPreview lets the form see Escape before the PictureBox does.
            view.KeyPreview = true; view.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) view.Close(); };
            // ShowDialog returns only when the viewer closes, so the bitmap from Picture is
            // disposed only after that.
            view.Controls.Add(picture); view.ShowDialog(this); picture.Image.Dispose();
        }
    }
    /// <summary>
    /// Remove matches the dictionary instance SelectedPhoto returned, so it drops that entry even
    /// if another has equal content.
    /// </summary>
    private void RemovePicture() { photos.Remove(SelectedPhoto()); PhotosChanged(); }

    /// <summary>
    /// Every change to photos passes through here, so the draft on disk follows the list.
    /// </summary>
    private void PhotosChanged() { ShowPhotos(); SaveDraft(); }
    private void ShowPhotos() {
        photosList.Items.Clear();
        foreach (var item in photos) photosList.Items.Add(item["filename"]);
        // With two attachments, for example, the heading ends in "2 / 5".
        attachmentHeading.Text = "截图与文件 · " + photos.Count + " / " + MaxAttachments;
        attachmentEmpty.Visible = photos.Count == 0;
        UpdateAnnotationState();
    }
    private void NewReport() { ResetReport(); status.Text = "内容已清空，可以填写新的问题。"; }
    /// <summary>Starts a new report: text, attachments and the last submission's record are cleared.</summary>
    private void ResetReport() {
        // Clearing submittedPayload and reportId lifts SubmitClicked's block on a new submission.
        problem.Text = ""; photos.Clear(); submittedPayload = reportId = draftScope = "";
        // The due date defaults to today's local date.
        dueDate = DateTime.Now.ToString("yyyy-MM-dd");
        PhotosChanged();
    }

    /// <summary>
    /// The draft is JSON encrypted with DPAPI for the current Windows user.
    /// </summary>
    private string DraftPath() { return Path.Combine(home, "draft.bin"); }
    private void SaveDraft() {
        var draft = new Dictionary<string, object> { { "text", problem.Text }, { "attachments", photos }, { "submittedPayload", submittedPayload }, { "reportId", reportId }, { "draftScope", draftScope }, { "dueDate", dueDate } };
        // AtomicWrite writes a .tmp file and then swaps it in, so a crash mid-save leaves the
        // previous draft whole.
        AtomicWrite(DraftPath(), Encrypt(json.Serialize(draft)));
    }
    private void RestoreDraft() {
        try {
            // With no draft the report starts fresh, and ResetReport writes a new draft through
            // PhotosChanged.
            if (!File.Exists(DraftPath())) { ResetReport(); return; }
            var draft = json.Deserialize<Dictionary<string, object>>(Decrypt(File.ReadAllBytes(DraftPath())));
            problem.Text = Convert.ToString(draft["text"]);
            // The array is read as IEnumerable, so its concrete type does not matter; an entry
            // that is not a dictionary throws into the catch.
            photos = ((IEnumerable)draft["attachments"]).Cast<Dictionary<string, object>>().ToList();
            submittedPayload = Convert.ToString(draft["submittedPayload"]); reportId = Convert.ToString(draft["reportId"]);
            draftScope = Convert.ToString(draft["draftScope"]); dueDate = Convert.ToString(draft["dueDate"]);
            ShowPhotos();
        } catch (Exception ex) { ResetReport(); status.Text = "草稿读取失败：" + ex.Message; }
    }

    private string SubmissionTitle() { return ReportTitle(problem.Text); }
    /// <summary>The first non-empty line of the description, spaces folded, cut to 30 characters.</summary>
    internal static string ReportTitle(string text) {
        // Splitting on '\n' and trimming also drops a trailing '\r'; for example, "\r\n  Printer
        // jams \r\nx" gives "Printer jams".
        string line = Regex.Replace((text ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l != "") ?? "", @"\s+", " ");
        // A line over 30 characters keeps its first 30 plus an ellipsis, and an empty description
        // gets the default title.
        return line == "" ? "客户报障" : line.Length > 30 ? line.Substring(0, 30) + "…" : line;
    }

    private Task<bool> ConfirmPrivacy(Form window, FileInfo file, string label) {
        // The result is wrapped in a completed Task to suit async callers; the message box itself
        // still blocks.
        return Task.FromResult(MessageBox.Show(window, "确认" + label + "“" + file.Name + "”不含密码、证件等不应上传的信息？", "上传确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
    }
    private Task<Dictionary<string, object>> UploadToLibrary(FileInfo file, string mime) {
        // The file's bytes are sent as they are on disk, and Api derives an idempotency key from
        // this body.
        var body = new Dictionary<string, object> { { "filename", file.Name }, { "mime", mime }, { "content", Convert.ToBase64String(File.ReadAllBytes(file.FullName)) } };
        return Api("POST", "/api/v1/desktop-support/library", json.Serialize(body), true);
    }
    private void SaveAttachment(Dictionary<string, object> item) {
        // The stored filename is suggested, and the stored bytes are written, so an image is saved
        // as its re-encoded JPEG.
        using (var picker = new SaveFileDialog { FileName = Convert.ToString(item["filename"]), Filter = "所有文件|*.*" }) {
            if (picker.ShowDialog() != DialogResult.OK) return;
            File.WriteAllBytes(picker.FileName, Convert.FromBase64String(Convert.ToString(item["content"])));
        }
    }
}
