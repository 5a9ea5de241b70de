/*
 * The agent form's state, constructor and plumbing. The constructor builds the UI, restores the
 * binding, the installation id and the encrypted draft from the data folder, and outside test mode
 * starts the polling timers and the tray icon. Api is the one way to the service: JSON in and out,
 * the device token header, an Idempotency-Key for every request with a body, and no redirects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class AgentForm : Form {
    private static readonly Color Canvas = Color.FromArgb(243, 246, 249), Navy = Color.FromArgb(17, 45, 78), Primary = Color.FromArgb(0, 122, 138), Accent = Color.FromArgb(0, 150, 160), Muted = Color.FromArgb(100, 114, 128);
    private static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
    private readonly Label pageTitle = new Label(), pageHint = new Label(), status = new Label(), binding = new Label(), deviceIdentity = new Label(), attachmentHeading = new Label(), attachmentEmpty = new Label(), historyCount = new Label();
    private readonly Panel composePage = new Panel(), historyPage = new Panel(), settingsPage = new Panel();
    private readonly TextBox problem = new TextBox(), origin = new TextBox(), token = new TextBox();
    private readonly ListBox photosList = new ListBox();
    private readonly DataGridView historyGrid = new DataGridView();
    private readonly ListView history = new ListView();
    private Button annotationButton, submitButton, previousPage, nextPage, refreshHistory;
    private readonly List<Button> navButtons = new List<Button>(), buttons = new List<Button>();
    private readonly NotifyIcon tray = new NotifyIcon { Text = "星联客户服务" };
    private string home = "", installationId = "", boundToken = "", boundOrigin = "", deviceScope = "", draftScope = "", submittedPayload = "", reportId = "", dueDate = "", shownRemote = "", expectedRemoteHash = "";
    private bool busy, enrollmentBusy, remotePolling, loadingHistory;
    private int historyPageNumber = 1, historyPages = 1;
    private List<Dictionary<string, object>> photos = new List<Dictionary<string, object>>();
    private Dictionary<string, object> enrollment, currentRemote;
    private Form remoteStatus;
    private Timer remoteTimer = new Timer { Interval = 10000 }, enrollmentTimer;
    private readonly RemoteRuntime remoteRuntime = new RemoteRuntime();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// home null means the per-user data folder. test builds the form alone: no tray icon, no
    /// timers and no network at start.
    /// </summary>
    public AgentForm(string home, bool test) {
        this.home = home ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CustomerServiceAgent");
        Directory.CreateDirectory(this.home);
        BuildUi();
        // Mono does not grow the grid's rows to their padded text as AutoSizeRowsMode asks, so each row starts one line tall.
        historyGrid.RowTemplate.Height = 44;
        try {
            string saved = Path.Combine(this.home, "binding.json");
            if (File.Exists(saved)) {
                var record = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(saved, Encoding.UTF8));
                origin.Text = Convert.ToString(record["origin"]); token.Text = Decrypt(Convert.FromBase64String(Convert.ToString(record["secret"])));
            }
        } catch (Exception ex) { status.Text = "本机绑定读取失败：" + ex.Message; }
        string idPath = Path.Combine(this.home, "installation-id");
        if (!File.Exists(idPath)) AtomicWrite(idPath, Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()));
        installationId = File.ReadAllText(idPath).Trim();
        RestoreDraft();
        problem.Leave += (_, __) => SaveDraft();
        FormClosing += (_, __) => SaveDraft();
        FormClosed += (_, __) => { tray.Dispose(); remoteRuntime.Dispose(); };
        if (test) return;
        StartRemotePolling(); StartEnrollmentPolling();
        var inbox = new Timer { Interval = 30000 };
        inbox.Tick += CheckChatInbox; inbox.Start();
        FormClosed += (_, __) => inbox.Dispose();
        tray.Icon = Icon; tray.Visible = true;
        tray.MouseClick += (_, __) => OpenFromTray();
        Shown += async (_, __) => { if (token.Text.Trim() != "") await ActivateCore(); };
    }
    internal void OpenFromTray() { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }

    /// <summary>The bordered box that hosts a borderless TextBox; highlight draws the border in Accent while it has focus.</summary>
    private sealed class ServiceInput : Panel {
        private readonly TextBox box; private readonly bool highlight;
        public ServiceInput(TextBox box, bool highlight) {
            this.box = box; this.highlight = highlight;
            Dock = DockStyle.Fill; BackColor = Color.White; Padding = new Padding(10, 8, 4, 8); ResizeRedraw = true;
            Controls.Add(box);
            box.GotFocus += (_, __) => Invalidate(); box.LostFocus += (_, __) => Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var pen = new Pen(highlight && box.Focused ? Accent : Color.FromArgb(206, 214, 222))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
    /// <summary>The button UiButton makes; its flat look is set there.</summary>
    private sealed class ServiceButton : Button {
        protected override bool ShowFocusCues { get { return false; } }
    }

    private string Root() { return origin.Text.Trim().TrimEnd('/'); }

    /// <summary>
    /// Sends one request to Root()+path. A request with a body and no key gets a key derived from
    /// method, path and body, so an identical retry can never make a second record.
    /// </summary>
    internal async Task<Dictionary<string, object>> Api(string method, string path, string body, bool auth, string key = null) {
        var request = new HttpRequestMessage(new HttpMethod(method), Root() + path);
        if (auth) request.Headers.Add("X-CRM-Device-Token", token.Text.Trim());
        if (body != null) {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (key == null) using (var sha = SHA256.Create()) key = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(method + "\n" + path + "\n" + body)).Select(b => b.ToString("x2")));
        }
        if (key != null) request.Headers.Add("Idempotency-Key", key);
        using (request)
        using (var response = await http.SendAsync(request)) {
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new CrmHttpException((int)response.StatusCode, ServerMessage(text, response));
            // DeserializeObject gives arrays as object[], as the report window reads them.
            return text.Trim() == "" ? new Dictionary<string, object>() : (Dictionary<string, object>)json.DeserializeObject(text);
        }
    }
    private string ServerMessage(string text, HttpResponseMessage response) {
        try {
            var answer = json.Deserialize<Dictionary<string, object>>(text);
            foreach (var name in new[] { "message", "error" }) if (answer != null && answer.ContainsKey(name) && Convert.ToString(answer[name]) != "") return Convert.ToString(answer[name]);
        } catch (ArgumentException) { } catch (InvalidOperationException) { }
        return text.Trim() != "" && text.Length <= 200 ? text.Trim() : "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
    }

    internal void EnsureBound() {
        if (boundToken == "" || boundToken != token.Text.Trim() || boundOrigin != Root()) throw new Exception("设备绑定尚未核对，请在设备设置中核对并保存绑定");
    }

    /// <summary>
    /// While busy no button in buttons can start work; afterwards paging keeps LoadHistory's bounds
    /// and submit is usable only with a verified binding.
    /// </summary>
    private void SetBusy(bool value) {
        busy = value;
        foreach (var b in buttons) b.Enabled = !value;
        if (value) return;
        previousPage.Enabled = historyPageNumber > 1; nextPage.Enabled = historyPageNumber < historyPages;
        submitButton.Enabled = boundToken != "";
        UpdateAnnotationState();
    }
    private void Fail(string message) { status.Text = message; }
    private Task Completed() { return Task.FromResult(0); }

    private async Task Probe() {
        var answer = await Api("GET", "/api/v1/health", null, false);
        status.Text = "连接正常 · " + Root() + " · " + json.Serialize(answer);
    }

    internal static void AtomicWrite(string path, byte[] bytes) {
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    internal static byte[] Encrypt(string text) { return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser); }
    internal static string Decrypt(byte[] data) { return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser)); }

    /// <summary>UTC ISO text as "yyyy-MM-dd HH:mm" in Beijing time (UTC+8); "" for none.</summary>
    internal static string BeijingTime(object value) {
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        DateTime time;
        if (string.IsNullOrWhiteSpace(text)) return "";
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time)) return text;
        return time.AddHours(8).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
    private string JsonStr(string text) { string quoted = json.Serialize(text ?? ""); return quoted.Substring(1, quoted.Length - 2); }
    private string JsonList(List<Dictionary<string, object>> list) { return json.Serialize(list); }
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();

    // Used only by EditUnacceptedReport, which nothing reaches.
    private JavaScriptSerializer JsonSerializer { get { return json; } }
    private string Base { get { return Root(); } }
    private const string v1 = "/api/v1/desktop-support/";
    private Task Post(string url, Dictionary<string, object> body) { return Api("POST", url.Substring(Root().Length), json.Serialize(body), true); }

    // Read markers: the latest staff message seen for each task, kept under home.
    private Dictionary<string, object> readMarkers;
    private string ReadMarkersPath() { return Path.Combine(home, "chat-read.json"); }
    private Dictionary<string, object> ReadMarkers() {
        if (readMarkers == null) readMarkers = File.Exists(ReadMarkersPath()) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ReadMarkersPath(), Encoding.UTF8)) : new Dictionary<string, object>();
        return readMarkers;
    }
    internal bool HasUnreadChat(string taskId, string latestStaffMessage) {
        return !string.IsNullOrEmpty(latestStaffMessage) && (!ReadMarkers().ContainsKey(taskId) || Convert.ToString(ReadMarkers()[taskId]) != latestStaffMessage);
    }
    internal void MarkChatRead(string id, Dictionary<string, object> record) {
        ReadMarkers()[id] = record != null && record.ContainsKey("latest_staff_message") ? Convert.ToString(record["latest_staff_message"]) : "";
        AtomicWrite(ReadMarkersPath(), Encoding.UTF8.GetBytes(json.Serialize(readMarkers)));
    }
}
