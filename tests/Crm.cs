// The stand-in CRM for tests: started in this process on a free port, its staff verbs, and a relay
// that can fail chosen requests the way a broken network would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class Crm : IDisposable {
    static readonly HttpClient http = new HttpClient();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly CrmStandIn.Server server = new CrmStandIn.Server(FreePort());
    public string Origin { get { return server.Origin; } }
    /// <summary>The engine file whose SHA-256 the binding answer carries.</summary>
    public string Engine { set { server.EnginePath = value; } }
    public Crm() { server.Start(); }
    public void Dispose() { server.Dispose(); }

    public static int FreePort() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return port;
    }
    /// <summary>A staff verb: GET without a body, POST with one; a refusal throws with its message.</summary>
    public Dictionary<string, object> Staff(string path, object body = null) {
        var response = body == null ? http.GetAsync(Origin + "/staff/" + path).Result : http.PostAsync(Origin + "/staff/" + path, new StringContent(json.Serialize(body), Encoding.UTF8, "application/json")).Result;
        var answer = json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException((int)response.StatusCode + " " + answer["message"]);
        return answer;
    }
    /// <summary>The entry at index of a list in a staff answer.</summary>
    public static Dictionary<string, object> Item(object list, int index) { return (Dictionary<string, object>)((System.Collections.ArrayList)list)[index]; }
    public string Token(string customer, string device) { return (string)Staff("tokens", new { customer, device })["token"]; }

    /// <summary>Fills the settings page with origin and token and clicks 核对并保存绑定.</summary>
    public static void Bind(AgentForm form, string origin, string token) {
        Ui.Get<List<Button>>(form, "navButtons")[2].PerformClick();
        Ui.Get<TextBox>(form, "origin").Text = origin; Ui.Get<TextBox>(form, "token").Text = token;
        Ui.Button(form, "核对并保存绑定").PerformClick();
        Ui.Until(() => !Ui.Get<bool>(form, "busy"));
    }
}

/// <summary>
/// Passes requests on to a target. Fail names a status for a route ("POST /api/…"): below 500 the
/// relay answers it without passing the request on; from 500 up it passes it on first, so the
/// service did the work but the device never hears of it.
/// </summary>
sealed class Relay : IDisposable {
    static readonly HttpClient http = new HttpClient();
    readonly HttpListener listener = new HttpListener();
    public readonly string Origin = "http://127.0.0.1:" + Crm.FreePort();
    public Func<string, int> Fail = route => 0;

    public Relay(string target) {
        listener.Prefixes.Add(Origin + "/"); listener.Start();
        Task.Run(() => {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string body; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                int status = Fail(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                string answer = "{\"message\":\"relay failed " + status + "\"}";
                if (status == 0 || status >= 500) {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), target + context.Request.Url.PathAndQuery);
                    foreach (var name in new[] { "X-CRM-Device-Token", "Idempotency-Key" }) if (context.Request.Headers[name] != null) request.Headers.Add(name, context.Request.Headers[name]);
                    if (body != "") request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    var response = http.SendAsync(request).Result;
                    if (status == 0) { status = (int)response.StatusCode; answer = response.Content.ReadAsStringAsync().Result; }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status; context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
            }
        });
    }
    public void Dispose() { listener.Close(); }
}
