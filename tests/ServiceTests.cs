// The jobs that talk to the CRM, run against the stand-in through the form's own buttons and timers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The tests bind, enroll, submit and read history through the form's own controls against a Crm,
/// sometimes behind a Relay that fails chosen routes, and wait on the UI thread with Ui.Until.
/// </summary>
public class ServiceTests {
    const string Customer = "华东精密制造有限公司";
    static Label Status(AgentForm form) { return Ui.Get<Label>(form, "status"); }

    /// <summary>Fills the 申请绑定 dialog empty, then with a company of digits, then as given; returns the refusals shown.</summary>
    static List<string> Apply(AgentForm form, string company) {
        var refusals = new List<string>();
        Form dialog = null;
        // The dialog is filled three times in the order the handlers below fire: all fields empty,
        // then a company made only of digits, then the real company.
        Action<string> fill = first => {
            var boxes = Ui.All(dialog).OfType<TextBox>().ToList();
            // The boxes are taken in control order as company, contact name and phone; the first
            // pass leaves every box empty so the empty-field check is the one that refuses.
            boxes[0].Text = first; boxes[1].Text = first == "" ? "" : "张三"; boxes[2].Text = first == "" ? "" : "13800001111";
            // The click is posted with BeginInvoke so that it runs after this handler returns,
            // rather than inside the handler that is answering the dialog.
            var submit = Ui.Button(dialog, "提交绑定申请"); dialog.BeginInvoke((Action)submit.PerformClick);
        };
        // Each handler returns false for a window it does not match; the two refusal handlers
        // record the message, close it with OK and refill the dialog for the next check.
        Ui.Answer(f => { if (f.Text != "申请绑定星桥客户服务") return false; dialog = f; fill(""); return true; });
        Ui.Answer(f => { if (!Ui.Message(f).Contains("请填写所有申请信息")) return false; refusals.Add(Ui.Message(f)); Ui.Button(f, "OK").PerformClick(); fill("12345"); return true; });
        Ui.Answer(f => { if (!Ui.Message(f).Contains("请填写真实单位名称")) return false; refusals.Add(Ui.Message(f)); Ui.Button(f, "OK").PerformClick(); fill(company); return true; });
        // The third navigation button opens the page that holds the 申请绑定 button.
        Ui.Get<List<Button>>(form, "navButtons")[2].PerformClick();
        Ui.Button(form, "申请绑定").PerformClick();
        return refusals;
    }

    /// <summary>Clicks 提交问题 and confirms; a success message is acknowledged.</summary>
    static void Submit(AgentForm form) {
        // The confirmation is answered Yes and the success message OK before the click, because
        // both appear while the click is being handled.
        Ui.Reply("确认图片和描述没有不应上传的信息", "Yes"); Ui.Reply("问题提交成功", "OK");
        Ui.Button(form, "提交问题").PerformClick();
        // Waiting ends on success or on a kept draft, so callers read the outcome from the status
        // text.
        Ui.Until(() => !Ui.Get<bool>(form, "busy") && (Status(form).Text.StartsWith("提交成功") || Status(form).Text.StartsWith("草稿已保留")));
    }

    /// <summary>Binds form through relay and writes the description; the relay fails the first submission with status.</summary>
    static TextBox Compose(AgentForm form, Crm crm, Relay relay, string text, int status) {
        // Binding goes through the relay's origin so that every later request passes through
        // relay.Fail.
        Crm.Bind(form, relay.Origin, crm.Token(Customer, "财务部-01"));
        Ui.Get<List<Button>>(form, "navButtons")[0].PerformClick();
        var problem = Ui.Get<TextBox>(form, "problem");
        problem.Text = text;
        int posts = 0;
        // The && keeps posts counting only report POSTs: the first gives 0 == 0 and returns
        // status, later ones give 1, 2 and so on and return 0, which lets them through.
        relay.Fail = route => route == "POST /api/v1/desktop-support/reports" && posts++ == 0 ? status : 0;
        return problem;
    }

    [Fact]
    public void BindingIsCheckedSavedAndCheckedAgainAtStart() {
        Ui.Run(() => {
            using (var crm = new Crm()) {
                string home = Ui.NewHome(), token = crm.Token(Customer, "财务部-01"), saved = Path.Combine(home, "binding.json");
                using (var form = Ui.Form(home)) {
                    // A token the CRM rejects must leave submitting disabled and write no
                    // binding.json.
                    Crm.Bind(form, crm.Origin, "wrong-token");
                    Assert.Equal("设备凭据已失效，请打开绑定与设置，申请重新绑定或由客服换发凭据。", Status(form).Text);
                    Assert.False(Ui.Get<Button>(form, "submitButton").Enabled);
                    Assert.False(File.Exists(saved));

                    Crm.Bind(form, crm.Origin, token);
                    Assert.Equal(Customer, Ui.Get<Label>(form, "binding").Text);
                    Assert.Equal("财务部-01 · 已绑定", Ui.Get<Label>(form, "deviceIdentity").Text);
                    Assert.Matches("^客户与电脑绑定已核对 · 凭据有效至 20\\d\\d-", Status(form).Text);
                    Assert.True(Ui.Get<Button>(form, "submitButton").Enabled);
                    // binding.json keeps the origin but not the token text, yet the restarted form
                    // below still fills the token box.
                    Assert.Contains(crm.Origin, File.ReadAllText(saved));
                    Assert.DoesNotContain(token, File.ReadAllText(saved));
                }
                using (var restarted = new AgentForm(home, false)) {
                    restarted.Show();
                    // At startup the saved binding is checked again before the status turns to the
                    // verified message, so the test polls for it.
                    Ui.Until(() => Status(restarted).Text.StartsWith("客户与电脑绑定已核对"));
                    Assert.Equal(Customer, Ui.Get<Label>(restarted, "binding").Text);
                    Assert.Equal(token, Ui.Get<TextBox>(restarted, "token").Text);
                    Assert.True(Ui.Get<Button>(restarted, "submitButton").Enabled);
                    restarted.Close();
                }
            }
        });
    }

    [Fact]
    public void CheckConnectionShowsTheHealthAnswerOrTheFailure() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Ui.Form()) {
                Ui.Get<List<Button>>(form, "navButtons")[2].PerformClick();
                var origin = Ui.Get<TextBox>(form, "origin");
                origin.Text = crm.Origin;
                Ui.Button(form, "检查连接").PerformClick();
                Ui.Until(() => Status(form).Text.StartsWith("连接正常 · " + crm.Origin));
                Assert.Contains("\"status\":\"ok\"", Status(form).Text);

                // A fresh free port has nothing listening, so the check fails; the warning shown
                // must be the same text left in the status bar.
                origin.Text = "http://127.0.0.1:" + Crm.FreePort();
                string warning = null;
                // Windows with an empty message are skipped so that only the warning box is
                // captured and closed.
                Ui.Answer(f => { if (Ui.Message(f) == "") return false; warning = Ui.Message(f); Ui.Button(f, "OK").PerformClick(); return true; });
                Ui.Button(form, "检查连接").PerformClick();
                Ui.Until(() => warning != null);
                Assert.Equal(warning, Status(form).Text);
                Assert.DoesNotContain("连接正常", warning);
            }
        });
    }

    [Fact]
    public void EnrollmentIsRequestedApprovedOnTheTimerAndAcknowledged() {
        Ui.Run(() => {
            using (var crm = new Crm()) {
                string home = Ui.NewHome();
                using (var form = new AgentForm(home, false)) {
                    form.Show(); Ui.Pump();
                    Ui.Get<TextBox>(form, "origin").Text = crm.Origin;
                    var refusals = Apply(form, Customer);
                    Ui.Until(() => Status(form).Text == "绑定申请等待审核。");
                    // The two refusals come from the empty pass and the digits-only pass, in that
                    // order.
                    Assert.Equal(new[] { "请填写所有申请信息", "请填写真实单位名称，不能仅填数字" }, refusals);
                    Assert.True(File.Exists(Path.Combine(home, "enrollment.bin")));
                    var request = Crm.Item(crm.Staff("enrollments")["records"], 0);
                    Assert.Equal("pending", request["state"]);
                    Assert.Equal(Customer, request["company"]);

                    // Approval is made on the staff side; shortening the timer interval makes the
                    // form poll soon, show the saved message, delete enrollment.bin, write
                    // binding.json and mark the request acknowledged.
                    crm.Staff("enrollments/" + request["id"], new { decision = "approve" });
                    bool told = false;
                    Ui.Answer(f => { if (!Ui.Message(f).Contains("绑定凭据已安全保存")) return false; told = true; Ui.Button(f, "OK").PerformClick(); return true; });
                    Ui.Get<Timer>(form, "enrollmentTimer").Interval = 200;
                    Ui.Until(() => told);
                    Assert.False(File.Exists(Path.Combine(home, "enrollment.bin")));
                    Assert.True(File.Exists(Path.Combine(home, "binding.json")));
                    Assert.Equal(Customer, Ui.Get<Label>(form, "binding").Text);
                    Assert.Equal("acknowledged", Crm.Item(crm.Staff("enrollments")["records"], 0)["state"]);
                    form.Close();
                }
            }
        });
    }

    [Fact]
    public void RejectedOrExpiredEnrollmentIsCleared() {
        Ui.Run(() => {
            using (var crm = new Crm()) {
                string home = Ui.NewHome(), saved = Path.Combine(home, "enrollment.bin");
                using (var form = new AgentForm(home, false)) {
                    form.Show(); Ui.Pump();
                    Ui.Get<TextBox>(form, "origin").Text = crm.Origin;
                    int index = 0;
                    // Each round applies again, which adds a new record, so index advances to the
                    // newest request before it is decided.
                    foreach (var decision in new[] { "reject", "expire" }) {
                        Apply(form, Customer);
                        Ui.Until(() => Status(form).Text == "绑定申请等待审核。" && File.Exists(saved));
                        crm.Staff("enrollments/" + Crm.Item(crm.Staff("enrollments")["records"], index++)["id"], new { decision });
                        Ui.Get<Timer>(form, "enrollmentTimer").Interval = 200;
                        Ui.Until(() => !File.Exists(saved));
                        Assert.Equal(decision == "reject" ? "绑定申请已拒绝，请核对资料后重新申请。" : "申请已过期，请重新申请绑定。", Status(form).Text);
                        // The interval is restored so the timer does not poll every 200 ms during
                        // the next round's application.
                        Ui.Get<Timer>(form, "enrollmentTimer").Interval = 20000;
                    }
                    form.Close();
                }
            }
        });
    }

    [Fact]
    public void SubmissionWithAnUnknownOutcomeIsRetriedUnchangedAndMakesOneTask() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var relay = new Relay(crm.Origin))
            using (var form = Ui.Form()) {
                // The first report POST fails with 502, so the form cannot know whether the CRM
                // created the task.
                var problem = Compose(form, crm, relay, "打印机无法打印\r\n面板显示 0x61", 502);
                string log = Path.Combine(Ui.Get<string>(form, "home"), "log.txt"); File.WriteAllText(log, "printer log");
                Ui.Get<List<Dictionary<string, object>>>(form, "photos").Add(form.ReadAttachment(log));
                Submit(form);
                // A failed submission keeps the draft and shows the relay's error.
                Assert.Equal("草稿已保留：relay failed 502", Status(form).Text);

                // After an unknown outcome, changed content is refused at once without a request,
                // because a retry with a new key could create a second task.
                problem.Text += "!";
                Ui.Reply("确认图片和描述没有不应上传的信息", "Yes");
                Ui.Button(form, "提交问题").PerformClick();
                Assert.Equal("草稿已保留：上次提交结果未知，请恢复原内容重试；不能更换编号重复建单", Status(form).Text);

                // With the original text restored, the retry is accepted and creates BZ-0001; the
                // check on BZ-0002 shows that only one task was made.
                problem.Text = problem.Text.TrimEnd('!');
                Submit(form);
                Assert.Equal("提交成功 · 任务编号：BZ-0001 · 可在我的报障查看进度", Status(form).Text);
                Assert.Equal("", problem.Text);
                Assert.Empty(Ui.Get<List<Dictionary<string, object>>>(form, "photos"));
                var report = crm.Staff("reports/BZ-0001");
                // The title is the first line of the text; the part after the CRLF is not in it.
                Assert.Equal("打印机无法打印", report["title"]);
                Assert.Equal("log.txt", Crm.Item(report["attachments"], 0)["filename"]);
                Assert.Throws<InvalidOperationException>(() => crm.Staff("reports/BZ-0002"));
            }
        });
    }

    [Fact]
    public void RefusedSubmissionLetsEditedContentBeSent() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var relay = new Relay(crm.Origin))
            using (var form = Ui.Form()) {
                // A 422 is a definite refusal, so unlike the 502 case the edited text may be sent,
                // and it becomes the title.
                var problem = Compose(form, crm, relay, "扫描仪无法启动", 422);
                Submit(form);
                Assert.Equal("草稿已保留：relay failed 422", Status(form).Text);
                problem.Text = "扫描仪无法启动，指示灯闪烁";
                Submit(form);
                Assert.Equal("提交成功 · 任务编号：BZ-0001 · 可在我的报障查看进度", Status(form).Text);
                Assert.Equal("扫描仪无法启动，指示灯闪烁", crm.Staff("reports/BZ-0001")["title"]);
            }
        });
    }

    [Fact]
    public void HistoryShowsProgressTimesStaffAndNewRepliesPageByPage() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var form = Ui.Form()) {
                Crm.Bind(form, crm.Origin, crm.Token(Customer, "财务部-01"));
                // Eleven reports are posted through Api itself, so BZ-0011 is the newest and is
                // listed first.
                for (int i = 1; i <= 11; i++) Ui.Wait(form.Api("POST", "/api/v1/desktop-support/reports", "{\"title\":\"报障 " + i + "\",\"problem\":\"第 " + i + " 条\"}", true));
                crm.Staff("reports/BZ-0011/accept", new { staff = "王工" });
                var accepted = crm.Staff("reports/BZ-0011/reply", new { staff = "王工", message = "请重启打印机" });
                Ui.Get<List<Button>>(form, "navButtons")[1].PerformClick();
                var count = Ui.Get<Label>(form, "historyCount"); var grid = Ui.Get<DataGridView>(form, "historyGrid");
                Ui.Until(() => count.Text == "共 11 条 · 第 1 / 2 页");
                Assert.Equal(10, grid.Rows.Count);
                var first = grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray();
                // The row shows the title, state with staff name, creation time, staff, acceptance
                // time, an empty column and the new-reply mark, with times converted by
                // BeijingTime.
                Assert.Equal(new[] { "报障 11", "处理中 · 王工", AgentForm.BeijingTime(accepted["created_at"]), "王工", AgentForm.BeijingTime(accepted["accepted_at"]), "", "新回复" }, first);
                Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d$", first[2]);
                // An untouched report shows it is waiting for acceptance and a dash in place of
                // the new-reply mark.
                Assert.Equal(new[] { "报障 10", "已提交 · 等待接单", "—" }, new[] { 0, 1, 6 }.Select(i => Convert.ToString(grid.Rows[1].Cells[i].Value)));
                Assert.False(Ui.Get<Button>(form, "previousPage").Enabled);
                Assert.True(Ui.Get<Button>(form, "nextPage").Enabled);

                Ui.Get<Button>(form, "nextPage").PerformClick();
                // Ten rows fit on a page, so eleven reports give two pages and the second holds
                // only the oldest, 报障 1.
                Ui.Until(() => count.Text == "共 11 条 · 第 2 / 2 页");
                Assert.Equal("报障 1", grid.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
                Assert.False(Ui.Get<Button>(form, "nextPage").Enabled);
                Assert.True(Ui.Get<Button>(form, "previousPage").Enabled);
            }
        });
    }

    [Fact]
    public void NetworkModesRunAgainstTheServiceTheSettingNames() {
        using (var crm = new Crm()) {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            // The executable runs as a separate process and reads the origin from
            // AGENT_CRM_ORIGIN; the token file is written with AgentForm.Encrypt, and the variable
            // is cleared in finally so later tests do not inherit it.
            File.WriteAllBytes(file, AgentForm.Encrypt(crm.Token(Customer, "财务部-01")));
            Environment.SetEnvironmentVariable("AGENT_CRM_ORIGIN", crm.Origin);
            try {
                var integration = Ui.Exe("--integration-test", file);
                Assert.True(integration.Item1 == 0, integration.Item2);
                // Both SUBMIT lines name BZ-0001, so the two submissions in the integration run
                // made one task.
                Assert.Equal(2, Regex.Matches(integration.Item2, "SUBMIT 201 \\{\"task_id\":\"BZ-0001\"").Count);
                Assert.Contains("READ {\"task_id\":\"BZ-0001\"", integration.Item2);
                var check = Ui.Exe("--check-reports", file);
                Assert.True(check.Item1 == 0, check.Item2);
                Assert.Contains("PASS: cloud device history, count=1", check.Item2);
                Assert.Contains("BZ-0001 / 已提交 · 等待接单 / ", check.Item2);
                var probe = Ui.Exe("--probe");
                Assert.True(probe.Item1 == 0, probe.Item2);
                Assert.Contains("/api/v1/health 200 {\"status\":\"ok\"", probe.Item2);
                // The probe sends no device token, so health answers 200 and binding answers 401.
                Assert.Contains("/api/v1/desktop-support/binding 401", probe.Item2);
            } finally { Environment.SetEnvironmentVariable("AGENT_CRM_ORIGIN", null); }
        }
    }

    [Fact]
    public void ActivationToleratesOnlyAMissingEndpoint() {
        Ui.Run(() => {
            using (var crm = new Crm())
            using (var relay = new Relay(crm.Origin)) {
                string token = crm.Token(Customer, "财务部-01");
                // Only activation is failed with 404, and binding must still succeed, so a missing
                // activation endpoint is tolerated.
                relay.Fail = route => route == "POST /api/v1/desktop-support/activation" ? 404 : 0;
                using (var form = Ui.Form()) {
                    Crm.Bind(form, relay.Origin, token);
                    Assert.Equal(Customer, Ui.Get<Label>(form, "binding").Text);
                    Assert.True(Ui.Get<Button>(form, "submitButton").Enabled);
                }
                // Because the relay's activation never reached the CRM, this is the first
                // activation of the token; a second form using the same token is then refused and
                // stays unbound.
                using (var first = Ui.Form()) Crm.Bind(first, crm.Origin, token);
                using (var second = Ui.Form()) {
                    Crm.Bind(second, crm.Origin, token);
                    Assert.Equal("绑定失败：此凭据已在另一台电脑上使用", Status(second).Text);
                    Assert.Equal("客户绑定未核对 · 请检查设备设置", Ui.Get<Label>(second, "binding").Text);
                    Assert.False(Ui.Get<Button>(second, "submitButton").Enabled);
                }
            }
        });
    }
}
