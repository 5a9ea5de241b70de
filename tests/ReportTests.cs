// The report window, the chat inbox and remote assistance, driven through the form's own grid, buttons and
// timers against the stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test starts a Crm server, binds a shown form to it with a fresh token, submits reports
/// through form.Api and then works the report window; staff actions go through crm.Staff, and
/// results are checked both on screen and in the log the server keeps for each report.
/// </summary>
public class ReportTests {
    const string Customer = "华东精密制造有限公司";
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>A shown form on home, bound to the stand-in through origin.</summary>
    static AgentForm Bound(Crm crm, string origin = null, string home = null, bool test = true) {
        // test is passed to the AgentForm constructor unchanged; the remote-assistance tests pass
        // false.
        var form = new AgentForm(home ?? Ui.NewHome(), test);
        form.Show(); Ui.Pump();
        // Every form gets a new token for Customer and device 财务部-01; origin may name a Relay in
        // front of the Crm so chosen requests fail.
        Crm.Bind(form, origin ?? crm.Origin, crm.Token(Customer, "财务部-01"));
        return form;
    }
    /// <summary>
    /// A blank 80×60 PNG, used wherever a picture attachment or staff image is needed.
    /// </summary>
    static byte[] Png() { using (var image = new Bitmap(80, 60)) using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Png); return stream.ToArray(); } }
    /// <summary>Submits a report through the form's Api; each file holds its own name, or a picture for .png.</summary>
    static void Report(AgentForm form, string title, params string[] files) {
        // A non-png file's bytes are its own name in UTF-8, so a saved copy can be compared with
        // that name: printer-log.txt saves as the text printer-log.txt.
        var attachments = files.Select(f => new { filename = f, content = Convert.ToBase64String(f.EndsWith(".png") ? Png() : Encoding.UTF8.GetBytes(f)) });
        // The problem is the title plus "，请协助", which is why the report window later shows that
        // text below the status line.
        Ui.Wait(form.Api("POST", "/api/v1/desktop-support/reports", json.Serialize(new { title, problem = title + "，请协助", attachments }), true));
    }
    /// <summary>The conversation the stand-in recorded for report id.</summary>
    static List<string> Log(Crm crm, string id) { return ((ArrayList)crm.Staff("reports/" + id)["log"]).Cast<string>().ToList(); }

    /// <summary>Clicks row of 我的报障, runs body in the report window once its text has loaded, then closes it.</summary>
    static void Open(AgentForm form, int row, Action<Form> body) {
        bool done = false;
        // The handler matches the report window by title and waits until the display holds 状态：, so
        // body never sees a window whose text is still loading.
        Ui.Answer(f => {
            if (f.Text != "问题沟通区") return false;
            Ui.Until(() => Display(f).Text.Contains("状态："));
            body(f);
            // body may already have closed the window, as the hide and withdraw steps do, so it is
            // closed here only if not yet disposed.
            if (!f.IsDisposed) f.Close();
            done = true; return true;
        });
        var grid = History(form);
        // OnCellClick is protected; invoking it with column 0 and the row runs the grid's handler
        // as a click on that row would.
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });
        // Waiting on done and on busy lets the test go on only after the window has closed and any
        // request it started has finished.
        Ui.Until(() => done && !Ui.Get<bool>(form, "busy"));
    }
    /// <summary>Shows 我的报障 and waits for its rows.</summary>
    static DataGridView History(AgentForm form) {
        Ui.Get<List<Button>>(form, "navButtons")[1].PerformClick();
        // loadingHistory going false means the grid holds the rows the server returned.
        Ui.Until(() => !Ui.Get<bool>(form, "loadingHistory"));
        return Ui.Get<DataGridView>(form, "historyGrid");
    }
    static string Cell(AgentForm form, int row, int column) { return Convert.ToString(Ui.Get<DataGridView>(form, "historyGrid").Rows[row].Cells[column].Value); }
    /// <summary>
    /// The first read-only text box is taken as the conversation display and the first editable one
    /// as the message input.
    /// </summary>
    static TextBox Display(Form window) { return Ui.All(window).OfType<TextBox>().First(t => t.ReadOnly); }
    static TextBox Input(Form window) { return Ui.All(window).OfType<TextBox>().First(t => !t.ReadOnly); }
    static FlowLayoutPanel Gallery(Form window) { return window.Controls.OfType<FlowLayoutPanel>().Single(); }
    /// <summary>The names of the window's action buttons that are enabled.</summary>
    static string Enabled(Form window) {
        // The names keep this fixed order, so the joined result can be compared as one string; a
        // disabled button simply drops out.
        var names = new[] { "发送消息", "确认已解决", "重新打开", "刷新", "编辑问题", "撤回报障", "申请取消", "隐藏记录" };
        return string.Join(" ", names.Where(name => Ui.Button(window, name).Enabled));
    }
    /// <summary>Answers, once, the file dialog titled title with path.</summary>
    static void PickFile(string title, string path) {
        Ui.Answer(f => {
            if (f.Text != title) return false;
            // The path is typed into the editable DropDown ComboBox whose type is exactly
            // ComboBox, then the first button reading Open or Save, ignoring the & accelerator
            // marker, is clicked.
            Ui.All(f).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Ui.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
            return true;
        });
    }
    /// <summary>Answers, once, the dialog titled title: fill gets it and names the button to click, which must lie on top.</summary>
    static void Dialog(string title, Func<Form, string> fill) {
        Ui.Answer(f => {
            if (f.Text != title) return false;
            var button = Ui.Button(f, fill(f));
            // GetChildAtPoint just inside the button's corner must return the button itself, so
            // the test fails if another control covers it.
            Assert.Same(button, f.GetChildAtPoint(new Point(button.Left + 4, button.Top + 4)));
            button.PerformClick(); return true;
        });
    }

    [Fact]
    public void ReportWindowShowsTheReportItsFilesAndWhatStaffAdds() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Bound(crm)) {
                Report(form, "打印机无法打印", "panel.png", "printer-log.txt");
                string saved = Path.Combine(Ui.Get<string>(form, "home"), "saved.txt");
                History(form);
                Open(form, 0, window => {
                    // The display is title, status line, a blank line, then the problem text that
                    // Report built.
                    Assert.Equal("打印机无法打印\r\n状态：待处理\r\n\r\n打印机无法打印，请协助", Display(window).Text);
                    var gallery = Gallery(window);
                    // The gallery must settle at two entries: the picture and a save button for
                    // the text file.
                    Ui.Until(() => gallery.Controls.Count == 2);
                    bool enlarged = false;
                    Ui.Answer(f => { if (f.Text != "沟通图片 · panel.png") return false; enlarged = f.Controls.OfType<PictureBox>().Single().Image != null; f.Close(); return true; });
                    // OnClick on the only PictureBox opens an enlarged view titled with the file
                    // name; enlarged is true only if that view's PictureBox holds an image.
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gallery.Controls.OfType<PictureBox>().Single(), new object[] { EventArgs.Empty });
                    Assert.True(enlarged);
                    // The Save As answer is set up before the click, so the dialog receives the
                    // saved path.
                    PickFile("Save As", saved);
                    gallery.Controls.OfType<Button>().Single(b => b.Text == "保存附件\nprinter-log.txt").PerformClick();
                    Ui.Until(() => File.Exists(saved));
                    Assert.Equal("printer-log.txt", File.ReadAllText(saved));

                    var reply = crm.Staff("reports/BZ-0001/reply", new { staff = "王工", message = "请按截图设置纸盒", files = new[] { new { filename = "tray.png", content = Convert.ToBase64String(Png()) } } });
                    // The staff reply adds a second picture; HasUnreadChat turning false for the
                    // reply's latest message shows the open window counts as reading it.
                    Ui.Until(() => gallery.Controls.OfType<PictureBox>().Count() == 2 && !form.HasUnreadChat("BZ-0001", (string)reply["latest_staff_message"]));
                    Ui.Button(window, "刷新").PerformClick();
                    // After 刷新 the display ends with the staff message after a full-width colon.
                    Ui.Until(() => Display(window).Text.EndsWith("：请按截图设置纸盒"));
                });
            }
        });
    }

    [Fact]
    public void MessagesCarryTextOrAcceptedAttachmentsAndEmptyOnesAreRefused() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Bound(crm)) {
                Report(form, "扫描仪无法启动");
                string picture = Path.Combine(Ui.Get<string>(form, "home"), "error.png"); File.WriteAllBytes(picture, Png());
                History(form);
                Open(form, 0, window => {
                    var send = Ui.Button(window, "发送消息");
                    // Sending with no text and no pending attachment must bring up this exact
                    // message; told proves the message box appeared.
                    Action refused = () => { bool told = false; Ui.Answer(f => { if (Ui.Message(f) != "请先输入消息，或添加至少一张图片。") return false; told = true; Ui.Button(f, "OK").PerformClick(); return true; }); send.PerformClick(); Assert.True(told); };
                    // Each add picks error.png and answers the password check with answer; only
                    // Yes attaches the file.
                    Action<string> add = answer => { PickFile("选择沟通图片", picture); Ui.Reply("确认沟通附件“error.png”不含密码", answer); Ui.Button(window, "添加沟通附件").PerformClick(); Ui.Until(() => send.Enabled); };
                    refused();
                    // A declined check attaches nothing, so the next send is still refused;
                    // clearing a pending attachment puts the window back in the same state.
                    add("No");
                    refused();
                    add("Yes");
                    Ui.Reply("已清空本次沟通附件", "OK"); Ui.Button(window, "清空待发附件").PerformClick();
                    refused();

                    add("Yes");
                    Input(window).Text = "指示灯红色闪烁";
                    send.PerformClick();
                    // The send is done once the input is cleared and the gallery shows the one
                    // sent picture.
                    Ui.Until(() => Input(window).Text == "" && Gallery(window).Controls.OfType<PictureBox>().Count() == 1);
                });
                // The last log line must carry the customer, the text, a count of one picture and
                // the file id F1.
                Assert.Matches("^客户 .+：指示灯红色闪烁 \\[图片 1 张文件 ID：F1\\]$", Log(crm, "BZ-0001").Last());
                Assert.Equal("error.png", Crm.Item(crm.Staff("reports/BZ-0001")["attachments"], 0)["filename"]);
            }
        });
    }

    [Fact]
    public void EditAndCancellationReachTheServiceAndLeaveWhatTheStatusAllows() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Bound(crm)) {
                Report(form, "打印机无法打印");
                History(form);
                Open(form, 0, window => {
                    // The first two text boxes of the edit dialog are the title and the problem;
                    // 保存编辑 submits them.
                    Dialog("编辑报障信息", f => { var boxes = Ui.All(f).OfType<TextBox>().ToList(); boxes[0].Text = "打印机卡纸"; boxes[1].Text = "纸盒二卡纸"; return "保存编辑"; });
                    Ui.Button(window, "编辑问题").PerformClick();
                    Ui.Until(() => Display(window).Text.StartsWith("【已编辑】打印机卡纸\r\n状态：待处理"));
                    Assert.StartsWith("【已编辑】打印机卡纸\r\n状态：待处理\r\n\r\n纸盒二卡纸\r\n\r\n客户 ", Display(window).Text);
                    // While the report is pending, all eight action buttons are enabled.
                    Assert.Equal("发送消息 确认已解决 重新打开 刷新 编辑问题 撤回报障 申请取消 隐藏记录", Enabled(window));

                    string refusal = null;
                    Dialog("申请取消", f => {
                        Ui.Answer(m => { if (Ui.Message(m) == "") return false; refusal = Ui.Message(m); Ui.Button(m, "OK").PerformClick(); return true; });
                        // Submitting first with an empty note must be refused with the message
                        // caught in refusal; the note is then typed and submitted for real.
                        Ui.Button(f, "提交申请").PerformClick();
                        Ui.All(f).OfType<TextBox>().Single(t => t.Multiline).Text = "已在本地解决";
                        return "提交申请";
                    });
                    Ui.Button(window, "申请取消").PerformClick();
                    Ui.Until(() => Display(window).Text.Contains("状态：已取消"));
                    Assert.Equal("取消申请必须填写说明。", refusal);
                    // Once cancelled, only 发送消息 and 确认已解决 remain enabled.
                    Assert.Equal("发送消息 确认已解决", Enabled(window));
                });
                // The reason was left as the dialog had it; the note is the text typed before the
                // second submit.
                Assert.EndsWith(" 取消：已经自行解决 · 已在本地解决", Log(crm, "BZ-0001").Last());
                History(form);
                // Grid columns 0 and 1 hold the title and the status.
                Assert.Equal("【已编辑】打印机卡纸 客户取消", Cell(form, 0, 0) + " " + Cell(form, 0, 1));
            }
        });
    }

    [Fact]
    public void ReopenConfirmHideAndWithdrawReachTheServiceAndLeaveTheHistory() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Bound(crm)) {
                Report(form, "打印机无法打印"); Report(form, "扫描仪无法启动");
                // Staff accept and complete BZ-0001 before the history loads, so it opens already
                // completed.
                crm.Staff("reports/BZ-0001/accept", new { staff = "王工" });
                crm.Staff("reports/BZ-0001/complete", new { summary = "已更换搓纸轮" });
                History(form);
                // Row 1 is BZ-0001: the grid lists the later report first, as the rows checked
                // further down confirm.
                Open(form, 1, window => {
                    Dialog("编辑报障信息", f => "保存编辑");
                    Ui.Button(window, "编辑问题").PerformClick();
                    Ui.Until(() => Display(window).Text.StartsWith("【已编辑】") && Ui.Button(window, "发送消息").Enabled);
                    // For the completed report only these four buttons are enabled.
                    Assert.Equal("发送消息 确认已解决 重新打开 刷新", Enabled(window));
                    string prompt = null, notes = null;
                    Dialog("重新打开任务", f => {
                        var detail = Ui.All(f).OfType<TextBox>().First(t => t.ReadOnly);
                        // The read-only detail box fills after the dialog opens, so its text is
                        // read only once it is no longer empty.
                        Ui.Until(() => detail.Text != "");
                        prompt = Ui.All(f).OfType<Label>().First().Text; notes = detail.Text;
                        return "重新打开";
                    });
                    Ui.Button(window, "重新打开").PerformClick();
                    Ui.Until(() => Display(window).Text.Contains("状态：处理中"));
                    Assert.StartsWith("技术人员关闭附注：\r\n已更换搓纸轮", prompt);
                    Assert.StartsWith("处理人：王工 · ", notes);
                    Assert.Contains("关闭附注：\r\n已更换搓纸轮", notes);
                    // After reopening, the report is in progress and 编辑问题, 撤回报障 and 隐藏记录 are
                    // enabled again, but not 申请取消.
                    Assert.Equal("发送消息 确认已解决 重新打开 刷新 编辑问题 撤回报障 隐藏记录", Enabled(window));

                    Ui.Reply("确认后该次现场处理将关闭", "OK");
                    Ui.Button(window, "确认已解决").PerformClick();
                    Ui.Until(() => Display(window).Text.Contains("状态：已关闭") && !Ui.Get<bool>(form, "loadingHistory"));
                    Ui.Button(window, "隐藏记录").PerformClick();
                    Ui.Until(() => !window.Visible);
                });
                var hidden = crm.Staff("reports/BZ-0001");
                // The server must hold BZ-0001 as closed and hidden.
                Assert.Equal(new object[] { "已关闭", true }, new[] { hidden["status"], hidden["hidden"] });
                Assert.Contains(" 重新打开：我已经确认：问题仍然没有解决", string.Join("\n", Log(crm, "BZ-0001")));
                // Hiding removes the record from the grid, leaving only the scanner report.
                Ui.Until(() => Ui.Get<DataGridView>(form, "historyGrid").Rows.Count == 1);
                Assert.Equal("扫描仪无法启动", Cell(form, 0, 0));

                Open(form, 0, window => {
                    Ui.Reply("撤回后该记录将不再显示在我的报障中。", "OK");
                    Ui.Button(window, "撤回报障").PerformClick();
                    Ui.Until(() => !window.Visible);
                });
                Assert.Equal("已撤回", crm.Staff("reports/BZ-0002")["status"]);
                // After the withdrawal nothing is left, and the history label shows its
                // empty-history text.
                Ui.Until(() => Ui.Get<Label>(form, "historyCount").Text == "当前电脑还没有报障记录，可从“提交问题”创建。");
            }
        });
    }

    [Fact]
    public void AFailedRequestKeepsWhatWasEnteredAndItsRetryIsRecordedOnce() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var relay = new Relay(crm.Origin))
            using (var form = Bound(crm, relay.Origin)) {
                Report(form, "打印机无法打印");
                int comments = 0, edits = 0;
                // Only the first /comments and first /information requests fail, via the
                // post-increment tests; 502 and 503 are from 500 up, so the relay passes each on
                // first and the server has done the work while the form sees a failure.
                relay.Fail = route => route.EndsWith("/comments") && comments++ == 0 ? 502 : route.EndsWith("/information") && edits++ == 0 ? 503 : 0;
                History(form);
                Open(form, 0, window => {
                    bool told = false;
                    Ui.Answer(f => { if (!Ui.Message(f).StartsWith("消息尚未送达：relay failed 502")) return false; told = true; Ui.Button(f, "OK").PerformClick(); return true; });
                    Input(window).Text = "仍然卡纸";
                    Ui.Button(window, "发送消息").PerformClick();
                    Ui.Until(() => told);
                    // The failed send leaves the typed message in the input box.
                    Assert.Equal("仍然卡纸", Input(window).Text);
                    // The box is emptied before the second click; the log checked at the end must
                    // still hold 仍然卡纸 exactly once.
                    Input(window).Text = "";
                    Ui.Button(window, "发送消息").PerformClick();
                    Ui.Until(() => Input(window).Text == "" && Ui.Button(window, "编辑问题").Enabled);

                    // This answer catches the message for the failed edit, which the relay failed
                    // with 503.
                    Ui.Reply("操作未完成：relay failed 503", "OK");
                    Dialog("编辑报障信息", f => { var boxes = Ui.All(f).OfType<TextBox>().ToList(); boxes[0].Text = "打印机'纸盒二'卡纸"; boxes[1].Text = "纸盒二卡纸"; return "保存编辑"; });
                    Ui.Button(window, "编辑问题").PerformClick();
                    Ui.Until(() => Ui.Button(window, "编辑问题").Enabled);
                    string[] kept = null;
                    // Reopening the edit dialog must show the values from the failed attempt, kept
                    // rather than reset.
                    Dialog("编辑报障信息", f => { kept = Ui.All(f).OfType<TextBox>().Select(t => t.Text).ToArray(); return "保存编辑"; });
                    Ui.Button(window, "编辑问题").PerformClick();
                    Ui.Until(() => Display(window).Text.StartsWith("【已编辑】打印机'纸盒二'卡纸"));
                    Assert.Equal(new[] { "打印机'纸盒二'卡纸", "纸盒二卡纸" }, kept);
                });
                var log = Log(crm, "BZ-0001");
                // Exactly two entries: the message and the edit, each recorded once although each
                // was sent after the server had already done it.
                Assert.Equal(2, log.Count);
                Assert.EndsWith("：仍然卡纸", log[0]);
                Assert.EndsWith(" 编辑了问题：【已编辑】打印机'纸盒二'卡纸", log[1]);
            }
        });
    }

    [Fact]
    public void StaffRepliesGiveOneBalloonEachAndAnUnreadCountUntilTheReportIsOpened() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Bound(crm)) {
                Report(form, "打印机无法打印"); Report(form, "扫描仪无法启动");
                History(form);
                var tray = Ui.Get<NotifyIcon>(form, "tray");
                int balloons = 0; tray.BalloonTipShown += (s, e) => balloons++;
                Action check = () => {
                    // CheckChatInbox is private; it is invoked with a null sender, and the wait
                    // lets its check and any history reload finish.
                    typeof(AgentForm).GetMethod("CheckChatInbox", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                    Ui.Until(() => !Ui.Get<bool>(form, "checking") && !Ui.Get<bool>(form, "loadingHistory"));
                };
                foreach (var id in new[] { "BZ-0001", "BZ-0002" }) crm.Staff("reports/" + id + "/reply", new { staff = "王工", message = "请重启后再试" });
                check();
                // Two reports with a new staff reply give two balloons, the tray text counts 2,
                // and column 6 marks both rows.
                Assert.Equal(2, balloons);
                Assert.Equal("星联客户服务 · 新回复 2", tray.Text);
                Assert.Equal("新回复 新回复", Cell(form, 0, 6) + " " + Cell(form, 1, 6));
                check();
                // A second check with nothing new shows no further balloon.
                Assert.Equal(2, balloons);

                Open(form, 0, window => { });
                check();
                Assert.Equal("星联客户服务 · 新回复 1", tray.Text);
                // Opening row 0, the later report, reads its reply, so the tray counts one unread
                // and only row 1 keeps its mark.
                Assert.Equal("— 新回复", Cell(form, 0, 6) + " " + Cell(form, 1, 6));
                crm.Staff("reports/BZ-0002/reply", new { staff = "王工", message = "已远程检查" });
                check();
                // A new reply to BZ-0002 gives one more balloon and brings the unread count back
                // to 2.
                Assert.Equal(3, balloons);
                Assert.Equal("星联客户服务 · 新回复 2", tray.Text);
            }
        });
    }

    /// <summary>The remote-control engine the form runs, or null.</summary>
    static Process Engine(AgentForm form) { return Ui.Get<Process>(Ui.Get<RemoteRuntime>(form, "remoteRuntime"), "engine"); }
    /// <summary>Staff asks for a session on BZ-0001; the user answers; returns the session's id.</summary>
    static string RequestRemote(Crm crm, string answer) {
        // The answer is set up before staff make the request, so the prompt naming BZ-0001 is
        // answered when the form sees it.
        Ui.Reply("请求远程查看和操作当前电脑。\n报障编号：BZ-0001", answer);
        return (string)crm.Staff("remote", new { task_id = "BZ-0001", staff = "王工" })["id"];
    }

    [Fact]
    public void AcceptedRemoteSessionRunsTheCheckedEngineUntilDisconnectedAndADeclinedOneAnswersNo() {
        Ui.Run(() => {
            using (var crm = new Crm()) {
                string home = Ui.NewHome(); Directory.CreateDirectory(home);
                // The engine file is copied into home and its path given to the Crm, so the
                // binding answer carries that file's SHA-256.
                string engine = Path.Combine(home, RemoteRuntime.EngineFile);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RemoteRuntime.EngineFile), engine);
                crm.Engine = engine;
                using (var form = Bound(crm, null, home, false)) {
                    Report(form, "需要远程协助");
                    // A 200 ms remoteTimer lets the form see requests and state changes quickly.
                    Ui.Get<Timer>(form, "remoteTimer").Interval = 200;
                    // Two rounds show a session can be accepted again after a disconnect, with the
                    // engine started and stopped each time.
                    foreach (var round in new[] { 1, 2 }) {
                        var id = RequestRemote(crm, "Yes");
                        Ui.Until(() => Ui.Get<Form>(form, "remoteStatus") != null && Ui.Get<Form>(form, "remoteStatus").Controls["remoteLabel"].Text == "已接受 · 等待引擎连接\n客服：王工");
                        Assert.Equal("accepted", crm.Staff("remote/" + id)["state"]);
                        var running = Engine(form);
                        Assert.False(running.HasExited);
                        // Staff report the engine connected, which moves the status window to its
                        // in-session text.
                        crm.Staff("remote/" + id + "/connected", new { });
                        Ui.Until(() => Ui.Get<Form>(form, "remoteStatus").Controls["remoteLabel"].Text == "远程协助中\n客服：王工");
                        Ui.Button(Ui.Get<Form>(form, "remoteStatus"), "立即断开").PerformClick();
                        // 立即断开 ends the session: the status window goes away, the server state
                        // becomes ended and the engine is no longer held.
                        Ui.Until(() => Ui.Get<Form>(form, "remoteStatus") == null);
                        Assert.Equal("ended", crm.Staff("remote/" + id)["state"]);
                        Assert.Null(Engine(form));
                    }
                    var declined = RequestRemote(crm, "No");
                    // A declined request only changes the server state to declined; no engine is
                    // started.
                    Ui.Until(() => (string)crm.Staff("remote/" + declined)["state"] == "declined");
                    Assert.Null(Engine(form));
                    form.Close();
                }
            }
        });
    }

    [Fact]
    public void RemoteSessionCannotBeAcceptedWithoutAPairedEngine() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Bound(crm, null, null, false)) {
                Report(form, "需要远程协助");
                Ui.Get<Timer>(form, "remoteTimer").Interval = 200;
                var id = RequestRemote(crm, "Yes");
                Ui.Until(() => Ui.Get<Label>(form, "status").Text == "远程提醒查询失败：远控引擎尚未配对，不能接受连接");
                Assert.Equal("requested", crm.Staff("remote/" + id)["state"]);
                Assert.Null(Ui.Get<Form>(form, "remoteStatus"));
                Assert.Null(Engine(form));
                form.Close();
            }
        });
    }
}
