// Stand-in for the two outside servers the agent talks to, which can't be had here:
//  - the management server (the engine's NebulaUri; clients: 007 NebulaCommunication and 001 EAEngine/Http):
//    machine registration, token refresh, policy, schedules, exclusions, diagnostics upload, health,
//    the posts of results, events and command status, and file downloads (ETag, HEAD, Range);
//  - the update server (012 SiriusClient and the engine's update-server wrapper): the manifest and the package files.
// It listens on 127.0.0.1 only, keeps what it is sent and answers from that state; GET /stand-in/record lists what it received,
// POST /stand-in/jobs/<machine id> {command, data} queues a job for the machine's next sync,
// PUT /stand-in/schedules [schedules] replaces every registered machine's schedules.
// Usage: mono StandInServer.exe <port> [data folder]
// Data folder (default: StandInData beside the exe): standin.json {policy, schedules, exclusions} served to every
// registered machine and the sync's polling_interval_seconds (default 5), downloads/ (served at /downloads/), updates/<package name>/<channel>/<semver>/<package file>.
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.Machine;
using NebulaExclusions.DataContract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sirius;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class StandInServer : IDisposable
    {
        class Machine
        {
            public string Id, Uuid, AccountId;
            public JToken Policy;
            public List<Schedule> Schedules;
            public List<Exclusion> Exclusions;
            public Queue<JObject> Jobs = new Queue<JObject>();
        }

        class Grant
        {
            public Machine Machine;
            public APIToken Token;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string dataFolder;
        readonly JObject data;
        readonly object sync = new object();
        readonly Dictionary<string, Machine> machines = new Dictionary<string, Machine>();
        readonly Dictionary<string, Grant> authTokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Grant> refreshTokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Machine> uploadSlots = new Dictionary<string, Machine>();
        // One account id for each account token the registrations carry.
        readonly Dictionary<string, string> accountIds = new Dictionary<string, string>();
        readonly JObject record = new JObject();
        readonly int syncSeconds;

        public StandInServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "standin.json")));
            syncSeconds = (int?)data["polling_interval_seconds"] ?? 5;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            foreach (var kind in new[] { "registrations", "unregistrations", "refreshes", "posts", "uploads", "update_checks" })
                record[kind] = new JArray();
        }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: StandInServer.exe <port> [data folder]");
                return 2;
            }
            var folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInData");
            using (var server = new StandInServer(port, Path.GetFullPath(folder)))
            {
                server.Start();
                Console.WriteLine($"Stand-in server listening on http://127.0.0.1:{port}/ (data: {Path.GetFullPath(folder)})");
                new ManualResetEvent(false).WaitOne();
            }
            return 0;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                    }
                    catch (Exception) when (!listener.IsListening) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            var method = req.HttpMethod;
            try
            {
                if (path == "/health")
                    Json(ctx, 200, new JObject { ["status"] = "ok" });
                else if (path == "/stand-in/record" && method == "GET")
                    lock (sync) Json(ctx, 200, record);
                else if (path.StartsWith("/downloads/"))
                    ServeFile(ctx, Path.Combine(dataFolder, "downloads"), path.Substring("/downloads/".Length));
                else if (path.StartsWith("/updates/files/"))
                    ServeFile(ctx, Path.Combine(dataFolder, "updates"), path.Substring("/updates/files/".Length));
                else if (path == "/api/v1/updates/manifest" && method == "POST")
                    UpdateManifest(ctx);
                else if (path.StartsWith("/stand-in/uploads/") && method == "PUT")
                    Upload(ctx, path.Substring("/stand-in/uploads/".Length));
                else if (path == "/api/v1/machine" && method == "POST")
                    Register(ctx);
                else if (path == "/api/v1/auth/refreshmachine" && method == "GET")
                    Refresh(ctx);
                else if (path.StartsWith("/stand-in/jobs/") && method == "POST")
                    QueueJob(ctx, path.Substring("/stand-in/jobs/".Length));
                else if (path == "/stand-in/schedules" && method == "PUT")
                    ReplaceSchedules(ctx);
                else if (path.StartsWith("/api/v1/"))
                    MachineCall(ctx, path, method);
                else
                    Json(ctx, 404, new JObject { ["error"] = "not found" });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{method} {path}: {e}");
                try { Json(ctx, 500, new JObject { ["error"] = e.Message }); } catch (Exception) { }
            }
        }

        void Register(HttpListenerContext ctx)
        {
            JObject request;
            try { request = JObject.Parse(ReadText(ctx.Request)); }
            catch (JsonException) { request = null; }
            var uuid = (string)request?["uuid"];
            if (string.IsNullOrEmpty(uuid))
            {
                Json(ctx, 400, new JObject { ["error"] = "a registration needs the machine's uuid" });
                return;
            }
            RegistrationResponse response;
            lock (sync)
            {
                var id = (string)request["id"];
                var machine = machines.Values.FirstOrDefault(m => m.Id == id || m.Uuid == uuid);
                if (machine == null)
                {
                    machine = new Machine
                    {
                        Id = Guid.NewGuid().ToString(),
                        Uuid = uuid,
                        Policy = data["policy"],
                        Schedules = data["schedules"]?.ToObject<List<Schedule>>() ?? new List<Schedule>(),
                        Exclusions = data["exclusions"]?.ToObject<List<Exclusion>>() ?? new List<Exclusion>(),
                    };
                    machines[machine.Id] = machine;
                }
                var accountToken = (string)request["account_token"] ?? "";
                if (!accountIds.TryGetValue(accountToken, out machine.AccountId))
                    accountIds[accountToken] = machine.AccountId = Guid.NewGuid().ToString();
                response = new RegistrationResponse
                {
                    Tokens = Issue(machine),
                    ThisMachine = new ThisResponse { NebulaMachineId = machine.Id, MachineId = machine.Uuid, PolicyETag = (string)machine.Policy?["etag"] },
                };
                Record("registrations", machine, new JObject { ["request"] = request });
            }
            Json(ctx, 200, JObject.FromObject(response));
        }

        void Refresh(HttpListenerContext ctx)
        {
            APITokens tokens = null;
            lock (sync)
            {
                var grant = Find(refreshTokens, ctx.Request);
                if (grant != null)
                {
                    refreshTokens.Remove(grant.Token.Token);
                    tokens = Issue(grant.Machine);
                    Record("refreshes", grant.Machine, new JObject());
                }
            }
            if (tokens == null)
                Json(ctx, 401, new JObject { ["error"] = "unknown or expired refresh token" });
            else
                Json(ctx, 200, JObject.FromObject(tokens));
        }

        void MachineCall(HttpListenerContext ctx, string path, string method)
        {
            Machine machine;
            lock (sync) machine = Find(authTokens, ctx.Request)?.Machine;
            if (machine == null)
            {
                Json(ctx, 401, new JObject { ["error"] = "unknown or expired token" });
                return;
            }
            if (path == "/api/v1/machine" && method == "DELETE")
            {
                lock (sync)
                {
                    machines.Remove(machine.Id);
                    foreach (var tokens in new[] { authTokens, refreshTokens })
                        foreach (var key in tokens.Where(t => t.Value.Machine == machine).Select(t => t.Key).ToList())
                            tokens.Remove(key);
                    Record("unregistrations", machine, new JObject());
                }
                Json(ctx, 200, new JObject { ["id"] = machine.Id });
            }
            else if (method == "GET" && path == "/api/v1/machine/sync")
            {
                // The engine's sync (EAEngine Boomerang/BoomerangHandler): pending jobs, once each, the account and the etags
                // (the exclusions' etag is their hash, so it changes with them).
                JArray jobs;
                string exclusionsEtag;
                lock (sync)
                {
                    jobs = new JArray(machine.Jobs);
                    machine.Jobs.Clear();
                    exclusionsEtag = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(machine.Exclusions))));
                }
                Json(ctx, 200, new JObject
                {
                    ["id"] = machine.Id,
                    ["uuid"] = machine.Uuid,
                    ["account_id"] = machine.AccountId,
                    ["jobs"] = jobs,
                    ["polling_interval_seconds"] = syncSeconds,
                    ["policy_etag"] = machine.Policy?["etag"],
                    ["schedules"] = JArray.FromObject(machine.Schedules),
                    ["exclusions_etag"] = exclusionsEtag,
                });
            }
            else if (method == "GET" && path == "/api/v1/machine/policy")
                Json(ctx, 200, machine.Policy);
            else if (method == "GET" && path == "/api/v1/machine/schedule")
                Json(ctx, 200, JArray.FromObject(machine.Schedules));
            else if (method == "GET" && path == "/api/v1/machine/exclusions")
                Json(ctx, 200, JArray.FromObject(machine.Exclusions));
            else if (method == "GET" && path == "/api/v1/machine/diagnostics_url")
            {
                var slot = Guid.NewGuid().ToString("N");
                lock (sync) uploadSlots[slot] = machine;
                Json(ctx, 200, new JObject { ["url"] = $"http://{ctx.Request.Url.Authority}/stand-in/uploads/{slot}" });
            }
            else if (method == "POST" || method == "PUT")
            {
                var text = ReadText(ctx.Request);
                JToken body;
                try { body = JToken.Parse(text); }
                catch (JsonException) { body = text; }
                lock (sync)
                    Record("posts", machine, new JObject
                    {
                        ["method"] = method,
                        ["path"] = ctx.Request.Url.PathAndQuery,
                        ["mb_trace"] = ctx.Request.Headers["mb_trace"],
                        ["body"] = body,
                    });
                Json(ctx, 202, new JObject());
            }
            else
                Json(ctx, 404, new JObject { ["error"] = "not found" });
        }

        /// <summary>
        /// POST /stand-in/jobs/&lt;machine id&gt; {command, data}: the machine gets the job at its next sync.
        /// </summary>
        void QueueJob(HttpListenerContext ctx, string machineId)
        {
            var job = JObject.Parse(ReadText(ctx.Request));
            job["id"] = Guid.NewGuid().ToString();
            job["state"] = "Created";
            lock (sync)
            {
                if (!machines.TryGetValue(machineId, out var machine))
                {
                    Json(ctx, 404, new JObject { ["error"] = "no such machine" });
                    return;
                }
                machine.Jobs.Enqueue(job);
            }
            Json(ctx, 200, job);
        }

        // New schedules for every registered machine (their etags reach the machines at the next sync).
        void ReplaceSchedules(HttpListenerContext ctx)
        {
            var schedules = JsonConvert.DeserializeObject<List<Schedule>>(ReadText(ctx.Request));
            lock (sync)
                foreach (var machine in machines.Values)
                    machine.Schedules = schedules;
            Json(ctx, 200, new JObject { ["machines"] = machines.Count });
        }

        void Upload(HttpListenerContext ctx, string slot)
        {
            Machine machine;
            lock (sync)
            {
                if (uploadSlots.TryGetValue(slot, out machine))
                    uploadSlots.Remove(slot);
            }
            if (machine == null)
            {
                Json(ctx, 404, new JObject { ["error"] = "no such upload url" });
                return;
            }
            ContentDispositionHeaderValue disposition;
            ContentDispositionHeaderValue.TryParse(ctx.Request.Headers["Content-Disposition"] ?? "", out disposition);
            var name = Path.GetFileName(disposition?.FileName?.Trim('"') ?? "upload.bin");
            var folder = Directory.CreateDirectory(Path.Combine(dataFolder, "uploads")).FullName;
            var file = Path.Combine(folder, slot + "-" + name);
            using (var body = Body(ctx.Request))
            using (var output = File.Create(file))
                body.CopyTo(output);
            lock (sync)
                Record("uploads", machine, new JObject
                {
                    ["file_name"] = name,
                    ["content_type"] = ctx.Request.ContentType,
                    ["size"] = new FileInfo(file).Length,
                    ["saved_as"] = file,
                });
            Json(ctx, 200, new JObject());
        }

        void UpdateManifest(HttpListenerContext ctx)
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Token token=\"") || auth.Length <= "Token token=\"\"".Length)
            {
                Json(ctx, 401, new JObject { ["error"] = "an update check needs Authorization: Token token=\"...\"" });
                return;
            }
            var request = JsonConvert.DeserializeObject<UpdateRequest>(ReadText(ctx.Request));
            var baseUrl = $"http://{ctx.Request.Url.Authority}/updates/files/";
            var packages = (request.installed_packages ?? new InstalledPackage[0])
                .Select(p => new Package { Name = p.name, AvailablePackages = Available(p, baseUrl) })
                .Where(p => p.AvailablePackages.Length > 0)
                .ToArray();
            var response = new UpdateResponse
            {
                Status = "ok",
                Manifest = new Manifest { Product = request.product, Build = request.build, Semver = request.semver, Packages = packages },
            };
            lock (sync)
                Record("update_checks", null, new JObject
                {
                    ["ignore_metering"] = ctx.Request.Headers["ignore-metering"],
                    ["request"] = JObject.FromObject(request),
                    ["offered"] = new JArray(packages.SelectMany(p => p.AvailablePackages.Select(a => $"{p.Name} {a.Channel} {a.Semver}"))),
                });
            Json(ctx, 200, JObject.FromObject(response));
        }

        // Package files under updates/<name>/<channel>/<semver>/ newer than the installed semver, on the installed
        // channel (any channel when none is given), newest first.
        AvailablePackage[] Available(InstalledPackage installed, string baseUrl)
        {
            var folder = Path.Combine(dataFolder, "updates", installed.name ?? "");
            if (string.IsNullOrEmpty(installed.name) || !Directory.Exists(folder))
                return new AvailablePackage[0];
            return Directory.GetDirectories(folder)
                .Where(c => string.IsNullOrEmpty(installed.channel) || string.Equals(Path.GetFileName(c), installed.channel, StringComparison.OrdinalIgnoreCase))
                .SelectMany(Directory.GetDirectories)
                .Where(v => string.IsNullOrEmpty(installed.semver) || CompareSemver(Path.GetFileName(v), installed.semver) > 0)
                .Select(v => Directory.GetFiles(v).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault())
                .Where(f => f != null)
                .Select(f =>
                {
                    var version = Path.GetDirectoryName(f);
                    var channel = Path.GetFileName(Path.GetDirectoryName(version));
                    var bytes = File.ReadAllBytes(f);
                    var relative = string.Join("/", new[] { installed.name, channel, Path.GetFileName(version), Path.GetFileName(f) }.Select(Uri.EscapeDataString));
                    return new AvailablePackage
                    {
                        Semver = Path.GetFileName(version),
                        Channel = channel,
                        Incremental = false,
                        Md5 = Hex(MD5.Create().ComputeHash(bytes)),
                        Sha256 = Hex(SHA256.Create().ComputeHash(bytes)),
                        FileHash = new FileHash
                        {
                            Url = baseUrl + relative,
                            FileSize = (ulong)bytes.LongLength,
                            OriginalFilename = Path.GetFileName(f),
                            ContentType = ContentType(f),
                        },
                    };
                })
                .OrderByDescending(a => a.Semver, Comparer<string>.Create(CompareSemver))
                .ToArray();
        }

        // 1.2.10 > 1.2.9; a release is newer than its pre-releases (1.2.0 > 1.2.0-beta.1); build metadata is ignored.
        static int CompareSemver(string a, string b)
        {
            Func<string, string[]> split = s => s.Split('+')[0].Split(new[] { '-' }, 2);
            var x = split(a);
            var y = split(b);
            var xs = x[0].Split('.');
            var ys = y[0].Split('.');
            for (var i = 0; i < Math.Max(xs.Length, ys.Length); i++)
            {
                long xn, yn;
                long.TryParse(i < xs.Length ? xs[i] : "0", out xn);
                long.TryParse(i < ys.Length ? ys[i] : "0", out yn);
                if (xn != yn)
                    return xn.CompareTo(yn);
            }
            if (x.Length != y.Length)
                return x.Length == 1 ? 1 : -1;
            return x.Length == 1 ? 0 : string.CompareOrdinal(x[1], y[1]);
        }

        // A file from root with ETag, Content-Disposition, HEAD and single byte ranges (206, or 416 when out of range).
        void ServeFile(HttpListenerContext ctx, string root, string relative)
        {
            var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(relative)));
            var method = ctx.Request.HttpMethod;
            if (!file.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar) || !File.Exists(file) || (method != "GET" && method != "HEAD"))
            {
                Json(ctx, 404, new JObject { ["error"] = "not found" });
                return;
            }
            var info = new FileInfo(file);
            var length = info.Length;
            long start = 0, end = length - 1;
            var resp = ctx.Response;
            resp.Headers["ETag"] = $"\"{length:x}-{info.LastWriteTimeUtc.Ticks:x}\"";
            resp.Headers["Accept-Ranges"] = "bytes";
            resp.Headers["Content-Disposition"] = $"attachment; filename=\"{info.Name}\"";
            resp.ContentType = ContentType(file);
            var range = ctx.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
            {
                var parts = range.Substring("bytes=".Length).Split('-');
                long first, last;
                if (parts[0] == "" && long.TryParse(parts[1], out last))
                    start = Math.Max(0, length - last);
                else if (long.TryParse(parts[0], out first))
                {
                    start = first;
                    if (long.TryParse(parts[1], out last))
                        end = Math.Min(last, length - 1);
                }
                if (start > end)
                {
                    resp.StatusCode = 416;
                    resp.Headers["Content-Range"] = $"bytes */{length}";
                    resp.Close();
                    return;
                }
                resp.StatusCode = 206;
                resp.Headers["Content-Range"] = $"bytes {start}-{end}/{length}";
            }
            resp.ContentLength64 = end - start + 1;
            if (method == "GET")
            {
                using (var input = File.OpenRead(file))
                {
                    input.Position = start;
                    var buffer = new byte[81920];
                    for (var left = end - start + 1; left > 0;)
                    {
                        var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        resp.OutputStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            resp.Close();
        }

        APITokens Issue(Machine machine)
        {
            var tokens = new APITokens
            {
                AuthToken = new APIToken { Token = NewToken(), Expiration = DateTime.UtcNow.AddHours(1) },
                RefreshToken = new APIToken { Token = NewToken(), Expiration = DateTime.UtcNow.AddDays(30) },
            };
            authTokens[tokens.AuthToken.Token] = new Grant { Machine = machine, Token = tokens.AuthToken };
            refreshTokens[tokens.RefreshToken.Token] = new Grant { Machine = machine, Token = tokens.RefreshToken };
            return tokens;
        }

        static Grant Find(Dictionary<string, Grant> grants, HttpListenerRequest req)
        {
            var auth = req.Headers["Authorization"] ?? "";
            Grant grant;
            if (!auth.StartsWith("Bearer ") || !grants.TryGetValue(auth.Substring("Bearer ".Length).Trim(), out grant))
                return null;
            return grant.Token.IsValid() ? grant : null;
        }

        void Record(string kind, Machine machine, JObject entry)
        {
            entry.AddFirst(new JProperty("machine_id", machine?.Id));
            entry.AddFirst(new JProperty("time", DateTime.UtcNow));
            ((JArray)record[kind]).Add(entry);
        }

        static Stream Body(HttpListenerRequest req)
        {
            var encoding = req.Headers["Content-Encoding"] ?? "";
            return encoding.Equals("gzip", StringComparison.OrdinalIgnoreCase)
                ? new GZipStream(req.InputStream, CompressionMode.Decompress)
                : req.InputStream;
        }

        static string ReadText(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(Body(req), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        static void Json(HttpListenerContext ctx, int status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body?.ToString(Formatting.None) ?? "null");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static string ContentType(string file) =>
            file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream";

        static string NewToken() => Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

        static string Hex(byte[] hash) => string.Concat(hash.Select(b => b.ToString("x2")));
    }
}
