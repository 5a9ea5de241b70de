/*
 * Opens one support report in a modal chat window, lets the user act on it, and refreshes the
 * paged history grid of this computer's reports. OpenReportDetail builds the window at run time
 * and keeps the report dictionary r as the state its handlers share. The act delegate and the
 * reply handler keep pendingAction, pendingKey and pendingBody, build a JSON request body and send
 * it to the matching report endpoint. After a successful request they re-read the report through
 * render and reload the history grid through LoadHistory. A five-second timer re-reads the report,
 * rebuilds the gallery through LoadReportImages when the attachment id list changes, and marks
 * technician replies read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class AgentForm : Form
{
    /// <summary>
    /// Fetches report id, builds the conversation window around it and blocks in ShowDialog until
    /// the user closes it; SetBusy wraps the whole run so the main form stays locked meanwhile.
    /// </summary>
    async Task OpenReportDetail(string id)
    {
        // Returns at once while another busy operation runs or when no id was given, so two detail
        // windows can never be opened together.
        if(busy || String.IsNullOrEmpty(id)) return;
        SetBusy(true);
        try
        {
            // EnsureBound runs both before and after each await here and below, so its check is
            // made again once the request has returned.
            EnsureBound();
            // r is the report every handler in this window reads; render replaces it with a fresh
            // copy after each refresh.
            Dictionary<string,object> r=await Api("GET","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id),null,true);
            EnsureBound();
            Form window=new Form{Text="问题沟通区",Size=new Size(900,760),MinimumSize=new Size(700,600),StartPosition=FormStartPosition.CenterParent,BackColor=Canvas,Font=Font,Padding=new Padding(24)};
            // The try/finally makes sure the window is disposed after ShowDialog returns or if
            // building it throws.
            try
            {
                TextBox display=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White};
                FlowLayoutPanel gallery=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=130,AutoScroll=true,BackColor=Color.White};
                Panel compose=new Panel{Dock=DockStyle.Bottom,Height=235};
                TextBox input=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Top,Height=70,MaxLength=2000};
                // Holds the upload results for attachments picked for the next message; cleared
                // after a successful send or by the clear button.
                List<Dictionary<string,object>> messageImages=new List<Dictionary<string,object>>();
                Label hint=new Label{Dock=DockStyle.Bottom,Height=34,ForeColor=Muted};
                FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=112};
                Button reply=new Button{Text="发送消息",Width=140,Height=40};
                Button confirm=new Button{Text="确认已解决",Width=140,Height=40};
                Button reopen=new Button{Text="重新打开",Width=140,Height=40};
                Button refresh=new Button{Text="刷新",Width=100,Height=40};
                Button edit=new Button{Text="编辑问题",Width=120,Height=40};
                Button withdraw=new Button{Text="撤回报障",Width=120,Height=40};
                Button cancel=new Button{Text="申请取消",Width=120,Height=40};
                Button hide=new Button{Text="隐藏记录",Width=120,Height=40};
                // Re-reads the report and redraws the text area; an action awaits it, so the
                // button states set afterwards follow the report's new status.
                Func<Task> render=async delegate
                {
                    try
                    {
                        EnsureBound();
                        Dictionary<string,object> latest=await Api("GET","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id),null,true);
                        EnsureBound();
                        // A refresh can finish after the window has closed, so nothing is written
                        // into disposed controls.
                        if(window.IsDisposed) return;
                        r=latest;
                        // Example: title "打印机故障", status "待处理" and description "无法打印" show as the
                        // title, a status line, a blank line, then the description.
                        display.Text=Convert.ToString(r["title"])+"\r\n状态："+Convert.ToString(r["status"])+"\r\n\r\n"+Convert.ToString(r["description"]);
                        hint.Text="";
                    }
                    catch(Exception error){if(!window.IsDisposed) hint.Text="未能刷新："+error.Message;}
                };
                // Shared by act and the reply handler: the current action, a key naming the task
                // or chat it targets, and the request body or typed message. They are cleared only after a
                // successful request, so on failure the user can retry from what was entered.
                string pendingAction="", pendingKey="", pendingBody="";
                // True while a request or upload runs; it blocks window closing, refresh clicks
                // and poll ticks.
                bool actionBusy=false;
                Func<string,Task> act=null;
                // Refuses to close the window while actionBusy is set, so a running request cannot
                // finish against a disposed window.
                window.FormClosing+=delegate(object wSender,FormClosingEventArgs formArgs){if(actionBusy){MessageBox.Show(window,"请等待当前操作完成或中断后再关闭窗口。","操作仍在进行",MessageBoxButtons.OK,MessageBoxIcon.Information);formArgs.Cancel=true;}};
                // Runs one report action: shows any dialog the action needs, builds pendingBody,
                // sends it, then refreshes or closes the window. Returning before actionBusy is
                // set means no request was made.
                act=async delegate(string action)
                {
                    // comments is reused: for cancel it is the required explanation and its Tag
                    // holds the reason box; for reopen it is the read-only detail filled when the
                    // dialog opens.
                    TextBox comments=null;
                    TextBox continueComposer=null;
                    if(action=="cancel")
                    {
                        // The cancel dialog needs a reason from the list and a non-empty
                        // explanation before it returns OK.
                        using(Form cancelForm=new Form{Text="申请取消",Size=new Size(560,420),MinimumSize=new Size(480,360),StartPosition=FormStartPosition.CenterParent,BackColor=Canvas,Font=Font,Padding=new Padding(24)})
                        {
                            FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Canvas};
                            Label prompt=new Label{Text="请选择取消原因，并根据处理进度填写说明。",Width=480,Height=54,ForeColor=Muted};
                            ComboBox reason=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=486};
                            reason.Items.AddRange(new object[]{"已经自行解决","不再需要协助","重复提交","暂时不处理","其他原因"});
                            // The first reason is preselected, so SelectedItem is normally set and
                            // the null check in the submit handler rarely fires.
                            if(reason.Items.Count>0) reason.SelectedIndex=0;
                            comments=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Width=486,Height=150,MaxLength=2000,Tag=reason};
                            Button submit=new Button{Text="提交申请",Width=140,Height=42,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
                            Button close=new Button{Text="关闭",Width=100,Height=42,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
                            submit.Click+=delegate(object submitSender,EventArgs submitArgs)
                            {
                                if(reason.SelectedItem==null){MessageBox.Show(cancelForm,"请选择取消原因。","缺少信息",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
                                // Only whitespace counts as empty, so "   " is refused.
                                if(comments.Text.Trim().Length==0){MessageBox.Show(cancelForm,"取消申请必须填写说明。","缺少信息",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
                                cancelForm.Tag="submit";
                                cancelForm.DialogResult=DialogResult.OK;
                                cancelForm.Close();
                            };
                            close.Click+=delegate(object closeSender,EventArgs closeArgs){cancelForm.DialogResult=DialogResult.Cancel;cancelForm.Close();};
                            panel.Controls.AddRange(new Control[]{prompt,new Label{Text="取消原因",Width=220,Height=32,ForeColor=Muted}});
                            panel.Controls.Add(reason);
                            panel.Controls.Add(new Label{Text="具体说明",Width=220,Height=32,ForeColor=Muted});
                            panel.Controls.Add(comments);
                            cancelForm.Controls.Add(panel);cancelForm.Controls.Add(submit);cancelForm.Controls.Add(close);
                            // The panel that fills the dialog was added first, so it lay over the buttons.
                            panel.SendToBack();
                            // Puts the two buttons side by side at the bottom right. Example: with
                            // a client width of 544, left is 544-24-100-12-140=268, above 24, so
                            // submit sits at x 268 and close at 380. When the window is too
                            // narrow, left falls to 24 and the pair moves to the left edge, 108
                            // pixels above the bottom.
                            int left=Math.Max(24,cancelForm.ClientSize.Width-24-close.Width-12-submit.Width);
                            submit.Top=cancelForm.ClientSize.Height-54; if(left>24) submit.Left=left;else{submit.Left=24;submit.Top=cancelForm.ClientSize.Height-108;}
                            close.Left=submit.Left+submit.Width+12;close.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;close.Top=submit.Top;
                            cancelForm.AcceptButton=submit;cancelForm.CancelButton=close;
                            // Closing or cancelling the dialog ends act here, so nothing is sent
                            // and no button state changes.
                            if(cancelForm.ShowDialog(window)!=DialogResult.OK) return;
                        }
                    }
                    else if(action=="reopen")
                    {
                        string reopenPrompt="请说明为什么仍未解决上次处理记录。";
                        // The prompt starts from the report already loaded, so it has a value
                        // before the fresh copy arrives in the Shown handler.
                        if(r.ContainsKey("latest_completion")&&r["latest_completion"]!=null)
                        {
                            Dictionary<string,object> closed=(Dictionary<string,object>)r["latest_completion"];
                            reopenPrompt="技术人员关闭附注：\r\n"+(closed.ContainsKey("work_summary")&&closed["work_summary"]!=null?Convert.ToString(closed["work_summary"]):"未填写")+"\r\n\r\n请补充仍未解决的原因。";
                        }
                        using(Form reopenForm=new Form{Text="重新打开任务",Size=new Size(560,420),MinimumSize=new Size(480,360),StartPosition=FormStartPosition.CenterParent,BackColor=Canvas,Font=Font,Padding=new Padding(24)})
                        {
                            FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Canvas};
                            Label prompt=new Label{Text=reopenPrompt,Width=480,Height=108,ForeColor=Muted};
                            comments=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Width=486,Height=112,BackColor=Color.White};
                            continueComposer=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Width=486,Height=52,Text="我已经确认：问题仍然没有解决，需要技术人员继续处理。谢谢。"};
                            Button submit=new Button{Text="重新打开",Width=140,Height=42,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
                            Button close=new Button{Text="关闭",Width=100,Height=42,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
                            // The detail box is read-only and filled only by the Shown handler, so
                            // submit succeeds only after that text has loaded.
                            submit.Click+=delegate(object submitSender,EventArgs submitArgs){if(comments.Text.Trim().Length==0){MessageBox.Show(reopenForm,"请填写仍未解决的原因。","缺少信息",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}reopenForm.Tag="submit";reopenForm.DialogResult=DialogResult.OK;reopenForm.Close();};
                            close.Click+=delegate(object closeSender,EventArgs closeArgs){reopenForm.DialogResult=DialogResult.Cancel;reopenForm.Close();};
                            // Reads a fresh copy of the report once the dialog is visible, so the
                            // technician's closing notes are current when the user decides to
                            // reopen.
                            reopenForm.Shown+=async delegate(object shownSender,EventArgs shownArgs)
                            {
                                try
                                {
                                EnsureBound();
                                Dictionary<string,object> latest=await Api("GET","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id),null,true);
                                EnsureBound();
                                // Shows who accepted the task and when, converted by BeijingTime,
                                // as the first line of the detail.
                                string detail="处理人："+Convert.ToString(latest["accepted_by_name"])+" · "+BeijingTime(latest["accepted_at"])+"\r\n\r\n";
                                if(latest.ContainsKey("latest_completion")&&latest["latest_completion"]!=null)
                                {
                                    Dictionary<string,object> closed=(Dictionary<string,object>)latest["latest_completion"];
                                    // Adds the work summary, or "未填写" when it is missing, then one
                                    // line for each true flag. The remote support line shows
                                    // remote_support_ended_at when present, otherwise the
                                    // provider. The "已记录的判断" line appears only when at least one
                                    // of its three flags is true, and lists each true one.
                                    detail+="技术人员在关闭时认为问题已解决；原处理逻辑如下。\r\n\r\n关闭附注：\r\n"+(closed.ContainsKey("work_summary")&&closed["work_summary"]!=null?Convert.ToString(closed["work_summary"]):"未填写")+(closed.ContainsKey("remote_support_used")&&Convert.ToBoolean(closed["remote_support_used"])?"\r\n\r\n使用远程支持："+(closed.ContainsKey("remote_support_ended_at")&&closed["remote_support_ended_at"]!=null?BeijingTime(closed["remote_support_ended_at"]):Convert.ToString(closed["remote_support_provider"])):"")+(closed.ContainsKey("remote_support_event")&&closed["remote_support_event"]!=null?"\r\n经过："+Convert.ToString(closed["remote_support_event"]):"")+(closed.ContainsKey("leave_product_in_place")&&Convert.ToBoolean(closed["leave_product_in_place"])?"\r\n处理后保留：是":"")+(closed.ContainsKey("independent_on_site_failure")&&Convert.ToBoolean(closed["independent_on_site_failure"])?"\r\n交回现场前完成验证：是":"")+(closed.ContainsKey("not_necessary_to_return_to_site")&&Convert.ToBoolean(closed["not_necessary_to_return_to_site"])?"\r\n判断不需要返回现场：是":"")+(closed.ContainsKey("return_to_site_for_deeper_examination")&&Convert.ToBoolean(closed["return_to_site_for_deeper_examination"])?"\r\n去现场做更深入检查：是":"")+((closed.ContainsKey("factory_confirmed_resolved")&&Convert.ToBoolean(closed["factory_confirmed_resolved"]))||(closed.ContainsKey("enterprise_can_retain_product")&&Convert.ToBoolean(closed["enterprise_can_retain_product"]))||(closed.ContainsKey("library_capture_available")&&Convert.ToBoolean(closed["library_capture_available"]))?"\r\n已记录的判断："+(closed.ContainsKey("factory_confirmed_resolved")&&Convert.ToBoolean(closed["factory_confirmed_resolved"])?"厂方认定报告问题已解决 ":"")+(closed.ContainsKey("enterprise_can_retain_product")&&Convert.ToBoolean(closed["enterprise_can_retain_product"])?"企业可保留/使用 ":"")+(closed.ContainsKey("library_capture_available")&&Convert.ToBoolean(closed["library_capture_available"])?"曙光库在当前画面生效":""):"");
                                }
                                else
                                {
                                    // With no closing record, the description is shown, followed
                                    // by a result section only when the status is "已完成".
                                    detail+=Convert.ToString(latest["description"]);
                                    // Example: problem_resolved false, unsolved_reason "缺件",
                                    // follow_up_action "寄件", customer_can_operate_now missing
                                    // gives "未解决：缺件", the follow-up line, and "未记录，请联系厂方确认" for
                                    // current use.
                                    if(Convert.ToString(latest["status"])=="已完成"&&latest.ContainsKey("problem_resolved")&&latest["problem_resolved"]!=null)
                                        detail+="\r\n\r\n报障处理结果："+(Convert.ToBoolean(latest["problem_resolved"])?"已解决":latest.ContainsKey("unsolved_reason")&&latest["unsolved_reason"]!=null?"未解决："+Convert.ToString(latest["unsolved_reason"]):"已填写")+(Convert.ToBoolean(latest["problem_resolved"])?"":latest.ContainsKey("follow_up_action")&&latest["follow_up_action"]!=null?"\r\n厂方跟进事项："+Convert.ToString(latest["follow_up_action"]):"")+"\r\n处理后客户目前可正常使用："+(latest.ContainsKey("customer_can_operate_now")&&latest["customer_can_operate_now"]!=null?Convert.ToBoolean(latest["customer_can_operate_now"])?"能":"不能":"未记录，请联系厂方确认")+"\r\n经过："+(latest.ContainsKey("processing_outcome")&&latest["processing_outcome"]!=null?Convert.ToString(latest["processing_outcome"]):"未记录")+(latest.ContainsKey("processing_log")&&latest["processing_log"]!=null?"\r\n完整处理记录："+Convert.ToString(latest["processing_log"]):"");
                                    else if(Convert.ToString(latest["status"])=="已完成") detail+="\r\n\r\n报障处理结果："+(!latest.ContainsKey("result")||latest["result"]==null||Convert.ToString(latest["result"])=="无更进一步附注"?"未填写处理解决信息":"旧版记录："+Convert.ToString(latest["result"]));
                                }
                                comments.Text=detail;
                                }
                                catch(Exception loadError)
                                {
                                    comments.Text="无法读取技术人员关闭附注："+loadError.Message;
                                    submit.Enabled=false;
                                }
                            };
                            panel.Controls.Add(prompt);panel.Controls.Add(comments);
                            panel.Controls.Add(new Label{Text="继续沟通（可改写）",Width=220,Height=32,ForeColor=Muted});
                            panel.Controls.Add(continueComposer);
                            reopenForm.Controls.Add(panel);reopenForm.Controls.Add(submit);reopenForm.Controls.Add(close);
                            panel.SendToBack();
                            // Same bottom-right layout rule as the cancel dialog.
                            int left=Math.Max(24,reopenForm.ClientSize.Width-24-close.Width-12-submit.Width);
                            submit.Top=reopenForm.ClientSize.Height-54; if(left>24) submit.Left=left;else{submit.Left=24;submit.Top=reopenForm.ClientSize.Height-108;}
                            close.Left=submit.Left+submit.Width+12;close.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;close.Top=submit.Top;
                            reopenForm.AcceptButton=submit;reopenForm.CancelButton=close;
                            if(reopenForm.ShowDialog(window)!=DialogResult.OK) return;
                        }
                    }
                    else if(action=="edit")
                    {
                        // True when an earlier edit was saved but not yet sent, so the dialog is
                        // pre-filled from the pending values instead of the report.
                        bool alreadyRecorded=pendingAction=="edit";
                        using(Form editForm=new Form{Text="编辑报障信息",Size=new Size(620,560),MinimumSize=new Size(520,480),StartPosition=FormStartPosition.CenterParent,BackColor=Canvas,Font=Font,Padding=new Padding(24)})
                        {
                            FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Canvas};
                            Label note=new Label{Text="保存后将重新提交给厂方：【已编辑】+标题；如果上一条编辑尚未保存，这里会保留您之前的输入。",Width=560,Height=54,ForeColor=Muted};
                            // Reads the title back out of the stored JSON key, unescaped like the
                            // description. With no pending edit, the report's own title is used.
                            TextBox editTitle=new TextBox{Width=560,MaxLength=120,Text=alreadyRecorded?Convert.ToString(json.Deserialize<Dictionary<string,object>>(pendingKey)["title"]):Convert.ToString(r["title"])};
                            TextBox editDescription=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Width=560,Height=220,Text=alreadyRecorded?Convert.ToString(json.Deserialize<Dictionary<string,object>>(pendingKey)["description"]):Convert.ToString(r["description"])};
                            Button save=new Button{Text="保存编辑",Width=140,Height=42,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
                            Button close=new Button{Text="关闭",Width=100,Height=42,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};
                            // Needs a non-empty title and description. The body asks the server to
                            // supersede the latest task with a correction event whose message is
                            // the title prefixed with "【已编辑】", carrying the new description; pendingKey keeps the title and
                            // description as JSON for pre-filling a later edit.
                            save.Click+=delegate(object saveSender,EventArgs saveArgs){if(editTitle.Text.Trim().Length==0){MessageBox.Show(editForm,"请先填写简短标题。","缺少信息",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}if(editDescription.Text.Trim().Length==0){MessageBox.Show(editForm,"请先填写问题描述。","缺少信息",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}pendingAction="edit";byte[] raw=Encoding.UTF8.GetBytes(editTitle.Text.Trim());pendingKey="{\"title\":\""+JsonStr(editTitle.Text.Trim())+"\",\"description\":\""+JsonStr(editDescription.Text.Trim())+"\"}";StringBuilder hash=new StringBuilder();foreach(byte b in SHA256.Create().ComputeHash(raw))hash.Append(b.ToString("x2"));pendingBody="{\"latest_task_id\":\""+(r.ContainsKey("recorded_event_task_id")&&r["recorded_event_task_id"]!=null&&Convert.ToString(r["recorded_event_task_id"]).Length>0?Convert.ToString(r["recorded_event_task_id"]):Convert.ToString(r["task_id"]))+"\",\"edit_type\":\"supersede\",\"event_items\":[{\"type\":\"correction\",\"title_sha256\":\""+hash.ToString()+"\",\"context\":{\"recorded_correction\":true,\"affects_previous_diagnosis\":false},\"message\":\"【已编辑】"+JsonStr(editTitle.Text.Trim())+"\",\"description\":\""+JsonStr(editDescription.Text.Trim())+"\"}]}";editForm.DialogResult=DialogResult.OK;editForm.Close();};
                            close.Click+=delegate(object closeSender,EventArgs closeArgs){editForm.DialogResult=DialogResult.Cancel;editForm.Close();};
                            panel.Controls.AddRange(new Control[]{note,new Label{Text="简短标题",Width=200,Height=32,ForeColor=Muted},editTitle,new Label{Text="问题描述",Width=200,Height=32,ForeColor=Muted},editDescription});
                            editForm.Controls.Add(panel);editForm.Controls.Add(save);editForm.Controls.Add(close);
                            panel.SendToBack();
                            // Same bottom-right layout rule as the other dialogs.
                            int left=Math.Max(24,editForm.ClientSize.Width-24-close.Width-12-save.Width);
                            save.Top=editForm.ClientSize.Height-54; if(left>24) save.Left=left;else{save.Left=24;save.Top=editForm.ClientSize.Height-108;}
                            close.Left=save.Left+save.Width+12;close.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;close.Top=save.Top;
                            editForm.AcceptButton=save;editForm.CancelButton=close;
                            if(editForm.ShowDialog(window)!=DialogResult.OK) return;
                        }
                    }
                    else if(action=="withdraw"&&MessageBox.Show(window,"撤回后该记录将不再显示在我的报障中。","撤回报障",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK) return;
                    // From here until finally, the window cannot close and the action buttons
                    // cannot start a second request.
                    actionBusy=true;
                    cancel.Enabled=confirm.Enabled=reopen.Enabled=edit.Enabled=hide.Enabled=withdraw.Enabled=refresh.Enabled=reply.Enabled=false;
                    try
                    {
                        EnsureBound();
                        // The body is rebuilt when the action or task key differs from what is
                        // held, or when a body is still held.
                        if(pendingAction!=action||pendingKey!="task:"+Convert.ToString(r["task_id"])||pendingBody!="")
                        {
                            pendingAction=action;
                            if(action!="edit") pendingKey="task:"+Convert.ToString(r["task_id"]);
                            if(action=="state")
                            {
                                // The confirm button puts this exact phrase at the start of the
                                // input, so starting with it marks the feedback as resolved.
                                bool nowResolved=input.Text.StartsWith("厂方确认：问题已经解决",StringComparison.Ordinal);
                                // latest_task_id is recorded_event_task_id when it is non-empty,
                                // else task_id. A resolved message sends
                                // customer_confirmed_resolved with open_related_task false; any
                                // other text sends feedback with open_related_task true.
                                pendingBody="{\"latest_task_id\":\""+(r.ContainsKey("recorded_event_task_id")&&r["recorded_event_task_id"]!=null&&Convert.ToString(r["recorded_event_task_id"]).Length>0?Convert.ToString(r["recorded_event_task_id"]):Convert.ToString(r["task_id"]))+"\",\"title\":\""+JsonStr("客户反馈：问题"+(nowResolved?"已解决":"未解决"))+"\",\"event_type\":\""+(nowResolved?"customer_confirmed_resolved":"feedback")+"\",\"event_message\":\""+JsonStr(input.Text)+"\",\"context\":{\"customer_effect\":\""+(nowResolved?"resolved":"not_resolved")+"\"},\"open_related_task\":"+(nowResolved?"false":"true")+",\"affects_previous_conclusion\":false}";
                            }
                            else if(action=="edit")
                            {
                                // The edit dialog above has built pendingBody.
                            }
                            else if(action=="cancel")
                                pendingBody="{\"latest_task_id\":\""+(r.ContainsKey("recorded_event_task_id")&&r["recorded_event_task_id"]!=null&&Convert.ToString(r["recorded_event_task_id"]).Length>0?Convert.ToString(r["recorded_event_task_id"]):Convert.ToString(r["task_id"]))+"\",\"event_type\":\"customer_cancel_request\",\"message\":\""+JsonStr(comments.Text)+"\",\"cancel_reason\":\""+JsonStr(Convert.ToString(((ComboBox)comments.Tag).SelectedItem))+"\",\"confirm\":true}";
                            else if(action=="reopen")
                                pendingBody="{\"latest_task_id\":\""+(r.ContainsKey("recorded_completion_task_id")&&r["recorded_completion_task_id"]!=null&&Convert.ToString(r["recorded_completion_task_id"]).Length>0?Convert.ToString(r["recorded_completion_task_id"]):Convert.ToString(r["task_id"]))+"\",\"title\":\"客户重新打开：\",\"event_type\":\"customer_reopen\",\"event_message\":\"客户确认以下上一次技术判断仍未解决，已重新打开。\",\"context\":{\"reason\":\""+JsonStr(comments.Text)+"\",\"comment\":\""+JsonStr(continueComposer.Text)+"\"},\"open_related_task\":true}";
                            else if(action=="hide")
                                pendingBody="{\"latest_task_id\":\""+(r.ContainsKey("recorded_event_task_id")&&r["recorded_event_task_id"]!=null&&Convert.ToString(r["recorded_event_task_id"]).Length>0?Convert.ToString(r["recorded_event_task_id"]):Convert.ToString(r["task_id"]))+"\",\"hidden\":true}";
                            else
                                pendingBody="{}";
                        }
                        // Each action goes to its own endpoint under the report; the id is
                        // URL-escaped into the path.
                        if(pendingAction=="state")
                            await Api("PATCH","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/state",pendingBody,true);
                        else if(pendingAction=="edit")
                            await Api("PATCH","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/information",pendingBody,true);
                        else if(pendingAction=="cancel")
                            await Api("POST","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/cancellation",pendingBody,true);
                        else if(pendingAction=="reopen"&&comments.Text.Trim().Length==0)
                            throw new InvalidOperationException("请先填写仍未解决的原因。");
                        else if(pendingAction=="reopen")
                            await Api("POST","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/reopen",pendingBody,true);
                        else if(pendingAction=="hide")
                            await Api("PATCH","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/visibility",pendingBody,true);
                        else if(pendingAction=="withdraw")
                            await Api("POST","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/withdrawal",pendingBody,true);
                        // Cleared only after success; on failure the pending values stay for the
                        // next try.
                        pendingAction="";pendingKey="";pendingBody="";
                        // A hidden or withdrawn report no longer belongs in this window, so it is
                        // marked read and closed instead of refreshed, and the history drops it.
                        if(action=="hide"||action=="withdraw")
                        {
                            MarkChatRead(id,r);
                            actionBusy=false;LoadHistory();
                            window.Close();
                            return;
                        }
                        // render is awaited so that finally sees the new status; LoadHistory returns
                        // at once if a history load is already running.
                        await render();
                        LoadHistory();
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(window,"操作未完成："+ex.Message,"需要重试",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                    }
                    finally
                    {
                        actionBusy=false;
                        if(!window.IsDisposed)
                        {
                            cancel.Enabled=(string.Compare(Convert.ToString(r["status"]),"待处理",StringComparison.Ordinal)==0);
                            hide.Enabled=withdraw.Enabled=edit.Enabled=Convert.ToString(r["status"])!="已完成"&&Convert.ToString(r["status"])!="已取消";
                            reopen.Enabled=refresh.Enabled=Convert.ToString(r["status"])!="已取消";
                            reply.Enabled=true;
                            confirm.Enabled=true;
                        }
                    }
                };
                withdraw.Click+=async delegate(object clickSender,EventArgs clickArgs){await act("withdraw");};
                cancel.Click+=async delegate(object clickSender,EventArgs clickArgs){await act("cancel");};
                hide.Click+=async delegate(object clickSender,EventArgs clickArgs){await act("hide");};
                edit.Click+=async delegate(object clickSender,EventArgs clickArgs){await act("edit");};
                // Sends the typed text and any uploaded attachments as one feedback event through
                // the comments endpoint.
                reply.Click+=async delegate(object clickSender,EventArgs clickArgs)
                {
                    if(pendingAction=="comment"&&input.Text.Length==0) input.Text=pendingBody!=null?pendingBody:"";
                    // Needs text or at least one attachment; either one alone is enough.
                    if(input.Text.Length==0 && messageImages.Count==0){MessageBox.Show(window,"请先输入消息，或添加至少一张图片。","需要补充信息",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}

                    pendingAction="comment";
                    pendingKey="chat:"+Convert.ToString(r["task_id"]);
                    pendingBody=input.Text;
                    // Uses the same resolved phrase as the "state" action to choose the event
                    // type.
                    bool isResolved=input.Text.StartsWith("厂方确认：问题已经解决",StringComparison.Ordinal);
                    string imageJson=JsonList(messageImages);
                    // Example: two uploads with ids 7 and 9 append " [图片 2 张文件 ID：7、9]" to the
                    // message text.
                    string imageNote=messageImages.Count>0?" [图片 "+messageImages.Count+" 张文件 ID："+String.Join("、",Array.ConvertAll(messageImages.ToArray(),image=>Convert.ToString(image["id"])))+"]":"";
                    // Title: resolved text gets "客户反馈：已解决"; otherwise a completed or accepted
                    // report gets "客户补充沟通", else "客户反馈：未解决". open_related_task is true when the
                    // text is resolved or the report is completed and a technician name is
                    // present; otherwise it is false for resolved text and true for anything else.
                    // images is sent only when the list is not empty.
                    string body="{\"latest_task_id\":\""+(r.ContainsKey("recorded_event_task_id")&&r["recorded_event_task_id"]!=null&&Convert.ToString(r["recorded_event_task_id"]).Length>0?Convert.ToString(r["recorded_event_task_id"]):Convert.ToString(r["task_id"]))+"\",\"title\":\""+JsonStr(isResolved?"客户反馈：已解决":((string.Compare(Convert.ToString(r["status"]),"已完成",StringComparison.Ordinal)==0||r.ContainsKey("accepted_by_name")&&r["accepted_by_name"]!=null)?"客户补充沟通":"客户反馈：未解决"))+"\",\"event_type\":\""+(isResolved?"customer_confirmed_resolved":"feedback")+"\",\"event_message\":\""+JsonStr(input.Text+imageNote)+"\",\"context\":{\"customer_effect\":\""+(isResolved?"resolved":"not_resolved")+"\",\"before_photo\":"+(display.Text.IndexOf("现场环境侧面照片")>=0&&imageJson!="[]"?"true":"false")+"}"+(imageJson!="[]"?",\"images\":"+imageJson:"")+",\"open_related_task\":"+(((isResolved||string.Compare(Convert.ToString(r["status"]),"已完成",StringComparison.Ordinal)==0)&&r.ContainsKey("accepted_by_name")&&r["accepted_by_name"]!=null)?"true":((isResolved)?"false":"true"))+"}";

                    actionBusy=true;cancel.Enabled=confirm.Enabled=reopen.Enabled=edit.Enabled=hide.Enabled=withdraw.Enabled=refresh.Enabled=reply.Enabled=false;
                    try
                    {
                        EnsureBound();
                        await Api("PATCH","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id)+"/comments",body,true);
                        // On success the input and the pending attachments are cleared, and the
                        // report and its gallery are read again.
                        pendingAction="";pendingKey="";pendingBody="";
                        input.Text="";
                        messageImages.Clear();
                        await render();
                        await LoadReportImages(window,gallery,id,r);
                        LoadHistory();
                    }
                    catch(Exception ex){MessageBox.Show(window,"消息尚未送达："+ex.Message+"\r\n已保留刚才输入的文字，可修改后再次发送。","发送未完成",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}
                    finally
                    {
                        actionBusy=false;
                        if(!window.IsDisposed)
                        {
                            cancel.Enabled=string.Compare(Convert.ToString(r["status"]),"待处理",StringComparison.Ordinal)==0;
                            hide.Enabled=withdraw.Enabled=edit.Enabled=Convert.ToString(r["status"])!="已完成"&&Convert.ToString(r["status"])!="已取消";
                            reopen.Enabled=refresh.Enabled=Convert.ToString(r["status"])!="已取消";
                            reply.Enabled=true;
                            confirm.Enabled=true;
                        }
                    }
                };
                // Writes the resolved phrase into the input before calling act("state"), which
                // reads it to mark the feedback as resolved.
                confirm.Click+=async delegate(object clickSender,EventArgs clickArgs){if(MessageBox.Show(window,"确认后该次现场处理将关闭。仍未解决时请保持未解决。","确认恢复正常",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;input.Text="厂方确认：问题已经解决。";await act("state");};
                reopen.Click+=async delegate(object clickSender,EventArgs clickArgs){await act("reopen");};
                // Ignored while a request runs, so a refresh cannot overwrite r in the middle of
                // an action.
                refresh.Click+=delegate(object clickSender,EventArgs clickArgs){if(!actionBusy){render();LoadHistory();}};
                Button addMessageImage=new Button{Text="添加沟通附件",Width=140,Height=40};
                Button clearMessageImages=new Button{Text="清空待发附件",Width=140,Height=40};
                // Uploads each picked file in turn and adds its result to messageImages. A file
                // that is missing, larger than Int32.MaxValue bytes, refused at the privacy prompt
                // or failing to upload is skipped, and the rest continue.
                addMessageImage.Click+=async delegate(object clickSender,EventArgs clickArgs)
                {
                    using(OpenFileDialog picker=new OpenFileDialog
                    {
                        Title="选择沟通图片",
                        Filter="图片或附件(*.png;*.jpg;*.jpeg;*.gif;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.csv)|*.png;*.jpg;*.jpeg;*.gif;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.csv|所有文件(*.*)|*.*",
                        Multiselect=true
                    })
                    {
                        if(picker.ShowDialog(window)!=DialogResult.OK) return;
                        foreach(string path in picker.FileNames)
                        {
                            FileInfo f=new FileInfo(path);
                            if(!f.Exists){MessageBox.Show(window,"附件不存在："+f.Name,"无法添加附件",MessageBoxButtons.OK,MessageBoxIcon.Information);continue;}
                            if(f.Length>Int32.MaxValue){MessageBox.Show(window,"单个附件不能超过 2 GB。","无法添加附件",MessageBoxButtons.OK,MessageBoxIcon.Information);continue;}
                            // The MIME type comes only from the file extension; unknown extensions
                            // are sent as application/octet-stream.
                            string mime="application/octet-stream",name=f.Name.ToLowerInvariant();
                            if(name.EndsWith(".png")) mime="image/png";
                            else if(name.EndsWith(".jpg")||name.EndsWith(".jpeg")) mime="image/jpeg";
                            else if(name.EndsWith(".gif")) mime="image/gif";
                            else if(name.EndsWith(".webp")) mime="image/webp";
                            else if(name.EndsWith(".bmp")) mime="image/bmp";
                            else if(name.EndsWith(".pdf")) mime="application/pdf";
                            else if(name.EndsWith(".txt")) mime="text/plain";
                            else if(name.EndsWith(".doc")) mime="application/msword";
                            else if(name.EndsWith(".docx")) mime="application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                            else if(name.EndsWith(".xls")) mime="application/vnd.ms-excel";
                            else if(name.EndsWith(".xlsx")) mime="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                            else if(name.EndsWith(".csv")) mime="text/csv;charset=utf-8";
                            // Set for each file, so the window cannot close and polling pauses
                            // during the upload.
                            actionBusy=true;reply.Enabled=false;
                            try
                            {
                                EnsureBound();
                                // continue inside try still runs finally, so the buttons are
                                // re-enabled for declined files too.
                                if(!await ConfirmPrivacy(window,f, "沟通附件"))
                                    continue;
                                messageImages.Add(await UploadToLibrary(f,mime));
                            }
                            catch(Exception ex){MessageBox.Show(window,"附件未添加："+ex.Message,"需要重试",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}
                            finally{actionBusy=false;reply.Enabled=true;}
                        }
                    }
                };
                // Only the local list is emptied; files already uploaded remain on the server, as
                // the message says.
                clearMessageImages.Click+=delegate(object clickSender,EventArgs clickArgs){messageImages.Clear();MessageBox.Show(window,"已清空本次沟通附件；已保存的附件记录不会被删除。","已清空附件",MessageBoxButtons.OK,MessageBoxIcon.Information);};
                // These heights replace the ones set when the panels were created.
                bar.Height=156;
                compose.Height=280;
                bar.Controls.AddRange(new Control[]{reply,addMessageImage,clearMessageImages,confirm,reopen,refresh,edit,withdraw,cancel,hide});
                compose.Controls.Add(input);compose.Controls.Add(bar);compose.Controls.Add(hint);
                // Docking is laid out from the last-added control, so compose takes the bottom
                // edge, the gallery sits above it and the text area fills the rest.
                window.Controls.Add(display);window.Controls.Add(gallery);window.Controls.Add(compose);
                render();
                // Newline-joined image ids from the last poll; the gallery is rebuilt only when
                // this changes.
                string lastImages="";
                Timer poll=new Timer();
                poll.Interval=5000;
                bool polling=false;
                // Each tick re-reads the report; ticks are skipped while an earlier tick or a user
                // action is still running, because a request can take longer than the 5000 ms
                // interval.
                poll.Tick+=async delegate(object wSender,EventArgs e)
                {
                    if(polling||actionBusy)return;
                    polling=true;
                    try
                    {
                        EnsureBound();
                        Dictionary<string,object> latest=await Api("GET","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(id),null,true);
                        EnsureBound();
                        // Example: ids 3 and 8 give "3\n8\n"; a new attachment changes the string
                        // and triggers a gallery rebuild.
                        string imageSignature="";
                        if(latest.ContainsKey("images")&&latest["images"]!=null)
                        {
                            object[] liveImages=(object[])latest["images"];
                            foreach(Dictionary<string,object> liveImage in liveImages)
                                imageSignature+=Convert.ToString(liveImage["id"])+"\n";
                        }
                        if(window.IsDisposed) return;
                        if(imageSignature!=lastImages)
                        {
                            lastImages=imageSignature;
                            await LoadReportImages(window,gallery,id,latest);
                        }
                        if(window.IsDisposed) return;
                        // Marks the chat read whenever the server reports a technician reply, so
                        // the unread mark in the history clears while the window is open.
                        if(latest!=null&&latest.ContainsKey("customer_feedback_status")&&
                           Convert.ToString(latest["customer_feedback_status"])=="技术人员已经回复")
                        {
                            MarkChatRead(id,latest);
                        }
                    }
                    catch{}
                    finally{polling=false;}
                };
                // After the window appears, the chat is marked read and the gallery is filled from
                // r; polling starts even when the images fail to load.
                window.Shown+=async delegate(object wSender,EventArgs e)
                {
                    try
                    {
                        MarkChatRead(id,r);
                        await LoadReportImages(window,gallery,id,r);
                    }
                    catch(Exception error){MessageBox.Show(window,"未能读取图片："+error.Message,"需要重试",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}
                    poll.Start();
                };
                // Stops the timer before the window goes away and frees the gallery's images.
                window.FormClosed+=delegate(object wSender,FormClosedEventArgs e){try{poll.Stop();poll.Dispose();}catch{}DisposeReportImages(gallery);};
                // Blocks until the window closes; the outer finally then disposes it.
                window.ShowDialog(this);
            }
            finally { window.Dispose(); }
        }
        catch(Exception ex) { MessageBox.Show(this,"无法查看问题："+ex.Message,"查询失败",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Rebuilds the gallery from record's attachments: images become clickable thumbnails, other
    /// files become save buttons. Each item is handled on its own, so one failure leaves a label
    /// and the rest still load.
    /// </summary>
    async Task LoadReportImages(Form window,FlowLayoutPanel gallery,string id,Dictionary<string,object> record)
    {
        // Clears the old gallery items first, so repeated calls from polling do not add
        // duplicates.
        DisposeReportImages(gallery);
        if(record.ContainsKey("attachments"))
        {
            foreach(Dictionary<string,object> file in (System.Collections.IEnumerable)record["attachments"])
            {
                // Stops as soon as the window has closed, because the loop awaits a request for
                // each image.
                if(window.IsDisposed)return;
                if(!Convert.ToString(file["mime"]).StartsWith("image/"))
                {
                    // Non-image files are not downloaded until clicked; the button fetches the
                    // file then and passes it to SaveAttachment.
                    Button download=new Button{Text="保存附件\n"+Convert.ToString(file["filename"]),Width=180,Height=100};
                    download.Click+=async delegate{
                        // Disabled during the download so repeated clicks do not start parallel
                        // requests.
                        download.Enabled=false;
                        try{EnsureBound();Dictionary<string,object> item=await Api("GET","/api/v1/desktop-support/reports/"+id+"/files/"+Convert.ToString(file["id"]),null,true);SaveAttachment(item);}catch(Exception e){MessageBox.Show(window,"下载失败："+e.Message);}
                        finally{if(!download.IsDisposed)download.Enabled=true;}
                    };
                    gallery.Controls.Add(download);
                    continue;
                }
                try
                {
                    EnsureBound();
                    Dictionary<string,object> item=await Api("GET","/api/v1/desktop-support/reports/"+id+"/images/"+Convert.ToString(file["id"]),null,true);
                    EnsureBound();
                    if(window.IsDisposed) return;
                    // The image arrives as base64 in content and is decoded into memory.
                    using(MemoryStream stream=new MemoryStream(Convert.FromBase64String(Convert.ToString(item["content"]))))
                    using(Image fullImage=Image.FromStream(stream))
                    {
                        // Copying into a new Bitmap lets the stream and the decoded image be
                        // disposed at once; an image read with Image.FromStream needs its stream
                        // for as long as it is used.
                        PictureBox thumb=new PictureBox{Image=new Bitmap(fullImage),SizeMode=PictureBoxSizeMode.Zoom,Width=160,Height=112,Cursor=Cursors.Hand,BorderStyle=BorderStyle.FixedSingle};
                        thumb.Click+=delegate{
                            // Clicking a thumbnail opens a larger view that shows the same Image
                            // object.
                            Form view=new Form{Text="沟通图片 · "+Convert.ToString(file["filename"]),Size=new Size(1000,740),StartPosition=FormStartPosition.CenterParent};
                            try{view.Controls.Add(new PictureBox{Image=thumb.Image,Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom});view.ShowDialog(window);}finally{view.Dispose();}
                        };
                        gallery.Controls.Add(thumb);
                    }
                }
                catch(Exception error){if(!window.IsDisposed)gallery.Controls.Add(new Label{Text="图片读取失败："+error.Message,Width=220,Height=100});}
            }
            // Counts buttons and error labels too, so this label shows only when record has no
            // attachments at all.
            if(gallery.Controls.Count==0) gallery.Controls.Add(new Label{Text="暂无图片",Width=220});
        }
    }
    /// <summary>
    /// Loads page historyPageNumber of this computer's reports into the history grid and sets the
    /// paging buttons.
    /// </summary>
    async Task LoadHistory()
    {
        // Returns at once if a load is running, so callers can start it without awaiting.
        if(loadingHistory) return;
        loadingHistory=true;
        refreshHistory.Enabled=nextPage.Enabled=previousPage.Enabled=false;
        try
        {
            EnsureBound();
            historyCount.Text="正在查询…";
            Dictionary<string,object> r=await Api("GET","/api/v1/desktop-support/reports?page="+historyPageNumber,null,true);
            EnsureBound();
            // historyPages is stored for the finally block; if this request fails, the earlier
            // value is kept.
            historyPages=Convert.ToInt32(r["pages"]);
            historyGrid.Rows.Clear();
            foreach (Dictionary<string,object> item in (System.Collections.IEnumerable)r["records"])
            {
                // The last column shows "新回复" when HasUnreadChat reports an unread technician
                // message for this task, otherwise "—".
                int n=historyGrid.Rows.Add(item["title"],item["progress"],BeijingTime(item.ContainsKey("created_at")?item["created_at"]:null),item["accepted_by_name"],BeijingTime(item["accepted_at"]),item["result"],HasUnreadChat(Convert.ToString(item["task_id"]),item.ContainsKey("latest_staff_message")?Convert.ToString(item["latest_staff_message"]):"")?"新回复":"—");
                // The row Tag keeps task_id so a selected row can be opened by id.
                historyGrid.Rows[n].Tag=item["task_id"];
                historyGrid.Rows[n].Cells[0].ToolTipText="任务编号："+item["task_id"];
                // Pending rows get a brown progress text; all others use Accent.
                historyGrid.Rows[n].Cells[1].Style.ForeColor=(Convert.ToString(item["status"])=="待处理"?Color.FromArgb(146,92,0):Accent);
            }
            // Example: total 45 on page 2 of 3 shows "共 45 条 · 第 2 / 3 页".
            historyCount.Text=Convert.ToInt32(r["total"])==0?"当前电脑还没有报障记录，可从“提交问题”创建。":"共 "+r["total"]+" 条 · 第 "+historyPageNumber+" / "+historyPages+" 页";
        }
        catch(Exception ex)
        {
            // On failure the grid is emptied, so stale rows are not shown next to the error.
            historyGrid.Rows.Clear();
            historyCount.Text="未能查询："+ex.Message;
            status.Text="请检查连接及设备绑定后重试。";
        }
        finally{previousPage.Enabled=historyPageNumber>1;nextPage.Enabled=historyPageNumber<historyPages;refreshHistory.Enabled=true;loadingHistory=false;}
    }
    /// <summary>
    /// Timer handler for PollRemote; async void because event handlers cannot return a Task.
    /// </summary>
    async void PollTimerTick(object sender, EventArgs e)
    {
        await PollRemote();
    }
}
