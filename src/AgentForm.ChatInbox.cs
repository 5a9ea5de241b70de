/*
 * Polls the support chat inbox after EnsureBound and counts the tasks that HasUnreadChat reports
 * as unread. It shows one balloon per new staff message, updates the tray tooltip, and reloads the
 * history page when that page is on screen. Failures are swallowed, so polling never shows an
 * error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

public sealed partial class AgentForm : Form {
  private bool checking;
  /// <summary>
  /// Maps each task id to the staff message last announced for it; a balloon repeats only when that
  /// message changes.
  /// </summary>
  private readonly Dictionary<string,string> notified = new Dictionary<string,string>();

  private async void CheckChatInbox(object sender, EventArgs e) {
    // An async void handler can be entered again while an await is pending, so the checking flag
    // blocks overlapping runs.
    if (checking || busy || boundToken == "") return;
    checking = true;
    try {
      try {
        EnsureBound();
        Dictionary<string,object> inbox = await Api("GET", "/api/v1/desktop-support/chat-inbox", null, true, null);
        int unread = 0;
        foreach (Dictionary<string,object> row in (IEnumerable)inbox["records"]) {
          string taskId = Convert.ToString(row["task_id"]);
          string latest = row.ContainsKey("latest_staff_message") ? Convert.ToString(row["latest_staff_message"]) : "";
          if (!HasUnreadChat(taskId, latest)) continue;
          unread++;
          if (!notified.ContainsKey(taskId) || notified[taskId] != latest) {
            notified[taskId] = latest;
            tray.ShowBalloonTip(5000, "星联客服新消息", Convert.ToString(row["title"]) + "：请在我的报障查看回复", ToolTipIcon.Info);
          }
        }
        tray.Text = unread > 0 ? "星联客户服务 · 新回复 " + unread : "星联客户服务";
        if (historyPage.Visible && Visible) await LoadHistory();
      } catch { }
    } finally { checking = false; }
  }
}
