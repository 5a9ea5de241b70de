/*
 * Lets a customer edit a report that has not been accepted yet and view a single report in its own
 * window, using a WinForms client. The editor dialog collects a new title and problem and posts
 * them once, reusing one request id and one body across retries. It reloads the history list only
 * after a successful post. Small holder classes carry state into event handlers for header layout,
 * page switching, exception-trapping wrappers and a photo-list tooltip. The largest holder keeps
 * every control and flag of the report window: it renders the record, decides which buttons are
 * usable, and refuses closing or attaching while an action is busy or its result is unconfirmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class AgentForm : Form
{
    /// <summary>
    /// Opens a modal editor over parent for report id, prefilled from record's "title" and
    /// "problem" keys. A null value shows as an empty box, and a missing key throws before the
    /// dialog appears. The returned task completes once the dialog has closed.
    /// </summary>
    private async Task EditUnacceptedReport(Form parent, string id, Dictionary<string, object> record)
    {
        // Created before the try so the finally can dispose it however the wiring or showing ends.
        Form dialog = new Form { Text = "编辑未接单报障", Size = new Size(760, 640), StartPosition = FormStartPosition.CenterParent, Font = Font, Padding = new Padding(20), BackColor = Canvas };
        try
        {
            TextBox title = new TextBox { Dock = DockStyle.Top, Text = Convert.ToString(record["title"]), MaxLength = 160 };
            TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = Convert.ToString(record["problem"]), MaxLength = 1800 };
            List<Dictionary<string, object>> images = new List<Dictionary<string, object>>();
            ListBox list = new ListBox { Dock = DockStyle.Bottom, Height = 90 };
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60 };
            Button add = new Button { Text = "补充附件", Width = 120, Height = 40 };
            Button remove = new Button { Text = "移除新增图", Width = 120, Height = 40 };
            Button save = new Button { Text = "保存修改", Width = 120, Height = 40, BackColor = Primary, ForeColor = Color.White };
            Label hint = new Label { Dock = DockStyle.Bottom, Height = 48, Text = "仅未接单时可修改。原有附件保留，可补充附件（总计最多5个）。", ForeColor = Muted };
            // These three locals are captured by the handlers below, so they keep their values
            // across clicks for the lifetime of this dialog.
            bool saving = false;
            string pending = "";
            string payload = "";
            // Cancels every close, including the title-bar button, while a save is in flight.
            dialog.FormClosing += delegate(object s, FormClosingEventArgs e) { e.Cancel = saving; };
            // The three-attachment cap is checked only after a file is chosen, so a fourth pick is
            // refused with its message shown in hint. ReadAttachment failures are shown there too.
            // images and list grow together, which keeps their indexes aligned.
            add.Click += delegate(object s, EventArgs e) { try { using (OpenFileDialog picker = new OpenFileDialog { Filter = AttachmentFilter }) { if (picker.ShowDialog(dialog) == DialogResult.OK) { if (images.Count >= 3) throw new Exception("每条消息最多3个附件"); images.Add(ReadAttachment(picker.FileName)); list.Items.Add(picker.FileName); } } } catch (Exception ex) { hint.Text = ex.Message; } };
            // Depends on images and list sharing indexes. With nothing selected, SelectedIndex is
            // -1 and nothing is removed.
            remove.Click += delegate(object s, EventArgs e) { if (list.SelectedIndex >= 0) { images.RemoveAt(list.SelectedIndex); list.Items.RemoveAt(list.SelectedIndex); } };
            save.Click += async delegate(object s, EventArgs e)
            {
                // Stops a second click that arrives before the buttons below are disabled.
                if (saving)
                {
                    return;
                }
                string problemText = text.Text.Trim();
                if (title.Text.Trim() == "" || problemText == "")
                {
                    MessageBox.Show(this, "标题与问题不能为空", "未接单报障");
                    return;
                }
                // Nothing changed and nothing attached, so the dialog closes without a request.
                // Only the edited values are trimmed: a stored title "Printer" against a typed "
                // Printer " still counts as unchanged.
                if (Convert.ToString(record["title"]) == title.Text.Trim() && Convert.ToString(record["problem"]) == problemText && images.Count == 0)
                {
                    dialog.Close();
                    return;
                }
                try
                {
                    saving = true;
                    save.Enabled = false;
                    add.Enabled = false;
                    remove.Enabled = false;
                    title.Enabled = false;
                    text.Enabled = false;
                    // The first attempt fixes the request id, and any later attempt in the same
                    // dialog repeats it. A retry after a failure therefore carries the same id as
                    // the first post.
                    string requestId = pending != "" ? pending : Guid.NewGuid().ToString("N");
                    pending = requestId;
                    // Built once: "value" holds title, problem and attachments serialized to a JSON string,
                    // nested inside the outer object with "value_type" set to "json". Once payload
                    // is set, later attempts send it verbatim.
                    payload = payload != "" ? payload : JsonSerializer.Serialize(new Dictionary<string, object>{{"value",JsonSerializer.Serialize(new Dictionary<string, object>{{"title",title.Text.Trim()},{"problem",problemText},{"attachments",images}})},{"value_type","json"},{"filename",""},{"image",null}});
                    await Post(Base + v1 + "reports/" + Uri.EscapeDataString(id) + "/update", new Dictionary<string, object>{{"request_id",requestId},{"payload",payload}});
                    MessageBox.Show(this, "已提交给启明审核。审核通过后才会更新，也可继续撤回报障。", "未接单报障");
                    Cursor = Cursors.Default;
                    // saving must be false before Close below, or the FormClosing handler would
                    // cancel the close.
                    saving = false;
                    save.Enabled = true;
                    add.Enabled = true;
                    remove.Enabled = true;
                    title.Enabled = true;
                    text.Enabled = true;
                    dialog.Close();
                    // History reloads only after the post succeeded and the dialog has been
                    // closed.
                    await LoadHistory();
                }
                catch (Exception ex)
                {
                    // On failure the inputs keep their text intact. pending and payload stay set
                    // for the next attempt, so only save comes back while they are set.
                    MessageBox.Show(this, "保存未完成：" + ex.Message, "已保留您填写的内容");
                    Cursor = Cursors.Default;
                    saving = false;
                    save.Enabled = true;
                    add.Enabled = pending == "";
                    remove.Enabled = pending == "";
                    title.Enabled = pending == "";
                    text.Enabled = pending == "";
                }
            };
            row.Controls.AddRange(new Control[]{add,remove,save});
            // WinForms docks controls from the last added to the first. title takes the top, then
            // hint, row and list stack at the bottom, and text, added first, fills whatever space
            // remains.
            dialog.Controls.Add(text); dialog.Controls.Add(list); dialog.Controls.Add(row); dialog.Controls.Add(hint); dialog.Controls.Add(title);
            dialog.ShowDialog(parent);
        }
        finally
        {
            // Disposing the form also disposes the child controls it contains.
            if (dialog != null) dialog.Dispose();
        }
    }

    /// <summary>
    /// Holds the header panel and its settings button so a resize handler can reach both.
    /// </summary>
    private sealed class HeaderLayout
    {
        public Panel header;
        public Button settingsLink;
        public AgentForm form;
        public HeaderLayout()
        {
        }

        /// <summary>
        /// Keeps settingsLink 170 px in from the header's right edge; a 900 px header puts it at
        /// Left 730.
        /// </summary>
        public void HeaderResized(object sender, EventArgs e) => settingsLink.Left = header.Width - 170;
    }

    private sealed class NavItem
    {
        public HeaderLayout layout;
        public int n;
        public NavItem()
        {
        }

        /// <summary>
        /// Switches to page n. Only page 1 also reloads history, and the returned task completes
        /// after that reload.
        /// </summary>
        public async Task Open()
        {
            layout.form.ShowPage(n);
            if (n == 1)
            {
                await layout.form.LoadHistory();
            }
        }
    }

    private sealed class TaskHandler
    {
        public AgentForm form;
        public Func<Task> action;
        public TaskHandler()
        {
        }

        /// <summary>
        /// Lets a Task-returning action serve as an event handler. Any exception's message goes to
        /// the owner's status label instead of leaving the async void method.
        /// </summary>
        public async void Handle(object s, EventArgs e)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                form.status.Text = ex.Message;
            }
        }
    }

    private sealed class SyncAction
    {
        public Action action;
        public SyncAction()
        {
        }

        /// <summary>
        /// Runs a synchronous action and returns an already completed task, so it fits where a
        /// Func&lt;Task&gt; is expected. An exception from action is thrown directly rather than
        /// stored in the task.
        /// </summary>
        public Task Run()
        {
            action();
            return Task.FromResult(0);
        }
    }

    private sealed class PhotoTip
    {
        public ToolTip fileTip;
        public int tipIndex;
        public AgentForm form;
        public PhotoTip()
        {
        }

        /// <summary>
        /// IndexFromPoint gives -1 over empty space, and that or any index past photos.Count shows
        /// an empty tip. tipIndex skips SetToolTip while the pointer stays on one row, so the tip
        /// is not reset on every move. Rows of photosList must match photos by index.
        /// </summary>
        public void MouseMoved(object sender, MouseEventArgs e)
        {
            int index = form.photosList.IndexFromPoint(e.Location);
            if (index == tipIndex) return;
            tipIndex = index;
            fileTip.SetToolTip(form.photosList, (index < 0 || index >= form.photos.Count) ? "" : Convert.ToString(form.photos[index]["filename"]));
        }

        public void FormDisposed(object sender, EventArgs e) => fileTip.Dispose();
    }

    private async void OpenHistoryRow(object sender, DataGridViewCellEventArgs e)
    {
        // A row index of -1 is the column header row. The row's Tag holds the report id, and a
        // null Tag becomes "".
        if (e.RowIndex < 0)
        {
            return;
        }
        await OpenReportDetail(Convert.ToString(historyGrid.Rows[e.RowIndex].Tag));
    }

    private async Task PreviousHistoryPage()
    {
        // The page number changes before the reload, so LoadHistory reads the new value.
        historyPageNumber--;
        await LoadHistory();
    }

    private async Task NextHistoryPage()
    {
        historyPageNumber++;
        await LoadHistory();
    }

    /// <summary>
    /// Pairs the owning form with the report id shown in the detail window.
    /// </summary>
    private sealed class ReportOwner
    {
        public AgentForm form;
        public string id;
        public ReportOwner()
        {
        }
    }

    /// <summary>
    /// Holds the report record that rendering reads.
    /// </summary>
    private sealed class ReportRecord
    {
        public Dictionary<string, object> r;
        public ReportRecord()
        {
        }
    }

    /// <summary>
    /// Holds the detail window, which is used as the owner of the message boxes and the file picker
    /// below.
    /// </summary>
    private sealed class ReportWindow
    {
        public Form window;
        public ReportWindow()
        {
        }
    }

    private sealed partial class ReportWindowState
    {
        /// <summary>
        /// These references reach the window, the record and the form/id pair through their
        /// holders, so a record replaced in report is seen by the next render.
        /// </summary>
        public ReportWindow view;
        public ReportRecord report;
        public ReportOwner owner;
        public TextBox display;
        public FlowLayoutPanel gallery;
        public TextBox input;
        public List<Dictionary<string, object>> messageImages;
        public Label hint;
        public FlowLayoutPanel bar;
        public Button reply;
        public Button confirm;
        public Button reopen;
        public Button edit;
        public Button withdraw;
        public Button cancel;
        public Button hide;
        public Action render;
        /// <summary>
        /// A non-empty pendingAction means an action's outcome is still unconfirmed. Together with
        /// actionBusy, it blocks closing, attaching and clearing attachments.
        /// </summary>
        public string pendingAction;
        public string pendingKey;
        public string pendingBody;
        public bool actionBusy;
        public Func<string, Task> act;
        public Timer poll;
        public bool polling;
        public string lastImages;
        public ReportWindowState()
        {
        }

        public void RenderReport()
        {
            // Any missing key reads as "", so a partial record still renders and the button rules
            // treat the absent field as empty.
            Func<string, string> field = key =>
                report.r.ContainsKey(key) ? Convert.ToString(report.r[key]) : "";
            StringBuilder text = new StringBuilder();
            text.AppendLine("问题：" + field("title"));
            text.AppendLine("任务编号：" + owner.id);
            text.AppendLine("处理进度：" + field("progress") + " · 客户确认：" + field("state"));
            text.AppendLine("接单人：" + field("accepted_by_name"));
            text.AppendLine();
            text.AppendLine("我提交的问题");
            text.AppendLine(field("problem"));
            text.AppendLine();
            text.AppendLine("处理结果");
            text.AppendLine(field("result") == "" ? "尚未填写" : field("result"));
            text.AppendLine();
            text.AppendLine("沟通记录（每5秒刷新）");
            if (report.r.ContainsKey("replies"))
            {
                // Each reply is written as sender, converted time and whether staff or the
                // customer wrote it, then its content. Attachments are listed by filename only.
                foreach (Dictionary<string, object> entry in (IEnumerable)report.r["replies"])
                {
                    text.AppendLine(Convert.ToString(entry["actor_name"]) + " · " + BeijingTime(entry["created_at"]) + " · " + (Convert.ToString(entry["source"]) == "staff" ? "启明客服" : "客户反馈"));
                    text.AppendLine(Convert.ToString(entry["content"]));
                    if (entry.ContainsKey("attachments"))
                    {
                        foreach (Dictionary<string, object> file in (IEnumerable)entry["attachments"])
                            text.AppendLine("图片：" + Convert.ToString(file["filename"]) + "（下方缩略图可点击查看）");
                    }
                    text.AppendLine();
                }
            }

            display.Text = text.ToString();
            // Example: status "已完成" with any state other than "已确认" enables confirm, reopen, reply
            // and hide. Once state becomes "已确认", confirm and reply turn off and reopen stays on.
            confirm.Enabled = field("status") == "已完成" && field("state") != "已确认";
            reopen.Enabled = field("status") == "已完成" || field("state") == "已确认";
            reply.Enabled = field("state") != "已确认" && field("status") != "已关闭";
            // edit and withdraw share one rule: status "待处理" and an empty or missing
            // "accepted_at".
            edit.Enabled = withdraw.Enabled = field("status") == "待处理" && field("accepted_at") == "";
            // cancel is available only while work is "处理中" or "阻塞" and no "申请取消" state is already
            // recorded.
            cancel.Enabled = (field("status") == "处理中" || field("status") == "阻塞") && field("state") != "申请取消";
            hide.Enabled = field("status") == "已完成" || field("status") == "已关闭";
        }

        public void WindowClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused outright while an action is running or awaiting its result.
            // Otherwise unsent text or attachments need a Yes to close.
            if (actionBusy || pendingAction != "")
            {
                e.Cancel = true;
                hint.Text = "正在保存或结果待确认，请等待或重试同一操作";
            }
            else if ((input.Text.Trim() != "" || messageImages.Count > 0) && MessageBox.Show(view.window, "尚有未发送内容，确认关闭？", "未发送消息", MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        public void AddImageClicked(object sender, EventArgs e)
        {
            // Ignored while an action is busy or pending, so the attachments of a message in
            // flight cannot change.
            if (actionBusy || pendingAction != "") return;
            try
            {
                using (OpenFileDialog picker = new OpenFileDialog { Filter = AttachmentFilter })
                {
                    if (picker.ShowDialog(view.window) != DialogResult.OK) return;
                    // The cap is checked after the picker closes, so a fourth choice is refused
                    // with the message placed in hint.
                    if (messageImages.Count >= 3) throw new Exception("每条消息最多3个附件");
                    Dictionary<string, object> image = owner.form.ReadAttachment(picker.FileName);
                    messageImages.Add(image);
                    hint.Text = "待发送附件：" + messageImages.Count + " 个";
                }
            }
            catch (Exception ex)
            {
                hint.Text = ex.Message;
            }
        }

        public void ClearImagesClicked(object sender, EventArgs e)
        {
            if (actionBusy || pendingAction != "") return;
            // Clears only unsent attachments. Typed text in input is left as it is.
            messageImages.Clear();
            hint.Text = "待发附件已清空";
        }

        public void WindowClosed(object sender, FormClosedEventArgs e)
        {
            // The timer is stopped before it is disposed so no further Tick runs. The gallery's
            // images are then released through the form.
            poll.Stop();
            poll.Dispose();
            owner.form.DisposeReportImages(gallery);
        }
    }
}
