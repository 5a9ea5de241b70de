/*
 * A STAND-IN for the CRM server, not the real service: the real one cannot be had here. It keeps
 * its state in memory and serves, on 127.0.0.1, the endpoints that the agent calls (under /api/v1/,
 * as the agent's code reads them) and, under /staff/, a few plain verbs for the staff's side:
 * issuing device tokens, deciding enrollment requests, accepting, answering and completing
 * reports, and requesting remote sessions. Every body and answer is JSON; a refusal answers
 * {"message": …} with its status.
 *   mono CrmStandIn.exe [port] [--engine file]
 * The port is 8765 when none is given; with --engine, the binding answer carries the file's SHA-256
 * as the remote-control engine that the device may start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace CrmStandIn {
    public static class Program {
        public static int Main(string[] args) {
            int engine = Array.IndexOf(args, "--engine");
            var server = new Server(args.Length > 0 && engine != 0 ? int.Parse(args[0]) : 8765) { EnginePath = engine >= 0 ? args[engine + 1] : null };
            server.Start();
            Console.WriteLine("CRM stand-in listening on " + server.Origin + " (staff verbs under /staff/)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>A refusal: its status and message become the answer.</summary>
    sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) { Status = status; } }

    sealed class Device { public string Id, Customer, Name, Installation; public DateTime Expires; public Dictionary<string, Dictionary<string, object>> Library = new Dictionary<string, Dictionary<string, object>>(); }

    sealed class Report {
        public Device Device; public bool Hidden;
        public Dictionary<string, object> Fields;
        public List<Dictionary<string, object>> Files = new List<Dictionary<string, object>>();
        public List<string> Log = new List<string>();
    }

    public sealed class Server : IDisposable {
        const int PageSize = 10;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();
        readonly Dictionary<string, Device> tokens = new Dictionary<string, Device>();
        readonly Dictionary<string, Dictionary<string, object>> enrollments = new Dictionary<string, Dictionary<string, object>>();
        readonly List<Report> reports = new List<Report>();
        readonly Dictionary<string, Dictionary<string, object>> sessions = new Dictionary<string, Dictionary<string, object>>();
        // Answers already given, by device and Idempotency-Key: the same key with the same body
        // gets the same answer again, and never a second record.
        readonly Dictionary<string, Tuple<string, int, object>> replies = new Dictionary<string, Tuple<string, int, object>>();
        int lastDevice, lastReport, lastFile, lastSession;
        public readonly string Origin;
        /// <summary>The remote-control engine file whose SHA-256 the binding answer carries; null for none.</summary>
        public string EnginePath;

        public Server(int port) { Origin = "http://127.0.0.1:" + port; listener.Prefixes.Add(Origin + "/"); listener.Prefixes.Add("http://localhost:" + port + "/"); }

        public void Start() {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }

        void Serve() {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                int status = 200; object answer;
                try {
                    string text; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                    var body = text.Trim() == "" ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
                    lock (gate) answer = Route(context.Request, text, body ?? new Dictionary<string, object>(), ref status);
                } catch (Refusal refusal) { status = refusal.Status; answer = new Dictionary<string, object> { { "message", refusal.Message } }; }
                catch (Exception error) { status = 400; answer = new Dictionary<string, object> { { "message", "请求无效：" + error.Message } }; }
                try {
                    byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
                    context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
                } catch (Exception) { }
            }
        }

        object Route(HttpListenerRequest request, string text, Dictionary<string, object> body, ref int status) {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
            Match m;
            if (route == "GET /api/v1/health") return new Dictionary<string, object> { { "status", "ok" }, { "service", "crm-stand-in" }, { "time", Now() } };
            if (route == "POST /api/v1/desktop-enrollment") return Enrollment(body);
            if ((m = Regex.Match(route, "^([A-Z]+) /staff/(.+)$")).Success) return Staff(m.Groups[1].Value, m.Groups[2].Value, body);
            if (!(m = Regex.Match(route, "^([A-Z]+) /api/v1/desktop-support/(.+)$")).Success) throw new Refusal(404, "没有这个接口：" + route);
            Device device;
            if (!tokens.TryGetValue(request.Headers["X-CRM-Device-Token"] ?? "", out device) || device.Expires < DateTime.UtcNow) throw new Refusal(401, "设备凭据无效或已过期");
            string key = request.Headers["Idempotency-Key"];
            if (m.Groups[1].Value == "GET" || key == null) return Device(device, m.Groups[1].Value, m.Groups[2].Value, request.QueryString["page"], body, ref status);
            Tuple<string, int, object> earlier;
            if (replies.TryGetValue(device.Id + "\n" + key, out earlier)) {
                if (earlier.Item1 != route + "\n" + text) throw new Refusal(422, "此 Idempotency-Key 已用于其他内容");
                status = earlier.Item2; return earlier.Item3;
            }
            object answer = Device(device, m.Groups[1].Value, m.Groups[2].Value, null, body, ref status);
            replies[device.Id + "\n" + key] = Tuple.Create(route + "\n" + text, status, answer);
            return answer;
        }

        /// <summary>apply, poll and ack of an enrollment request, each checked by its id and proof.</summary>
        object Enrollment(Dictionary<string, object> body) {
            string id = Text(body, "id"), action = Text(body, "action");
            Dictionary<string, object> request;
            enrollments.TryGetValue(id, out request);
            if (request != null && Text(request, "proof") != Text(body, "proof")) throw new Refusal(403, "申请凭证不符");
            if (action == "apply") {
                if (request != null) return new Dictionary<string, object> { { "state", request["state"] } };
                if (!Regex.IsMatch(Text(body, "proof"), "^[0-9a-f]{64}$") || id == "") throw new Refusal(400, "申请缺少编号或凭证");
                foreach (var name in new[] { "company", "contact", "phone", "device_name" }) if (Text(body, name).Trim() == "") throw new Refusal(422, "申请信息不完整：" + name);
                request = new Dictionary<string, object>(body); request.Remove("action"); request["state"] = "pending"; request["created_at"] = Now();
                enrollments[id] = request;
                return new Dictionary<string, object> { { "state", "pending" } };
            }
            if (request == null) throw new Refusal(404, "没有这个绑定申请");
            string state = Text(request, "state");
            if (state == "expired" || state == "acknowledged") throw new Refusal(410, "绑定申请已过期或已完成");
            if (action == "poll") {
                var answer = new Dictionary<string, object> { { "state", state } };
                if (state == "approved") answer["token"] = request["token"];
                return answer;
            }
            if (action == "ack" && state == "approved") { request["state"] = "acknowledged"; request.Remove("token"); return new Dictionary<string, object> { { "state", "acknowledged" } }; }
            throw new Refusal(400, "无法处理的申请操作：" + action);
        }

        object Device(Device device, string method, string path, string page, Dictionary<string, object> body, ref int status) {
            string route = method + " " + path;
            Match m;
            if (route == "GET binding") {
                var answer = new Dictionary<string, object> { { "customer_name", device.Customer }, { "device_name", device.Name }, { "device_id", device.Id }, { "expires_at", Time(device.Expires) } };
                if (EnginePath != null) answer["remote_engine_sha256"] = Sha256(System.IO.File.ReadAllBytes(EnginePath));
                return answer;
            }
            if (route == "POST activation") {
                string installation = Text(body, "installation_id");
                if (installation == "") throw new Refusal(422, "缺少安装编号");
                if (device.Installation != null && device.Installation != installation) throw new Refusal(409, "此凭据已在另一台电脑上使用");
                device.Installation = installation;
                return new Dictionary<string, object> { { "device_id", device.Id }, { "activated", true } };
            }
            if (route == "GET reports") {
                var visible = reports.Where(r => r.Device == device && !r.Hidden).Reverse().ToList();
                int number = Math.Max(1, Number(page));
                return new Dictionary<string, object> { { "total", visible.Count }, { "page", number }, { "pages", Math.Max(1, (visible.Count + PageSize - 1) / PageSize) }, { "records", visible.Skip((number - 1) * PageSize).Take(PageSize).Select(r => r.Fields).ToList() } };
            }
            if (route == "POST reports") { status = 201; return Submit(device, body); }
            if (route == "GET chat-inbox") return new Dictionary<string, object> { { "records", reports.Where(r => r.Device == device && !r.Hidden && r.Fields["latest_staff_message"] != null).Select(r => new Dictionary<string, object> { { "task_id", r.Fields["task_id"] }, { "title", r.Fields["title"] }, { "latest_staff_message", r.Fields["latest_staff_message"] } }).ToList() } };
            if (route == "POST library") { var file = File(body); device.Library[Text(file, "id")] = file; return Describe(file); }
            if (route == "GET remote") return new Dictionary<string, object> { { "session", sessions.Values.FirstOrDefault(s => Text(s, "device_id") == device.Id && Live(s)) } };
            if (route == "POST remote") return Remote(device, body);
            if (!(m = Regex.Match(path, @"^reports/([^/?]+)(?:/(.+))?$")).Success) throw new Refusal(404, "没有这个接口：" + route);
            Report report = Find(Uri.UnescapeDataString(m.Groups[1].Value), device);
            string part = m.Groups[2].Value;
            if (method == "GET" && part == "") return Detail(report);
            if (method == "GET" && (m = Regex.Match(part, "^(images|files)/(.+)$")).Success) {
                var file = report.Files.FirstOrDefault(f => Text(f, "id") == m.Groups[2].Value && (m.Groups[1].Value == "files" || Text(f, "mime").StartsWith("image/")));
                if (file == null) throw new Refusal(404, "没有这个附件");
                return file;
            }
            return Act(report, method + " " + part, body);
        }

        object Submit(Device device, Dictionary<string, object> body) {
            if (Text(body, "title").Trim() == "" || Text(body, "problem").Trim() == "") throw new Refusal(422, "标题和问题描述不能为空");
            var attachments = body.ContainsKey("attachments") && body["attachments"] != null ? ((System.Collections.IEnumerable)body["attachments"]).Cast<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
            if (attachments.Count > 5) throw new Refusal(413, "每个报障最多 5 个附件");
            var report = new Report { Device = device };
            report.Files.AddRange(attachments.Select(File));
            string id = "BZ-" + (++lastReport).ToString("D4", CultureInfo.InvariantCulture);
            report.Fields = new Dictionary<string, object> { { "task_id", id }, { "title", Text(body, "title") }, { "status", "待处理" }, { "progress", "已提交 · 等待接单" }, { "created_at", Now() }, { "accepted_by_name", null }, { "accepted_at", null }, { "result", null }, { "latest_staff_message", null }, { "problem", Text(body, "problem") }, { "due_date", Text(body, "due_date") }, { "client_version", Text(body, "client_version") }, { "customer_feedback_status", "等待技术人员接单" }, { "latest_completion", null } };
            reports.Add(report);
            return new Dictionary<string, object> { { "task_id", id }, { "status", "待处理" } };
        }

        /// <summary>The report as the device reads it: its description carries the conversation.</summary>
        Dictionary<string, object> Detail(Report report) {
            var detail = new Dictionary<string, object>(report.Fields);
            detail["description"] = Text(report.Fields, "problem") + string.Concat(report.Log.Select(line => "\r\n\r\n" + line));
            detail["images"] = report.Files.Where(f => Text(f, "mime").StartsWith("image/")).Select(f => new Dictionary<string, object> { { "id", f["id"] } }).ToList();
            detail["attachments"] = report.Files.Select(Describe).ToList();
            return detail;
        }

        /// <summary>The customer's actions on one report, each recorded in its conversation.</summary>
        object Act(Report report, string action, Dictionary<string, object> body) {
            string status = Text(report.Fields, "status"), latest = Text(body, "latest_task_id");
            if (latest != "" && latest != Text(report.Fields, "task_id")) throw new Refusal(409, "报障记录已更新，请刷新后重试");
            if (status == "已取消" && action != "PATCH visibility") throw new Refusal(409, "报障已取消");
            string open = report.Fields["accepted_by_name"] != null ? "处理中" : "待处理";
            switch (action) {
                case "PATCH comments":
                case "PATCH state":
                    foreach (Dictionary<string, object> image in body.ContainsKey("images") ? (System.Collections.IEnumerable)body["images"] : new object[0]) {
                        Dictionary<string, object> file;
                        if (!report.Device.Library.TryGetValue(Text(image, "id"), out file)) throw new Refusal(422, "附件不存在：" + Text(image, "id"));
                        if (!report.Files.Contains(file)) report.Files.Add(file);
                    }
                    report.Log.Add("客户 " + Clock() + "：" + Text(body, "event_message"));
                    report.Fields["customer_feedback_status"] = "等待技术人员回复";
                    if (Text(body, "event_type") == "customer_confirmed_resolved") Set(report, "已关闭", "客户确认已解决");
                    else if (status == "已完成" || status == "已关闭") Set(report, open, open);
                    break;
                case "PATCH information":
                    var item = ((System.Collections.IEnumerable)body["event_items"]).Cast<Dictionary<string, object>>().First();
                    string message = Text(item, "message");
                    if (Text(item, "title_sha256") != Sha256(Encoding.UTF8.GetBytes(message.StartsWith("【已编辑】") ? message.Substring("【已编辑】".Length) : message))) throw new Refusal(422, "标题校验不符");
                    report.Fields["title"] = message;
                    // The device edits the description it was shown, which ends with the conversation.
                    string description = Text(item, "description"), conversation = string.Concat(report.Log.Select(line => "\r\n\r\n" + line));
                    report.Fields["problem"] = description.EndsWith(conversation) ? description.Substring(0, description.Length - conversation.Length) : description;
                    report.Log.Add("客户 " + Clock() + " 编辑了问题：" + message);
                    break;
                case "PATCH visibility": report.Hidden = Convert.ToBoolean(body["hidden"]); break;
                case "POST cancellation":
                    if (status != "待处理") throw new Refusal(409, "报障已有人处理，请在沟通中说明");
                    report.Log.Add("客户 " + Clock() + " 取消：" + Text(body, "cancel_reason") + " · " + Text(body, "message"));
                    Set(report, "已取消", "客户取消");
                    break;
                case "POST reopen":
                    var context = (Dictionary<string, object>)body["context"];
                    report.Log.Add("客户 " + Clock() + " 重新打开：" + Text(context, "comment"));
                    Set(report, open, open);
                    report.Fields["customer_feedback_status"] = "等待技术人员回复";
                    break;
                case "POST withdrawal":
                    if (status == "已完成" || status == "已关闭") throw new Refusal(409, "报障已结案，不能撤回");
                    Set(report, "已撤回", "客户撤回"); report.Hidden = true;
                    break;
                default: throw new Refusal(404, "没有这个报障操作：" + action);
            }
            return new Dictionary<string, object> { { "task_id", report.Fields["task_id"] }, { "status", report.Fields["status"] } };
        }

        object Remote(Device device, Dictionary<string, object> body) {
            Dictionary<string, object> session;
            if (!sessions.TryGetValue(Text(body, "session_id"), out session) || Text(session, "device_id") != device.Id || !Live(session)) throw new Refusal(404, "没有这个远程会话");
            if (Text(body, "action") == "end") { session["state"] = "ended"; return session; }
            if (Text(body, "action") != "respond") throw new Refusal(400, "无法处理的远程操作");
            if (Text(session, "state") != "requested" || Convert.ToInt32(body["revision"]) != Convert.ToInt32(session["revision"])) throw new Refusal(409, "远程会话已变化，请刷新");
            session["state"] = Convert.ToBoolean(body["accept"]) ? "accepted" : "declined";
            session["revision"] = Convert.ToInt32(session["revision"]) + 1;
            return session;
        }

        object Staff(string method, string path, Dictionary<string, object> body) {
            Match m;
            if (method == "POST" && path == "tokens") {
                if (Text(body, "customer").Trim() == "" || Text(body, "device").Trim() == "") throw new Refusal(422, "需要 customer 和 device");
                string token = Issue(Text(body, "customer"), Text(body, "device"));
                return new Dictionary<string, object> { { "token", token }, { "device_id", tokens[token].Id }, { "expires_at", Time(tokens[token].Expires) } };
            }
            if (method == "GET" && path == "enrollments") return new Dictionary<string, object> { { "records", enrollments.Values.Select(e => e.Where(p => p.Key != "proof" && p.Key != "token").ToDictionary(p => p.Key, p => p.Value)).ToList() } };
            if (method == "POST" && (m = Regex.Match(path, "^enrollments/([^/]+)$")).Success) {
                Dictionary<string, object> request;
                if (!enrollments.TryGetValue(m.Groups[1].Value, out request)) throw new Refusal(404, "没有这个绑定申请");
                if (Text(request, "state") != "pending") throw new Refusal(409, "申请已处理：" + request["state"]);
                string decision = Text(body, "decision");
                if (decision == "approve") request["token"] = Issue(Text(request, "company"), Text(request, "device_name"));
                else if (decision != "reject" && decision != "expire") throw new Refusal(400, "decision 应为 approve、reject 或 expire");
                request["state"] = decision == "approve" ? "approved" : decision == "reject" ? "rejected" : "expired";
                return new Dictionary<string, object> { { "id", m.Groups[1].Value }, { "state", request["state"] } };
            }
            if ((m = Regex.Match(path, "^reports/([^/]+)(?:/(accept|reply|complete))?$")).Success) {
                Report report = Find(m.Groups[1].Value, null);
                string staff = Text(body, "staff") == "" ? "客服" : Text(body, "staff");
                if (method == "GET" && m.Groups[2].Value == "") { var all = Detail(report); all["log"] = report.Log; all["hidden"] = report.Hidden; return all; }
                if (method != "POST") throw new Refusal(404, "没有这个接口");
                if (Text(report.Fields, "status") == "已取消" || Text(report.Fields, "status") == "已撤回") throw new Refusal(409, "报障已" + Text(report.Fields, "status").Substring(1));
                if (m.Groups[2].Value == "accept") { report.Fields["accepted_by_name"] = staff; report.Fields["accepted_at"] = Now(); Set(report, "处理中", "处理中"); }
                else if (m.Groups[2].Value == "reply") {
                    if (Text(body, "message").Trim() == "") throw new Refusal(422, "需要 message");
                    report.Log.Add("技术人员 " + staff + " " + Clock() + "：" + Text(body, "message"));
                    if (body.ContainsKey("files")) report.Files.AddRange(((System.Collections.IEnumerable)body["files"]).Cast<Dictionary<string, object>>().Select(File));
                    report.Fields["latest_staff_message"] = Now() + " " + staff + "：" + Text(body, "message");
                    report.Fields["customer_feedback_status"] = "技术人员已经回复";
                } else if (m.Groups[2].Value == "complete") {
                    report.Fields["result"] = Text(body, "summary") == "" ? "无更进一步附注" : Text(body, "summary");
                    report.Fields["latest_completion"] = new Dictionary<string, object> { { "work_summary", report.Fields["result"] }, { "completed_at", Now() } };
                    Set(report, "已完成", "已完成");
                }
                return Detail(report);
            }
            if (method == "POST" && path == "remote") {
                Report report = Find(Text(body, "task_id"), null);
                if (sessions.Values.Any(s => Text(s, "device_id") == report.Device.Id && Live(s))) throw new Refusal(409, "这台电脑已有进行中的远程会话");
                string id = "RS-" + (++lastSession).ToString("D4", CultureInfo.InvariantCulture);
                return sessions[id] = new Dictionary<string, object> { { "id", id }, { "state", "requested" }, { "staff_name", Text(body, "staff") == "" ? "客服" : Text(body, "staff") }, { "task_id", report.Fields["task_id"] }, { "revision", 1 }, { "device_id", report.Device.Id } };
            }
            if ((m = Regex.Match(path, "^remote/([^/]+)(/connected)?$")).Success) {
                Dictionary<string, object> session;
                if (!sessions.TryGetValue(m.Groups[1].Value, out session)) throw new Refusal(404, "没有这个远程会话");
                if (method == "GET") return session;
                if (Text(session, "state") != "accepted") throw new Refusal(409, "会话状态为 " + session["state"] + "，不能标记已连接");
                session["state"] = "connected"; session["revision"] = Convert.ToInt32(session["revision"]) + 1;
                return session;
            }
            throw new Refusal(404, "没有这个员工接口：" + method + " " + path);
        }

        /// <summary>A new device for the customer, and the token that binds it.</summary>
        string Issue(string customer, string name) {
            var device = new Device { Id = "PC-" + (++lastDevice).ToString("D4", CultureInfo.InvariantCulture), Customer = customer, Name = name, Expires = DateTime.UtcNow.AddDays(365) };
            var secret = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            string token = BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant();
            tokens[token] = device;
            return token;
        }

        Report Find(string id, Device device) {
            var report = reports.FirstOrDefault(r => Text(r.Fields, "task_id") == id && (device == null || r.Device == device));
            if (report == null) throw new Refusal(404, "没有这个报障：" + id);
            return report;
        }

        /// <summary>A file the service keeps: {id, filename, mime, size, content}; the content must be Base64.</summary>
        Dictionary<string, object> File(Dictionary<string, object> sent) {
            if (Text(sent, "filename").Trim() == "") throw new Refusal(422, "附件缺少文件名");
            byte[] bytes = Convert.FromBase64String(Text(sent, "content"));
            string mime = Text(sent, "mime") == "" ? MimeMapping.GetMimeMapping(Text(sent, "filename")) : Text(sent, "mime");
            return new Dictionary<string, object> { { "id", "F" + (++lastFile).ToString(CultureInfo.InvariantCulture) }, { "filename", Text(sent, "filename") }, { "mime", mime }, { "size", bytes.Length }, { "content", Text(sent, "content") } };
        }
        static Dictionary<string, object> Describe(Dictionary<string, object> file) { return file.Where(p => p.Key != "content").ToDictionary(p => p.Key, p => p.Value); }

        static void Set(Report report, string status, string progress) { report.Fields["status"] = status; report.Fields["progress"] = status == "处理中" ? progress + " · " + report.Fields["accepted_by_name"] : progress; }
        static bool Live(Dictionary<string, object> session) { var state = Text(session, "state"); return state == "requested" || state == "accepted" || state == "connected"; }
        static string Sha256(byte[] data) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))); }
        static string Text(Dictionary<string, object> map, string name) { object value; return map.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
        static int Number(string text) { int value; return int.TryParse(text, out value) ? value : 1; }
        static string Time(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        static string Now() { return Time(DateTime.UtcNow); }
        static string Clock() { return DateTime.UtcNow.AddHours(8).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture); }
    }
}
