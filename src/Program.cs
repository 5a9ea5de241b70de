/*
 * Dispatches on the first command-line argument. Offscreen UI renders, a self-test, a history
 * check, a live submission test and an endpoint probe each run once and then exit. With no such
 * argument, the normal tray form starts under a single-instance lock. The test modes build
 * AgentForm with a unique temporary path and the true flag. The network modes read a
 * DPAPI-encrypted device token from the file named in the second argument. Any exception prints
 * its message to standard error and returns 1, and every finished path returns 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class Program {
  // The service the network modes call; AGENT_CRM_ORIGIN points them elsewhere, such as the stand-in.
  static readonly string Service = (Environment.GetEnvironmentVariable("AGENT_CRM_ORIGIN") ?? "https://crm.support.example").TrimEnd('/');
  [STAThread] public static int Main(string[] args) {
    try {
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // Render modes need args[1] as the output image path; only --render-history passes 1 to
      // SaveUiImage, and every other render mode passes 0.
      if (args.Length > 1 && (args[0] == "--render-ui" || args[0] == "--render-history" || args[0] == "--render-photos" || args[0] == "--render-files")) {
        using (AgentForm f = new AgentForm(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), true)) {
          // Creating the handle and laying out the controls lets the form draw without ever being
          // shown on screen.
          f.CreateControl(); f.PerformLayout();
          if (args[0] == "--render-photos") f.AddSyntheticPhotos();
          if (args[0] == "--render-files") f.AddSyntheticFiles();
          f.SaveUiImage(args[1], args[0] == "--render-history" ? 1 : 0);
        }
        Console.WriteLine("PASS: isolated offscreen UI rendered"); return 0;
      }
      if (args.Length > 0 && args[0]=="--selftest") {
        ImageAnnotator.SelfTest(); RemoteRuntime.SelfTest();
        // Midnight UTC must format as 08:00 on the same day, so BeijingTime must shift by eight
        // hours and format to the minute.
        if (AgentForm.BeijingTime("2026-10-12T00:00:00Z") != "2026-10-12 08:00") throw new Exception("Submission timezone failed");
        using (AgentForm f = new AgentForm(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), true)) {
          f.TestResetReport();
          f.TestPhotoDrop();
          f.TestAutomaticTitle();
          f.TestChatReadMarkers();
          f.TestFileAttachments();
        }
        byte[] enc = AgentForm.Encrypt("synthetic-test-only");
        if (AgentForm.Decrypt(enc) != "synthetic-test-only") throw new Exception("DPAPI round-trip failed");
        // A 2400 by 1600 solid-colour bitmap must compress to at most 307200 bytes, which is 300
        // KiB, or the self-test fails.
        using (Bitmap b=new Bitmap(2400,1600)) { using(Graphics g=Graphics.FromImage(b)) g.Clear(Color.Teal); if(AgentForm.CompressImage(b).Length>307200) throw new Exception("compression failed"); }
        Console.WriteLine("PASS: DPAPI CurrentUser and image compression"); return 0;
      }
      if (args.Length > 1 && args[0]=="--check-reports") {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws.
        using (HttpClient h=new HttpClient(new HttpClientHandler { AllowAutoRedirect=false })) {
          h.Timeout=TimeSpan.FromSeconds(30);
          h.DefaultRequestHeaders.Add("X-CRM-Device-Token", AgentForm.Decrypt(File.ReadAllBytes(args[1])));
          HttpResponseMessage r=h.GetAsync(Service+"/api/v1/desktop-support/reports").GetAwaiter().GetResult();
          r.EnsureSuccessStatusCode();
          var payload=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
          Console.WriteLine("PASS: cloud device history, count="+payload["total"]);
          // Each record must be a dictionary holding these three keys; any other shape throws, and
          // Main returns 1.
          foreach (Dictionary<string,object> row in (System.Collections.IEnumerable)payload["records"]) Console.WriteLine(row["task_id"]+" / "+row["progress"]+" / "+row["accepted_by_name"]);
        }
        return 0;
      }
      if (args.Length > 1 && args[0]=="--integration-test") {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string token=AgentForm.Decrypt(File.ReadAllBytes(args[1]));
        // The body carries a base64 image, about four thirds the size of its bytes, so the JSON
        // length limit is raised to 3,000,000 characters.
        var serializer=new JavaScriptSerializer { MaxJsonLength=3000000 };
        string imageBase64; using(Bitmap test=new Bitmap(800,450)) { using(Graphics g=Graphics.FromImage(test)){g.Clear(Color.White); g.DrawString("Agent test - synthetic screenshot",new Font("Arial",20),Brushes.Teal,20,50);} imageBase64=Convert.ToBase64String(AgentForm.CompressImage(test)); }
        string body=serializer.Serialize(new { title="Agent测试：本机截图报障连接验证", problem="授权测试：验证客户绑定、接单、图片持久化和重复提交。图片为程序生成的测试图。", due_date=DateTime.Now.ToString("yyyy-MM-dd"), attachments=new[]{new{filename="agent-test.jpg", content=imageBase64}} });
        using(HttpClient h=new HttpClient(new HttpClientHandler { AllowAutoRedirect=false })) {
          // The Idempotency-Key is set as a default header, so both POSTs below send the same key.
          h.Timeout=TimeSpan.FromSeconds(30); h.DefaultRequestHeaders.Add("X-CRM-Device-Token",token); h.DefaultRequestHeaders.Add("Idempotency-Key",Guid.NewGuid().ToString());
          HttpResponseMessage b=h.GetAsync(Service+"/api/v1/desktop-support/binding").GetAwaiter().GetResult(); b.EnsureSuccessStatusCode(); Console.WriteLine("BIND "+b.Content.ReadAsStringAsync().GetAwaiter().GetResult());
          string id=null;
          // The first POST stores its task_id, and the second must return that same id or the run
          // fails, because one key must map to one task.
          for(int attempt=0;attempt<2;attempt++) { // second submission proves idempotency
            HttpResponseMessage r=h.PostAsync(Service+"/api/v1/desktop-support/reports",new StringContent(body,Encoding.UTF8,"application/json")).GetAwaiter().GetResult();
            string val=r.Content.ReadAsStringAsync().GetAwaiter().GetResult(); Console.WriteLine("SUBMIT "+(int)r.StatusCode+" "+val); r.EnsureSuccessStatusCode();
            var doc=serializer.Deserialize<Dictionary<string,object>>(val); string current=Convert.ToString(doc["task_id"]); if(id!=null && id!=current) throw new Exception("Duplicate task created"); id=current;
          }
          HttpResponseMessage read=h.GetAsync(Service+"/api/v1/desktop-support/reports/"+id).GetAwaiter().GetResult(); read.EnsureSuccessStatusCode(); Console.WriteLine("READ "+read.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        return 0;
      }
      // The probe sends no token and never checks the status code, so it prints the code and body
      // for both paths even when a request fails.
      if (args.Length > 0 && args[0]=="--probe") { ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; using(HttpClient h=new HttpClient(new HttpClientHandler { AllowAutoRedirect=false })){h.Timeout=TimeSpan.FromSeconds(20);foreach(string p in new[]{"/api/v1/health","/api/v1/desktop-support/binding"}){HttpResponseMessage r=h.GetAsync(Service+p).GetAwaiter().GetResult();Console.WriteLine(p+" "+(int)r.StatusCode+" "+r.Content.ReadAsStringAsync().GetAwaiter().GetResult());}} return 0; }
      // The Global prefix makes the mutex machine-wide across sessions; created is false when
      // another process already holds it.
      bool created; using (Mutex mutex=new Mutex(true,"Global\\ValbeRo-SingleInstance",out created)) {
        if (!created) { MessageBox.Show("程序已在运行，请从系统托盘打开。","星联报障"); return 0; }
        // With --tray anywhere in the arguments, the form hides as soon as it is first shown, so
        // the program starts hidden while Application.Run keeps the message loop going.
        using (AgentForm f=new AgentForm(null, false)) { if (args.Contains("--tray")) f.Shown += delegate(object s, EventArgs e){ f.Hide(); }; Application.Run(f); }
      }
      return 0;
    } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
  }
}
