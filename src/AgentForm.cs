/*
 * Builds the agent's main window in code and wires its controls to handlers defined elsewhere in
 * the partial class. BuildUi lays out a left navigation bar, a header, a status line and three
 * stacked pages, then calls the page builders and shows the compose page. UiButton, UiAction,
 * UiLabel and UiTable are shared factories, so every button routes its errors the same way and
 * every page uses the same row-table layout. Two timers run polling loops. One polls remote state.
 * The other checks a pending enrollment request every 20 seconds until the server approves,
 * expires or rejects it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class AgentForm : Form {
    /// <summary>
    /// Sets up the window chrome, navigation and page host. The page builders run only after the
    /// shared labels and page panels have been parented, and the compose page is shown last.
    /// </summary>
    private void BuildUi() {
        Text = "嘉众智能 · 客户服务 · 0.7.3";
        ClientSize = new Size(1280, 850); MinimumSize = new Size(1120, 760); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10F); ForeColor = Color.FromArgb(32, 38, 46); BackColor = Canvas;
        var nav = new Panel { Dock = DockStyle.Left, Width = 196, BackColor = Navy };
        nav.Controls.Add(new Label { Text = "J", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.FromArgb(24, 182, 187), Location = new Point(20, 24), Size = new Size(42, 52) });
        nav.Controls.Add(new Label { Text = "嘉众智能", Font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold), ForeColor = Color.White, Location = new Point(65, 30), Size = new Size(130, 40) });
        nav.Controls.Add(new Label { Text = "客户服务", ForeColor = Color.FromArgb(156, 184, 202), Location = new Point(65, 68), Size = new Size(120, 25) });
        var items = new[] { "提交问题", "我的报障", "设备设置" };
        // The loop variable is copied into n because the click lambdas capture it. With the shared
        // for-loop variable, every button would call ShowPage(3), which is outside ShowPage's
        // three-entry arrays. Buttons are stacked 54 px apart from y = 136, and their order must
        // match the page indexes 0 to 2.
        for (var i = 0; i < items.Length; i++) { int n = i; var b = UiButton(items[i], false, () => { if (n == 1) return LoadPageAsync(); ShowPage(n); return Task.FromResult(0); }); b.Location = new Point(16, 136 + i * 54); b.Size = new Size(164, 44); b.TextAlign = ContentAlignment.MiddleLeft; b.Padding = new Padding(16, 0, 0, 0); nav.Controls.Add(b); navButtons.Add(b); }
        nav.Controls.Add(new Label { Text = "客户服务 Agent  0.7.3\n按电脑独立绑定", Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(20, 8, 0, 0), ForeColor = Color.FromArgb(156, 184, 202) });
        var main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 0, 28, 0) };
        var header = new Panel { Dock = DockStyle.Top, Height = 112 };
        pageTitle.Font = new Font(Font.FontFamily, 20, FontStyle.Bold); pageTitle.Location = new Point(0, 22); pageTitle.Size = new Size(430, 38);
        pageHint.Location = new Point(0, 67); pageHint.Size = new Size(650, 28); pageHint.ForeColor = Muted;
        header.Controls.AddRange(new Control[] { pageTitle, pageHint });
        // The starting X is only a guess made before the header has its final width. The Resize
        // handler below keeps the link flush with the header's right edge.
        var settingsLink = UiAction("绑定与设置", false, () => ShowPage(2)); settingsLink.Anchor = AnchorStyles.Top | AnchorStyles.Right; settingsLink.Location = new Point(header.Width - 170, 30);
        header.Resize += (_, __) => settingsLink.Location = new Point(header.Width - settingsLink.Width, 30);
        header.Controls.Add(settingsLink);
        var pages = new Panel { Dock = DockStyle.Fill };
        foreach (var p in new Panel[] { composePage, historyPage, settingsPage }) { p.Dock = DockStyle.Fill; p.BackColor = Canvas; p.Padding = new Padding(0); pages.Controls.Add(p); }
        status.Dock = DockStyle.Bottom; status.Height = 56; status.Padding = new Padding(0, 14, 0, 0); status.ForeColor = Muted; status.Text = "首次使用请在设备设置中绑定客户与电脑。";
        // Windows Forms docks controls in reverse order of addition. The header is added last, so
        // it claims the top first, the status line takes the bottom, and the pages panel fills
        // what remains. The same rule lets nav take the left edge before main fills the rest.
        main.Controls.Add(pages); main.Controls.Add(status); main.Controls.Add(header);
        Controls.Add(main); Controls.Add(nav);
        BuildCompose(); BuildSettings(); BuildHistory(); ShowPage(0);
    }
    /// <summary>
    /// Every button created here goes through this method. Its async click handler ignores
    /// OperationCanceledException. Any other exception is passed to Fail and shown in a warning
    /// box, unless its message is exactly "cancelled", which the filter excludes. Each button is
    /// also appended to the shared buttons list.
    /// </summary>
    private Button UiButton(string text, bool primary, Func<Task> action) {
        var b = new ServiceButton { Text = text, AutoSize = false, Size = new Size(160, 40), FlatStyle = FlatStyle.Flat, BackColor = primary ? Primary : Color.White, ForeColor = primary ? Color.White : ForeColor, Margin = new Padding(0, 0, 12, 0), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = primary ? Primary : Color.FromArgb(221, 226, 231);
        b.Click += async (_, __) => { try { await action(); } catch (OperationCanceledException) { } catch (Exception e) { if (e.Message != "cancelled") { Fail(e.Message); MessageBox.Show(e.Message, "客户服务 Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning); } } };
        buttons.Add(b);
        return b;
    }
    /// <summary>
    /// Adapts a synchronous action to UiButton's Task-returning signature. The action runs first,
    /// and the Task returned by Completed() is what the click handler awaits.
    /// </summary>
    private Button UiAction(string text, bool primary, Action action) { return UiButton(text, primary, () => { action(); return Completed(); }); }
    private Label UiLabel(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted }; }
    /// <summary>
    /// Creates a one-column table that fills parent. A negative row value makes that row take 100
    /// percent of the leftover height, and any other value is a fixed pixel height. For example,
    /// {64, 14, -1, 82} gives a 64 px strip, a 14 px gap, a stretching body and an 82 px action
    /// bar.
    /// </summary>
    private TableLayoutPanel UiTable(Control parent, float[] rows) {
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var r in rows) t.RowStyles.Add(r < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, r));
        parent.Controls.Add(t);
        return t;
    }
    /// <summary>
    /// Lays out the compose page. The binding strip is on top, the description box and attachment
    /// panel sit side by side in a 62/38 split, and the submit and clear actions are at the bottom.
    /// Row 1 is left empty as a 14 px spacer.
    /// </summary>
    private void BuildCompose() {
        var c = UiTable(composePage, new float[] { 64, 14, -1, 82 });
        var strip = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
        binding.Dock = DockStyle.Left; binding.Width = 450; binding.ForeColor = Navy; binding.Font = new Font(Font, FontStyle.Bold); binding.Text = "尚未绑定单位";
        deviceIdentity.Dock = DockStyle.Fill; deviceIdentity.ForeColor = Muted; deviceIdentity.Text = "电脑身份待核对";
        // deviceIdentity is added before binding, so binding docks to the left first and
        // deviceIdentity fills the rest of the strip.
        strip.Controls.Add(deviceIdentity); strip.Controls.Add(binding); c.Controls.Add(strip, 0, 0);
        var bodyRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        bodyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62)); bodyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38)); bodyRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        c.Controls.Add(bodyRow, 0, 2);
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22), Margin = new Padding(0, 0, 12, 0) };
        bodyRow.Controls.Add(left, 0, 0);
        var lt = UiTable(left, new float[] { 44, 34, -1, 44 });
        var issue = UiLabel("问题描述"); issue.Font = new Font(Font.FontFamily, 14, FontStyle.Bold); issue.ForeColor = Navy; lt.Controls.Add(issue, 0, 0);
        lt.Controls.Add(UiLabel("请描述您遇到的问题 *"), 0, 1);
        problem.Dock = DockStyle.Fill; problem.Multiline = true; problem.ScrollBars = ScrollBars.Vertical; problem.MaxLength = 1800; problem.BorderStyle = BorderStyle.None; problem.Font = new Font(Font.FontFamily, 11);
        lt.Controls.Add(new ServiceInput(problem, true), 0, 2);
        lt.Controls.Add(UiLabel("请说明操作步骤与实际情况，系统将自动生成问题标题。"), 0, 3);
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(18), Margin = new Padding(0) };
        bodyRow.Controls.Add(right, 1, 0);
        var rt = UiTable(right, new float[] { 44, 144, -1, 56 });
        attachmentHeading.Font = new Font(Font.FontFamily, 14, FontStyle.Bold); attachmentHeading.Dock = DockStyle.Fill; attachmentHeading.ForeColor = Navy; attachmentHeading.Text = "截图与文件 · 0 / 5";
        rt.Controls.Add(attachmentHeading, 0, 0);
        var actionBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        annotationButton = UiAction("标记", false, AnnotatePicture);
        photosList.SelectedIndexChanged += (_, __) => UpdateAnnotationState();
        actionBar.Controls.AddRange(new Control[] { UiButton("区域截图", false, () => CaptureAndAnnotateAsync()), UiAction("添加附件", false, AddPicture), annotationButton, UiAction("查看附件", false, Preview), UiAction("移除", false, RemovePicture) });
        // Overrides UiButton's default 160×40 size so that all five attachment actions fit in the
        // 144 px row and wrap if needed.
        foreach (Control btn in actionBar.Controls) { btn.Width = 118; btn.Height = 38; btn.Margin = new Padding(0, 0, 8, 8); }
        rt.Controls.Add(actionBar, 0, 1);
        photosList.DrawMode = DrawMode.OwnerDrawFixed; photosList.ItemHeight = 44; photosList.DrawItem += DrawPhoto;
        var fileTip = new ToolTip(); int tipIndex = -1;
        // tipIndex remembers the item under the pointer, so the tooltip is shown or hidden only
        // when the pointer moves onto a different item. Off-list positions return -1 and hide it.
        // The full path is shown for up to 15 seconds.
        photosList.MouseMove += (_, e) => { var i = photosList.IndexFromPoint(e.Location); if (i == tipIndex) return; tipIndex = i; if (i < 0 || i >= photos.Count) { fileTip.Hide(photosList); return; } fileTip.Show(Convert.ToString(photos[i]["path"]), photosList, e.Location.X + 12, e.Location.Y + 12, 15000); };
        Disposed += (_, __) => fileTip.Dispose();
        photosList.DoubleClick += (_, __) => Preview();
        photosList.Dock = DockStyle.Fill; photosList.BorderStyle = BorderStyle.None; photosList.BackColor = Color.FromArgb(247, 250, 252); photosList.IntegralHeight = false;
        photosList.AllowDrop = true; photosList.DragEnter += PhotoDragEnter; photosList.DragDrop += PhotoDrop;
        var listSlot = new Panel { Dock = DockStyle.Fill, BackColor = photosList.BackColor }; listSlot.Controls.Add(photosList);
        attachmentEmpty.Text = "＋ 添加截图或文件\n\n拖入文件，或点击区域截图\n添加后可标记、预览和移除"; attachmentEmpty.Dock = DockStyle.Fill; attachmentEmpty.TextAlign = ContentAlignment.MiddleCenter; attachmentEmpty.ForeColor = Muted;
        attachmentEmpty.AllowDrop = true; attachmentEmpty.DragEnter += PhotoDragEnter; attachmentEmpty.DragDrop += PhotoDrop;
        // Both controls fill listSlot. BringToFront makes the empty-state label cover the list,
        // and both accept the same drag-and-drop handlers.
        listSlot.Controls.Add(attachmentEmpty); attachmentEmpty.BringToFront();
        rt.Controls.Add(listSlot, 0, 2);
        rt.Controls.Add(UiLabel("最多5个附件\n文件≤10MB · 图片≤300KB"), 0, 3);
        var actions = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(18, 16, 18, 12), Margin = new Padding(0, 12, 0, 0) };
        var rightActions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 352 };
        // The submit button starts disabled.
        submitButton = UiButton("提交问题", true, SubmitClicked); submitButton.Width = 180; submitButton.Enabled = false; rightActions.Controls.Add(submitButton);
        var clear = UiAction("清空内容", false, NewReport); clear.Width = 148; rightActions.Controls.Add(clear);
        actions.Controls.Add(rightActions);
        // SendToBack moves the hint to the back of the docking order, so it fills only the space
        // left after rightActions has claimed the right 352 px.
        var hint = UiLabel("提交成功后清空 · 历史记录在“我的报障”查看"); hint.Dock = DockStyle.Fill; actions.Controls.Add(hint); hint.SendToBack();
        c.Controls.Add(actions, 0, 3);
    }
    /// <summary>
    /// Owner-draws one attachment row: a selection background, the file name with an ellipsis, a
    /// right-aligned size, a divider and a focus rectangle. Indexes outside photos are skipped,
    /// because the list can ask to draw an item that photos does not hold.
    /// </summary>
    private void DrawPhoto(object sender, DrawItemEventArgs e) {
        if (e.Index < 0 || e.Index >= photos.Count) return;
        using (var back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(224, 245, 247) : photosList.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
        // The size is rounded up to whole kilobytes. For example, 1500 bytes gives 1500 / 1024 ≈
        // 1.46, which becomes "2 KB", and 0 bytes gives "0 KB".
        var item = photos[e.Index]; var size = Math.Ceiling(Convert.ToDouble(item["size"]) / 1024.0) + " KB";
        var format = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        // The name area stops 100 px before the right edge, leaving room for the 76 px size column
        // placed 84 px from the right. Math.Max keeps the width at least 1 when the row is very
        // narrow.
        TextRenderer.DrawText(e.Graphics, Convert.ToString(item["filename"]), Font, new Rectangle(e.Bounds.X + 12, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 100), e.Bounds.Height), Navy, format);
        TextRenderer.DrawText(e.Graphics, size, Font, new Rectangle(e.Bounds.Right - 84, e.Bounds.Y, 76, e.Bounds.Height), Muted, format | TextFormatFlags.Right);
        using (var line = new Pen(Color.FromArgb(225, 234, 240))) e.Graphics.DrawLine(line, e.Bounds.Left + 12, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
        if ((e.State & DrawItemState.Focus) != 0) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -2, -2), Navy, photosList.BackColor);
    }
    private void BuildSettings() {
        // Rows hold an intro text, the service address label and field, a note, the credential
        // label and field, the button row, and a stretching help text.
        var t = UiTable(settingsPage, new float[] { 52, 30, 38, 44, 30, 38, 52, -1 });
        t.Controls.Add(UiLabel("每台电脑单独绑定。同一安装包适用于不同客户，客户身份由设备凭据确定。"), 0, 0);
        t.Controls.Add(UiLabel("服务地址"), 0, 1); origin.Dock = DockStyle.Fill; origin.Text = "https://crm.example"; t.Controls.Add(origin, 0, 2);
        t.Controls.Add(UiLabel("默认连接嘉众CRM；自建服务需已启用客户报障接口。"), 0, 3);
        // The credential is masked with the system password character.
        t.Controls.Add(UiLabel("设备绑定凭据"), 0, 4); token.Dock = DockStyle.Fill; token.UseSystemPasswordChar = true; t.Controls.Add(token, 0, 5);
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0) };
        row.Controls.Add(UiButton("核对并保存绑定", true, ActivateCore)); row.Controls.Add(UiButton("检查连接", false, Probe)); row.Controls.Add(UiButton("申请绑定", false, RequestEnrollment)); t.Controls.Add(row, 0, 6);
        t.Controls.Add(UiLabel("凭据由服务人员签发，绑定指定客户、电脑名称与接单人。\n不要在多台电脑上共用同一凭据。升级会保留本机绑定和加密草稿。\n报障记录只显示当前电脑提交的问题。"), 0, 7);
    }
    private void BuildHistory() {
        var t = UiTable(historyPage, new float[] { 44, -1, 48 });
        historyCount.Text = "绑定设备后可查询报障记录"; historyCount.Dock = DockStyle.Fill; historyCount.ForeColor = Muted; t.Controls.Add(historyCount, 0, 0);
        historyGrid.Dock = DockStyle.Fill; historyGrid.ReadOnly = true; historyGrid.AllowUserToAddRows = false; historyGrid.AllowUserToDeleteRows = false; historyGrid.RowHeadersVisible = false;
        historyGrid.BackgroundColor = Color.White; historyGrid.BorderStyle = BorderStyle.None; historyGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; historyGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        historyGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; historyGrid.DefaultCellStyle.Padding = new Padding(8); historyGrid.ColumnHeadersDefaultCellStyle.BackColor = Canvas; historyGrid.ColumnHeadersDefaultCellStyle.ForeColor = Muted; historyGrid.EnableHeadersVisualStyles = false; historyGrid.ColumnHeadersHeight = 42; historyGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // A click on the header row has RowIndex -1 and is ignored. Otherwise, the clicked row's
        // Tag, converted to a string, is passed to OpenReportDetail.
        historyGrid.CellClick += async (sender, e) => { if (e.RowIndex < 0) return; await OpenReportDetail(Convert.ToString(((DataGridView)sender).Rows[e.RowIndex].Tag)); };
        foreach (var title in new[] { "问题", "处理进度", "提交时间", "接单人", "接单时间", "处理结果", "沟通" }) historyGrid.Columns.Add(title, title);
        // The other columns keep the default weight of 100, so the total weight is 815. The
        // problem column gets about 180/815, or 22 percent, of the width.
        historyGrid.Columns[0].FillWeight = 180; historyGrid.Columns[2].FillWeight = 135;
        t.Controls.Add(historyGrid, 0, 1);
        var pages = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        // The page index is changed before the reload, so LoadHistory fetches the new page. This
        // handler sets no lower or upper bound.
        previousPage = UiButton("上一页", false, async () => { --historyPageNumber; await LoadHistory(); });
        nextPage = UiButton("下一页", false, async () => { ++historyPageNumber; await LoadHistory(); });
        refreshHistory = UiButton("刷新进度", true, LoadHistory);
        pages.Controls.AddRange(new Control[] { previousPage, nextPage, refreshHistory });
        t.Controls.Add(pages, 0, 2);
    }
    /// <summary>
    /// Removes and disposes every control in the gallery. A PictureBox's Image is disposed
    /// separately and cleared first, because disposing a PictureBox does not dispose its Image.
    /// </summary>
    private void DisposeReportImages(FlowLayoutPanel gallery) {
        while (gallery.Controls.Count > 0) { var c = gallery.Controls[0]; gallery.Controls.Remove(c); var p = c as PictureBox; if (p?.Image != null) { p.Image.Dispose(); p.Image = null; } c.Dispose(); }
        gallery.Controls.Clear();
    }
    /// <summary>
    /// Valid values are 0 (compose), 1 (history) and 2 (settings). Any other value throws from the
    /// title and hint arrays. Only the matching page is made visible, and its nav button gets the
    /// Accent highlight.
    /// </summary>
    private void ShowPage(int n) {
        composePage.Visible = n == 0; historyPage.Visible = n == 1; settingsPage.Visible = n == 2;
        pageTitle.Text = new[] { "提交问题", "我的报障", "设备设置" }[n];
        pageHint.Text = new[] { "截图说明问题，服务人员接单后可查看处理进度。", "当前电脑提交的问题与最新处理状态，时间按北京时间显示。", "独立绑定客户与设备，保护客户数据边界。" }[n];
        for (var i = 0; i < navButtons.Count; i++) { navButtons[i].BackColor = i == n ? Accent : Navy; navButtons[i].ForeColor = Color.White; navButtons[i].FlatAppearance.BorderSize = 0; }
    }
    private void StartRemotePolling() {
        // Any exception from a poll is swallowed, so one failed tick does not stop later ticks.
        remoteTimer.Tick += async (sender, e) => { try { await PollRemote(); } catch (Exception) { } };
        remoteTimer.Start();
        // On close, the timer is stopped and disposed, and remoteStatus is disposed if it exists.
        FormClosed += (sender, e) => { remoteTimer.Stop(); remoteTimer.Dispose(); if (remoteStatus != null) remoteStatus.Dispose(); };
    }
    private string EnrollmentPath() { return Path.Combine(home, "enrollment.bin"); }
    /// <summary>
    /// Restores an encrypted enrollment request saved on disk, then polls the server every 20
    /// seconds while one is pending. A file that cannot be read or decrypted leaves enrollment null
    /// and shows a status message, so the timer ticks but does nothing.
    /// </summary>
    private void StartEnrollmentPolling() {
        try { if (File.Exists(EnrollmentPath())) enrollment = json.Deserialize<Dictionary<string, object>>(Decrypt(File.ReadAllBytes(EnrollmentPath()))); } catch { status.Text = "绑定申请读取失败，请联系服务人员核对"; }
        enrollmentTimer = new Timer { Interval = 20000 };
        enrollmentTimer.Tick += async (s, e) => await CheckEnrollment();
        enrollmentTimer.Start();
        FormClosed += (s, e) => { enrollmentTimer.Stop(); enrollmentTimer.Dispose(); };
    }
}
