// The rules the jobs rest on: the encrypted draft, Api's errors and idempotency keys, Beijing time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test drives AgentForm directly: the draft saved when the form closes, how Api sets headers
/// and raises errors against a local HttpListener, and BeijingTime formatting.
/// </summary>
public class RulesTests {
    [Fact]
    public void DraftIsSavedEncryptedAndRestored() {
        Ui.Run(() => {
            string home = Ui.NewHome();
            using (var form = Ui.Form(home)) {
                Ui.Get<TextBox>(form, "problem").Text = "打印机卡纸 draft-marker";
                File.WriteAllText(Path.Combine(home, "note.txt"), "attachment-marker");
                // ReadAttachment turns the file into the dictionary that the photos list holds;
                // the form is expected to write draft.bin when it closes.
                Ui.Get<List<Dictionary<string, object>>>(form, "photos").Add(form.ReadAttachment(Path.Combine(home, "note.txt")));
                form.Close();
            }
            // Neither the problem text nor the Base64 of the attachment may appear in the raw
            // bytes, so the draft must not be stored as readable text.
            string raw = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(home, "draft.bin")));
            Assert.DoesNotContain("draft-marker", raw);
            Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("attachment-marker")), raw);
            using (var form = Ui.Form(home)) {
                Assert.Equal("打印机卡纸 draft-marker", Ui.Get<TextBox>(form, "problem").Text);
                // The reopened form must restore both the text and the attachment list, which the
                // heading reports as one attachment.
                Assert.Equal("截图与文件 · 1 / 5", Ui.Get<Label>(form, "attachmentHeading").Text);
            }
        });
    }

    [Fact]
    public void ApiDerivesOneKeyPerRequestAndRaisesTheServersStatus() {
        int port = Crm.FreePort();
        var keys = new List<string>(); var tokens = new List<string>();
        using (var listener = new HttpListener()) {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The loop runs on a pool thread and records each request's headers in arrival order
            // under a lock; after Stop, GetContext throws HttpListenerException, which ends the
            // loop.
            var server = Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    lock (keys) { keys.Add(context.Request.Headers["Idempotency-Key"]); tokens.Add(context.Request.Headers["X-CRM-Device-Token"]); }
                    // Any other path gets 200 with task_id T-1; /bad gets 422 with a message body,
                    // and /moved gets a 302 to /ok with no body.
                    string path = context.Request.Url.AbsolutePath, answer = "{\"task_id\":\"T-1\"}";
                    if (path == "/bad") { context.Response.StatusCode = 422; answer = "{\"message\":\"标题不能为空\"}"; }
                    if (path == "/moved") { context.Response.StatusCode = 302; context.Response.RedirectLocation = "/ok"; answer = ""; }
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
                }
            });
            Ui.Run(() => {
                using (var form = new AgentForm(Ui.NewHome(), true)) {
                    // Api must trim the spaces and the trailing slash, or the requests would not
                    // match the listener's prefix.
                    Ui.Get<TextBox>(form, "origin").Text = " http://127.0.0.1:" + port + "/ ";
                    Ui.Get<TextBox>(form, "token").Text = "device-token";
                    // The fourth argument decides whether X-CRM-Device-Token is sent: only the
                    // calls passing true, at indexes 0, 5 and 6, carry device-token.
                    Assert.Equal("T-1", Ui.Wait(form.Api("POST", "/ok", "{\"a\":1}", true))["task_id"]);
                    // This call has the same method, path and body as the first, so it gets the
                    // same key even though the token flag differs; a new body gets a new key, a
                    // fifth argument is used as the key, and a GET sends none.
                    Ui.Wait(form.Api("POST", "/ok", "{\"a\":1}", false));
                    Ui.Wait(form.Api("POST", "/ok", "{\"a\":2}", false));
                    Ui.Wait(form.Api("POST", "/ok", "{\"a\":2}", false, "given-key"));
                    Ui.Wait(form.Api("GET", "/ok", null, false));
                    var bad = Assert.Throws<CrmHttpException>(() => Ui.Wait(form.Api("GET", "/bad", null, true)));
                    Assert.Equal(422, bad.Status); Assert.Equal("标题不能为空", bad.Message);
                    // The 302 is not followed to /ok but raised with its status, just as the 422's
                    // message field became the exception message.
                    Assert.Equal(302, Assert.Throws<CrmHttpException>(() => Ui.Wait(form.Api("GET", "/moved", null, true))).Status);
                }
            });
            listener.Stop();
        }
        Assert.Equal(keys[0], keys[1]);
        Assert.NotEqual(keys[1], keys[2]);
        Assert.Equal("given-key", keys[3]);
        Assert.Null(keys[4]);
        Assert.Equal(new[] { "device-token", null, null, null, null, "device-token", "device-token" }, tokens.ToArray());
    }

    [Fact]
    public void BeijingTimeIsEightHoursAheadAndEmptyForNone() {
        // Adding eight hours to 20:30 UTC crosses midnight to 04:30 on the next day, formatted
        // without seconds.
        Assert.Equal("2026-10-13 04:30", AgentForm.BeijingTime("2026-10-12T20:30:00Z"));
        Assert.Equal("", AgentForm.BeijingTime(null));
    }
}
