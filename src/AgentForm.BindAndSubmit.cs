/*
 * Binds this computer to a customer account, screenshots and annotates the screen, submits problem
 * reports, shows their progress and edits reports that are still pending. Every server call goes
 * through Api while SetBusy brackets the work. The bound token and device scope set in
 * ActivateCore are what later calls depend on. The submitted payload and report id are saved as a
 * draft so a submission with an unknown outcome can only be retried unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class AgentForm:Form{

/// <summary>
/// Reads the binding, reports activation, starts the remote runtime when a hash is given, then
/// stores the encrypted token in binding.json.
/// </summary>
async Task ActivateCore(){
 SetBusy(true);
 try{
  try{
   var response=await Api("GET","/api/v1/desktop-support/binding",null,true,null);
   // deviceScope joins Root() and the device id; for example, root R and id 42 give R/42.
   binding.Text=Convert.ToString(response["customer_name"]);deviceIdentity.Text=Convert.ToString(response["device_name"])+" · 已绑定";deviceScope=Root()+"/"+Convert.ToString(response["device_id"]);boundOrigin=Root();
   // A 404 from the activation call is tolerated, so binding still completes; any other status
   // fails the whole activation.
   try{var payload=new Dictionary<string,object>();payload["installation_id"]=installationId;await Api("POST","/api/v1/desktop-support/activation",json.Serialize(payload),true,null);}
   catch(CrmHttpException ex){if(ex.Status!=404)throw;}
   boundToken=token.Text.Trim();
   if(response.ContainsKey("remote_engine_sha256") && !string.IsNullOrEmpty(Convert.ToString(response["remote_engine_sha256"]))){expectedRemoteHash=Convert.ToString(response["remote_engine_sha256"]);remoteRuntime.Start(home,expectedRemoteHash);}
   var saved=new Dictionary<string,object>();saved["origin"]=boundOrigin;saved["secret"]=Convert.ToBase64String(Encrypt(token.Text.Trim()));
   AtomicWrite(Path.Combine(home,"binding.json"),Encoding.UTF8.GetBytes(json.Serialize(saved)));
   status.Text="客户与电脑绑定已核对 · 凭据有效至 "+Convert.ToString(response["expires_at"]);
  }catch(Exception ex){
   // Any failure clears boundToken, so later calls see the device as unbound; a 401 gets its own
   // rebinding message.
   boundToken="";binding.Text="客户绑定未核对 · 请检查设备设置";
   var http=ex as CrmHttpException;
   status.Text=http!=null&&http.Status==401?"设备凭据已失效，请打开绑定与设置，申请重新绑定或由客服换发凭据。":"绑定失败："+ex.Message;
  }
 }finally{SetBusy(false);}
}

async Task CaptureAndAnnotateAsync(){
 if(busy)return;
 // Records which forms are visible before hiding them, so exactly those are shown again
 // afterwards.
 var forms=Application.OpenForms.Cast<Form>().Where(f=>f.Visible).ToArray();
 SetBusy(true);
 try{
  foreach(var item in forms)item.Hide();
  // The pause and DwmFlush give hidden windows time to leave the screen; a missing DWM library or
  // entry point is ignored.
  await Task.Delay(350);
  try{DwmFlush();}catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
  // The virtual screen spans all monitors and may have a negative origin, so the copy maps
  // area.Left/Top to pixel 0,0.
  var area=SystemInformation.VirtualScreen;
  using(Bitmap source=new Bitmap(area.Width,area.Height)){
   using(Graphics graphics=Graphics.FromImage(source))graphics.CopyFromScreen(area.Left,area.Top,0,0,source.Size);
   using(var selector=new CaptureSelector(source,area)){
    // Cancelling the selector returns early; the finally block still restores the forms and clears
    // busy.
    if(selector.ShowDialog()!=DialogResult.OK)return;
    using(Bitmap region=source.Clone(selector.Selection,source.PixelFormat))
    using(var editor=new ImageAnnotator(region)){
     if(editor.ShowDialog()==DialogResult.OK){using(Bitmap annotated=editor.RenderImage())AddImage(annotated);}
    }
   }
  }
 }finally{
  foreach(var item in forms)if(!item.IsDisposed)item.Show();
  SetBusy(false);if(!IsDisposed)Activate();
 }
}

async Task SubmitClicked(){
 Dictionary<string,object> receipt=null;
 if(busy)return;
 try{
  EnsureBound();
  // An empty or whitespace description is rejected, and the length limit counts untrimmed text.
  if(problem.Text.Trim()==""||problem.Text.Length>1800)throw new Exception("请描述您遇到的问题（最多1800字）");
  if(reportId!="")throw new Exception("本次已提交，请查看进度或新建问题");
  if(MessageBox.Show(this,"确认图片和描述没有不应上传的信息，提交到已绑定客户？","提交确认",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  var body=new Dictionary<string,object>();
  body["title"]=SubmissionTitle();body["problem"]=problem.Text;body["attachments"]=photos;
  body["due_date"]=dueDate;
  // client_version is added only when there is no earlier payload or the earlier one had it, so a
  // retry serializes identically.
  if(submittedPayload==""||submittedPayload.Contains("client_version"))body["client_version"]="0.3";
  string payload=json.Serialize(body);
  // When an earlier attempt's outcome is unknown, only the identical payload may be sent again.
  if(submittedPayload!=""&&submittedPayload!=payload)throw new Exception("上次提交结果未知，请恢复原内容重试；不能更换编号重复建单");
  // The payload is saved before the request, so a crash or timeout still leaves a record of what
  // may have been sent.
  draftScope=deviceScope;submittedPayload=payload;SaveDraft();
  SetBusy(true);
  receipt=await Api("POST","/api/v1/desktop-support/reports",payload,true,null);
  reportId=Convert.ToString(receipt["task_id"]);
  if(reportId=="")throw new Exception("未取得任务编号");
  SaveDraft();
  // The id is kept in a local because the messages below run after ResetReport.
  var finished=reportId;ResetReport();status.Text="提交成功 · 任务编号："+finished+" · 可在我的报障查看进度";
  MessageBox.Show(this,"问题提交成功！\n任务编号："+finished+"\n提交页面已清空，可继续提交新的问题。","提交成功",MessageBoxButtons.OK,MessageBoxIcon.Information);
 }catch(CrmHttpException ex){
  // For these rejection statuses before any id arrives, the stored payload is cleared so edited
  // content can be submitted; other failures keep it.
  if(reportId.Length==0&&new[]{400,401,403,404,413,422,429}.Contains(ex.Status)){submittedPayload="";SaveDraft();}
  status.Text="草稿已保留："+ex.Message;
 }catch(Exception ex){status.Text="草稿已保留："+ex.Message;}
 finally{SetBusy(false);}
}

async Task LoadPageAsync(){
 ShowPage(1);await LoadHistory();
}

async Task TrackReportAsync(){
 SetBusy(true);
 try{EnsureBound();
  if(reportId=="")throw new Exception("暂无已提交任务");
  var result=await Api("GET","/api/v1/desktop-support/reports/"+Uri.EscapeDataString(reportId),null,true,null);
  MessageBox.Show(this,Convert.ToString(result["status"])+"\n"+Convert.ToString(result["result"]),"处理进度");
 }catch(Exception ex){status.Text=ex.Message;}
 finally{SetBusy(false);}
}

void EditSubmittedReport(object sender,EventArgs e){
 if(history.SelectedItems.Count==0){MessageBox.Show(this,"先在\"我的报障\"选择一条记录","客户支持");return;}
 var record=history.SelectedItems[0].Tag as Dictionary<string,object>;
 // Only records whose status is pending can be edited here.
 if(record==null||Convert.ToString(record["status"]??"")!="pending"){MessageBox.Show(this,"已处理或已结案记录请在同一闭环继续补充","客户支持");return;}
 var id=Convert.ToString(record["task_id"]??"");
 using(var dialog=new Form{Text="编辑受理中报障 "+id,Width=620,Height=445,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false}){
 var hint=new Label{Text="移除或编辑客户材料，完善必填和附件",Left=24,Top=14,Width=540};
 var name=new TextBox{Left=126,Top=48,Width=400,Text=Convert.ToString(record["client_name"]??"")};
 var text=new TextBox{Left=126,Top=86,Width=400,Height=190,Multiline=true,Text=Convert.ToString(record["content"]??"")};
 var images=new List<Dictionary<string,object>>();
 // Takes at most five dictionary attachments; a missing or non-array value yields none.
 foreach(var a in record["report_attachments"] as object[]??new object[0]){var item=a as Dictionary<string,object>;if(item!=null)images.Add(item);if(images.Count>=MaxAttachments)break;}
 var list=new ListBox{Left=126,Top=286,Width=260,Height=74};foreach(var a in images)list.Items.Add(Convert.ToString(a["filename"]??""));
 var add=new Button{Text="添加",Left=398,Top=286,Width=66,Height=28};
 var remove=new Button{Text="移除",Left=474,Top=286,Width=52,Height=28};
 var save=new Button{Text="保存修改",Left=362,Top=372,Width=76,Height=30};
 bool saving=false;string pending="",payload="";
 // The dialog cannot close while a save is in flight.
 dialog.FormClosing+=(s,args)=>{if(saving)args.Cancel=true;};
 add.Click+=delegate{
  // The count is checked after picking; a 1500-byte file is shown as 2 KB because the size is
  // rounded up.
  try{using(var picker=new OpenFileDialog{Filter=AttachmentFilter}){if(picker.ShowDialog(dialog)!=DialogResult.OK)return;if(images.Count>=MaxAttachments)throw new Exception("最多补充5个附件");var file=ReadAttachment(picker.FileName);images.Add(file);list.Items.Add(Convert.ToString(file["filename"])+" · "+Math.Ceiling(Convert.ToDouble(file["size"])/1024d)+" KB");}}catch(Exception ex){hint.Text=ex.Message;}
 };
 // images and the list share indexes, so both remove the same entry.
 remove.Click+=delegate{int i=list.SelectedIndex;if(i>=0){images.RemoveAt(i);list.Items.RemoveAt(i);}};
 save.Click+=async delegate{
  if(saving)return;
  if(text.Text.Trim()==""){hint.Text="请描述您遇到的问题";return;}
  // The key and body are fixed on the first attempt, so a retry repeats the identical request.
  if(pending==""){pending=Guid.NewGuid().ToString();payload=json.Serialize(new Dictionary<string,object>{{"title",ReportTitle(text.Text)},{"client_name",name.Text},{"content",text.Text},{"attachments",images},{"receipt_revision",record["receipt_revision"]},{"record_revision",record["revision"]}});}
  // On success saving is cleared before closing so FormClosing allows it; a status below 500
  // clears the key, while other failures keep it and lock the text and attachments.
  saving=true;name.ReadOnly=text.ReadOnly=true;save.Enabled=add.Enabled=remove.Enabled=false;try{EnsureBound();await Api("POST","/api/v1/desktop-support/reports/"+id+"/edit",payload,true,pending);MessageBox.Show(dialog,"修改已保存，原有处理记录已保留。","保存成功");saving=false;dialog.DialogResult=DialogResult.OK;}catch(CrmHttpException ex){hint.Text=ex.Message;if(ex.Status<500){pending=payload="";hint.Text+="；请关闭并重新打开后核对最新内容";}}catch(Exception ex){hint.Text="结果未知，请点击保存重试："+ex.Message;}finally{if(saving){saving=false;name.ReadOnly=text.ReadOnly=pending!="";add.Enabled=remove.Enabled=pending=="";save.Enabled=true;}}
 };
 dialog.Controls.AddRange(new Control[]{hint,new Label{Text="姓名",Left=78,Top=50,Width=40},name,new Label{Text="问题描述",Left=38,Top=86,Width=40},text,new Label{Text="添加图片",Left=60,Top=282,Width=64},list,add,remove,save});dialog.ShowDialog(this);
 }
}
}
