/*
 * Runs the customer-side actions on one support report and keeps its view current. RunAction posts
 * an action with a request key and a body. These are kept in pendingAction, pendingKey and
 * pendingBody until the server gives a definite answer, so a retry after an uncertain failure
 * resends exactly the same request. While anything is pending, other actions, editing and polling
 * are refused. After each success or poll, the report is fetched again and render redraws it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class AgentForm : Form {
    private sealed partial class ReportWindowState {
        internal async Task RunAction(string action) {
            // A second call while a request is in flight is dropped, so a double click does not
            // post twice.
            if (actionBusy) return;
            // After an uncertain failure only the same action may run again, because the stored
            // key and body were built for that action.
            if (pendingAction != "" && pendingAction != action) {
                hint.Text = "上次操作结果未知，请重试同一操作";
                return;
            }
            // Confirm and hide need no text, and a reply may carry only images; every other action
            // needs text.
            if (action != "confirm" && action != "hide" && input.Text.Trim() == "" && !(action == "reply" && messageImages.Count > 0)) {
                hint.Text = "请填写回复或重开原因";
                return;
            }
            if (action == "confirm" && MessageBox.Show(view.window, "确认该问题已经解决？", "客户确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            if ((action == "withdraw" || action == "hide" || action == "cancel-request") && MessageBox.Show(view.window,
                    action == "hide" ? "仅从本设备列表隐藏，处理记录仍保留。继续？" : action == "withdraw" ? "撤回后停止处理，记录仍保留。继续？" : "向服务人员申请取消？",
                    "确认操作", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // On retry the stored key and body are reused unchanged, so a reply that timed out is
            // resent identically rather than rebuilt from the current input.
            string key = pendingKey == "" ? Guid.NewGuid().ToString() : pendingKey;
            string body;
            if (pendingBody != "") body = pendingBody;
            else {
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload.Add("content", input.Text);
                payload.Add("attachments", action == "reply" ? messageImages : new List<Dictionary<string, object>>());
                // Sends the receipt_revision of the last fetched report, or 0 when the report has
                // none.
                payload.Add("receipt_revision", report.r.ContainsKey("receipt_revision") ? report.r["receipt_revision"] : 0);
                body = owner.form.json.Serialize(payload);
            }
            // Pending state is recorded before the request, so any failure below still has it
            // available for a retry.
            actionBusy = true;
            pendingAction = action;
            pendingKey = key;
            pendingBody = body;
            foreach (Control c in bar.Controls) c.Enabled = false;
            input.ReadOnly = true;
            try {
                try {
                    owner.form.EnsureBound();
                    await owner.form.Api("POST", "/api/v1/desktop-support/reports/" + owner.id + "/" + action, body, true, key);
                    // Cleared as soon as the POST returns, before the refetch, so an error in the
                    // refetch no longer keeps the action pending.
                    pendingAction = pendingKey = pendingBody = "";
                    input.Clear();
                    messageImages.Clear();
                    report.r = await owner.form.Api("GET", "/api/v1/desktop-support/reports/" + owner.id, null, true, null);
                    owner.form.EnsureBound();
                    hint.Text = "操作已保存";
                    render();
                } catch (CrmHttpException ex) {
                    hint.Text = ex.Message;
                    // A status below 500 counts as a definite answer and drops the pending state;
                    // a 5xx status keeps it for an identical retry.
                    if (ex.Status < 500) pendingAction = pendingKey = pendingBody = "";
                } catch (Exception ex) {
                    // Any other error before the POST answered leaves the outcome unknown, so the
                    // pending state is kept; one in the refetch comes after the action was saved.
                    hint.Text = (pendingAction != "" ? "结果尚未确认，请重试：" : "操作已保存，刷新失败：") + ex.Message;
                }
            } finally {
                actionBusy = false;
                foreach (Control c in bar.Controls) c.Enabled = true;
                // Input stays read-only while a retry is pending, so the stored body still matches
                // the visible text.
                input.ReadOnly = pendingAction != "";
                render();
            }
        }

        internal async void WithdrawClicked(object sender, EventArgs e) {
            await act("withdraw");
        }

        internal async void CancelRequestClicked(object sender, EventArgs e) {
            await act("cancel-request");
        }

        internal async void HideClicked(object sender, EventArgs e) {
            await act("hide");
            // History is reloaded only when the hide did not end up pending.
            if (pendingAction == "") await owner.form.LoadHistory();
        }

        internal async void EditClicked(object sender, EventArgs e) {
            // Editing is refused while an action is running or awaiting retry.
            if (actionBusy || pendingAction != "") return;
            try {
                await owner.form.EditUnacceptedReport(view.window, owner.id, report.r);
                report.r = await owner.form.Api("GET", "/api/v1/desktop-support/reports/" + owner.id, null, true, null);
                render();
            } catch (Exception ex) {
                hint.Text = ex.Message;
            }
        }

        internal async void ReplyClicked(object sender, EventArgs e) {
            await act("reply");
        }

        internal async void ConfirmClicked(object sender, EventArgs e) {
            await act("confirm");
        }

        internal async void ReopenClicked(object sender, EventArgs e) {
            await act("reopen");
        }

        internal async void RefreshClicked(object sender, EventArgs e) {
            try {
                owner.form.EnsureBound();
                report.r = await owner.form.Api("GET", "/api/v1/desktop-support/reports/" + owner.id, null, true, null);
                owner.form.EnsureBound();
                render();
                hint.Text = "已刷新";
            } catch (Exception ex) {
                hint.Text = ex.Message;
            }
        }

        internal async void PollTick(object sender, EventArgs e) {
            // A tick is skipped during another poll, an action or a pending retry, so a poll never
            // replaces the report mid-action; it is also skipped once the window is disposed.
            if (polling || actionBusy || pendingAction != "" || view.window.IsDisposed) return;
            polling = true;
            try {
                try {
                    Dictionary<string, object> latest = await owner.form.Api("GET", "/api/v1/desktop-support/reports/" + owner.id, null, true, null);
                    // The window may have closed during the await.
                    if (view.window.IsDisposed) return;
                    report.r = latest;
                    render();
                    if (view.window.Visible && Form.ActiveForm == view.window) owner.form.MarkChatRead(owner.id, report.r);
                    // Attachments are compared as serialized JSON, so the gallery reloads only
                    // when that text differs from the last loaded one.
                    string images = owner.form.json.Serialize(report.r.ContainsKey("attachments") ? report.r["attachments"] : null);
                    if (images != lastImages) {
                        lastImages = images;
                        await owner.form.LoadReportImages(view.window, gallery, owner.id, report.r);
                    }
                    hint.Text = "沟通记录已刷新 · " + DateTime.Now.ToString("HH:mm:ss");
                } catch (Exception ex) {
                    if (!view.window.IsDisposed) hint.Text = "刷新失败：" + ex.Message;
                }
            } finally {
                // Always reset, even after a failure or an early return, so later ticks can poll
                // again.
                polling = false;
            }
        }
    }
}
