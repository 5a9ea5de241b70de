/*
 * Runs two polling workflows on the agent form: device enrollment and remote-assistance requests.
 * RequestEnrollment collects the applicant's details once, builds an enrollment record carrying a
 * random id and proof, stores it encrypted, submits it, and then hands off to CheckEnrollment.
 * CheckEnrollment polls with that id and proof, and after approval it saves the issued token,
 * binds, and acknowledges. PollRemote looks for a session, asks the user to accept or decline a
 * new request, and keeps a status window with a disconnect button while the session is live. The
 * enrollmentBusy and remotePolling flags stop overlapping polls, and the shared busy flag pauses
 * both workflows.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public sealed partial class AgentForm : Form {
    /// <summary>
    /// A non-empty token field means this computer is already bound, so a new application is
    /// refused and the user is told to contact support staff.
    /// </summary>
    async Task RequestEnrollment() {
        if (token.Text.Trim() != "") {
            MessageBox.Show("此电脑已有绑定凭据，请保留原绑定。需要变更请联系服务人员。", "设备申请");
            return;
        }
        try {
            // A non-null record was saved earlier, so the dialog is skipped and the same id and
            // proof are submitted again.
            if (enrollment == null) {
                using (var dialog = new Form { Text = "申请绑定星桥客户服务", Width = 460, Height = 400, StartPosition = FormStartPosition.CenterParent }) {
                    var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(16) };
                    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    dialog.Controls.Add(panel);
                    var inputs = new Dictionary<string, TextBox>();
                    // Each pair is a request key and its label. The row index is inputs.Count
                    // before the box is added, so the fields fill rows 0 to 3 and the submit
                    // button takes row 4. Company allows 160 characters and the other fields 80,
                    // and the device name starts as the machine name.
                    foreach (var item in new[] { new[] { "company", "单位全称" }, new[] { "contact", "联系人姓名" }, new[] { "phone", "联系电话" }, new[] { "device_name", "电脑名称" } }) {
                        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                        panel.Controls.Add(new Label { Text = item[1], Dock = DockStyle.Fill }, 0, inputs.Count);
                        var box = new TextBox { Dock = DockStyle.Fill, MaxLength = item[0] == "company" ? 160 : 80, Text = item[0] == "device_name" ? Environment.MachineName : "" };
                        inputs[item[0]] = box; panel.Controls.Add(box, 1, inputs.Count - 1);
                    }
                    var submit = new Button { Text = "提交绑定申请", Dock = DockStyle.Fill };
                    panel.Controls.Add(submit, 1, 4);
                    submit.Click += delegate {
                        foreach (var box in inputs.Values) if (string.IsNullOrWhiteSpace(box.Text)) { MessageBox.Show("请填写所有申请信息"); return; }
                        // Company needs at least two trimmed characters and at least one Unicode
                        // letter, so an entry such as "12345" is rejected.
                        if (inputs["company"].Text.Trim().Length < 2 || !System.Text.RegularExpressions.Regex.IsMatch(inputs["company"].Text.Trim(), @"\p{L}")) {
                            MessageBox.Show("请填写真实单位名称，不能仅填数字"); return;
                        }
                        // The length test trims the contact name, but the letter test runs on the
                        // untrimmed text.
                        if (inputs["contact"].Text.Trim().Length < 2 || !System.Text.RegularExpressions.Regex.IsMatch(inputs["contact"].Text, @"\p{L}")) {
                            MessageBox.Show("请填写联系人姓名，不能仅填数字"); return;
                        }
                        // The 32 random bytes become 64 lowercase hex characters. Every later poll
                        // sends this proof together with the id.
                        var proof = new byte[32];
                        using (var generator = RandomNumberGenerator.Create()) { generator.GetBytes(proof); }
                        // None of the form keys clash with these base keys, so the loop below only
                        // adds fields.
                        enrollment = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() }, { "proof", BitConverter.ToString(proof).Replace("-", "").ToLowerInvariant() }, { "installation_id", installationId }, { "origin", Root() }, { "action", "apply" } };
                        foreach (var item in inputs) enrollment[item.Key] = item.Value.Text.Trim();
                        // The record is saved before the POST, so if submission fails the next
                        // attempt reuses it instead of reopening the dialog.
                        AtomicWrite(EnrollmentPath(), Encrypt(json.Serialize(enrollment)));
                        dialog.DialogResult = DialogResult.OK; dialog.Close();
                    };
                    // If the dialog is closed without a valid submit, enrollment stays null and
                    // nothing is sent.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                }
            }
            // A record created for one server address is never sent to another.
            if (Convert.ToString(enrollment["origin"]) != Root()) throw new Exception("请使用提交申请时的服务地址");
            await Api("POST", "/api/v1/desktop-enrollment", json.Serialize(enrollment), false, null);
            status.Text = "绑定申请已提交，等待星桥服务人员审核；系统每20秒检查结果。";
            await CheckEnrollment();
        } catch (Exception ex) { status.Text = "绑定申请未完成：" + ex.Message; }
    }

    async Task CheckEnrollment() {
        // Polling is skipped while another check is running, when there is no record, or while the
        // form is busy.
        if (enrollmentBusy || enrollment == null || busy) return;
        enrollmentBusy = true;
        try {
            if (Convert.ToString(enrollment["origin"]) != Root()) return; // a different server must not receive this device's credential
            var poll = new Dictionary<string, object>(); poll["id"] = enrollment["id"]; poll["proof"] = enrollment["proof"]; poll["action"] = "poll";
            // credential_saved means an earlier run already stored the token. Only the
            // acknowledgement is left to send, and then the record is removed.
            if (enrollment.ContainsKey("credential_saved") && Convert.ToBoolean(enrollment["credential_saved"])) { poll["action"] = "ack"; await Api("POST", "/api/v1/desktop-enrollment", json.Serialize(poll), false, null); File.Delete(EnrollmentPath()); enrollment=null; return; }
            if (token.Text.Trim() != "") return;
            var result = await Api("POST", "/api/v1/desktop-enrollment", json.Serialize(poll), false, null);
            var state = Convert.ToString(result["state"]);
            // An approved reply that carries no token falls through to the waiting message and is
            // polled again.
            if (state == "approved" && result.ContainsKey("token")) {
                var issuedToken = Convert.ToString(result["token"]);
                string path = Path.Combine(home, "binding.json");
                // binding.json holds the server origin and the Base64 form of the encrypted token,
                // written as UTF-8 without a byte order mark.
                AtomicWrite(path, new UTF8Encoding(false).GetBytes(json.Serialize(new Dictionary<string,object>{{"origin",Root()},{"secret",Convert.ToBase64String(Encrypt(issuedToken))}})));
                // The token is protected on disk before consuming the one-time
                // server acknowledgement; a network failure cannot lose access.
                enrollment["credential_saved"] = true;
                // The flag is saved before Bind and the acknowledgement run. If either one fails,
                // the next poll takes the acknowledge-only path above.
                AtomicWrite(EnrollmentPath(), Encrypt(json.Serialize(enrollment)));
                token.Text = issuedToken;
                await ActivateCore();
                poll["action"] = "ack";
                await Api("POST", "/api/v1/desktop-enrollment", json.Serialize(poll), false, null);
                File.Delete(EnrollmentPath()); enrollment = null;
                MessageBox.Show(this, "绑定凭据已安全保存。请查看连接状态；可以开始提交问题。", "绑定申请已批准");
            }
            else if (state == "rejected") { status.Text = "绑定申请已拒绝，请核对资料后重新申请。"; File.Delete(EnrollmentPath()); enrollment = null; }
            else status.Text = "绑定申请等待审核。";
        } catch (CrmHttpException ex) {
            // Status 410 means the application has expired, so the saved record is dropped and the
            // user must apply again.
            if (ex.Status == 410) { File.Delete(EnrollmentPath()); enrollment = null; status.Text = "申请已过期，请重新申请绑定。"; }
            else status.Text = "检查绑定申请失败：" + ex.Message;
        } catch (Exception ex) { status.Text = "检查绑定申请失败：" + ex.Message; }
        finally { enrollmentBusy = false; }
    }

    async Task PollRemote() {
        // Remote polling runs only once a bound token exists and no other poll or busy operation
        // is in progress.
        if (remotePolling || busy || boundToken == "") return;
        remotePolling = true;
        try {
            // EnsureBound is called again after the awaited request, so its check also covers the
            // reply.
            EnsureBound();
            var result = await Api("GET", "/api/v1/desktop-support/remote", null, true, null);
            EnsureBound();
            // With no session, any leftover status window is closed and the stored session is
            // cleared.
            if (!result.ContainsKey("session") || result["session"] == null) {
                currentRemote = null;
                if (remoteStatus != null) { remoteStatus.Close(); remoteStatus = null; }
                return;
            }
            currentRemote = (Dictionary<string, object>)result["session"];
            string state = Convert.ToString(currentRemote["state"]), id = Convert.ToString(currentRemote["id"]);
            // shownRemote ensures a request id prompts the user only once, even though it appears
            // on every poll.
            if (state == "requested" && shownRemote != id) {
                shownRemote = id;
                bool accepted = MessageBox.Show(this, Convert.ToString(currentRemote["staff_name"]) + " 请求远程查看和操作当前电脑。\n报障编号：" + currentRemote["task_id"] + "\n是否接受本次远程协助？", "星桥远程协助",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                if (accepted) {
                    // This throw happens before shownRemote is reset, so the same request is not
                    // prompted again. The outer catch reports the error.
                    if (expectedRemoteHash == "") throw new Exception("远控引擎尚未配对，不能接受连接");
                    remoteRuntime.Start(home, expectedRemoteHash);
                }
                var response = new Dictionary<string, object>(); response["action"] = "respond"; response["session_id"] = id; response["revision"] = currentRemote["revision"]; response["accept"] = accepted;
                // Each response has its own new GUID. If it fails to send, shownRemote is cleared
                // so the next poll asks the user again.
                try { await Api("POST", "/api/v1/desktop-support/remote", json.Serialize(response), true, Guid.NewGuid().ToString()); }
                catch { shownRemote = ""; throw; }
            } else if (state == "accepted" || state == "connected") {
                // The window is created once and reused. Its FormClosed handler clears the
                // reference so a later poll can recreate it.
                if (remoteStatus == null || remoteStatus.IsDisposed) {
                    remoteStatus = new Form { Text = "星桥远程协助", Width = 480, Height = 180, StartPosition = FormStartPosition.CenterScreen, TopMost = true };
                    var label = new Label { Name = "remoteLabel", Dock = DockStyle.Fill, Padding = new Padding(18) };
                    var stop = new Button { Text = "立即断开", Dock = DockStyle.Bottom, Height = 42 };
                    // The runtime is disposed before the end call, using the id and revision from
                    // the latest poll. If the call fails, the button is enabled again for a retry.
                    stop.Click += async delegate { stop.Enabled = false; remoteRuntime.Dispose(); try { EnsureBound(); var end = new Dictionary<string, object>(); end["action"] = "end"; end["session_id"] = currentRemote["id"]; end["revision"] = currentRemote["revision"]; await Api("POST", "/api/v1/desktop-support/remote", json.Serialize(end), true, Guid.NewGuid().ToString()); remoteStatus.Close(); remoteStatus = null; } catch (Exception ex) { MessageBox.Show(ex.Message); stop.Enabled = true; } };
                    remoteStatus.Controls.Add(label); remoteStatus.Controls.Add(stop); remoteStatus.FormClosed += delegate { remoteStatus = null; }; remoteStatus.Show();
                }
                // The label is refreshed on every poll to show whether the engine has connected
                // yet.
                remoteStatus.Controls["remoteLabel"].Text = (state == "connected" ? "远程协助中" : "已接受 · 等待引擎连接") + "\n客服：" + Convert.ToString(currentRemote["staff_name"]);
            }
        } catch (Exception ex) { if (!(ex is CrmHttpException) || ((CrmHttpException)ex).Status != 404) status.Text = "远程提醒查询失败：" + ex.Message; }
        finally { remotePolling = false; }
    }
}
