// Stand-in for the game server: HTTPS on 127.0.0.1, answering the client's scripts from its own
// in-memory cube, users and assets, with the placeholder keys the client code holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CubeServer
{
    public partial class Server
    {
        public const string DefaultCertPath = "/tmp/cube-server/cert.pem";
        static readonly string[] s_apis = { "asset", "itemget", "verifypurchase", "shop", "upload", "lod0", "lod2", "lod4", "cubemeta", "devicemeta", "remotenotificationtokenupload" };
        static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public TextWriter Log = Console.Out;
        // Test hooks: set, new registrations are told to update the client first (message and the update's page); new players' shards.
        public string UpdateMessage, UpdateUrl;
        public long StartShards = 100;
        WebApplication m_app;
        string m_url;
        readonly object m_lock = new object();

        class ServerError : Exception
        {
            public readonly int Id;
            public ServerError(int id, string message) : base(message) { Id = id; }
        }

        // The message search (Search.cs) listens too when given a port (0 = any free): SearchPort.
        public int Start(int port, string certPath, int searchPort = -1)
        {
            X509Certificate2 cert = LoadOrCreateCertificate(certPath);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert));
                if (searchPort >= 0)
                    k.Listen(IPAddress.Loopback, searchPort);
            });
            m_app = builder.Build();
            m_app.Run(c => c.Request.IsHttps ? Handle(c) : Search(c));
            m_app.StartAsync().GetAwaiter().GetResult();
            ICollection<string> addresses = m_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            m_url = addresses.First(a => a.StartsWith("https:"));
            SearchPort = addresses.Where(a => a.StartsWith("http:")).Select(a => new Uri(a).Port).FirstOrDefault();
            return new Uri(m_url).Port;
        }

        public int SearchPort { get; private set; }

        public void Stop()
        {
            if (m_app == null)
                return;
            m_app.StopAsync().GetAwaiter().GetResult();
            m_app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            m_app = null;
        }

        // The certificate (PEM) is what clients trust through SSL_CERT_FILE; its key lies beside it.
        static X509Certificate2 LoadOrCreateCertificate(string certPath)
        {
            string keyPath = Path.ChangeExtension(certPath, ".key");
            if (File.Exists(certPath) && !File.Exists(keyPath))
                throw new IOException(certPath + " is not the stand-in's certificate (no key beside it)");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(certPath)));
            using (FileStream exclusive = Exclusive(certPath + ".lock"))
            {
                if (File.Exists(certPath) && File.Exists(keyPath))
                {
                    try
                    {
                        X509Certificate2 old = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                        if (old.NotAfter > DateTime.Now.AddDays(1))
                            return old;
                    }
                    catch (CryptographicException)
                    {
                    }
                }
                using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                {
                    CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                    SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                    san.AddIpAddress(IPAddress.Loopback);
                    san.AddDnsName("localhost");
                    request.CertificateExtensions.Add(san.Build());
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
                    File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
                    File.WriteAllText(certPath, cert.ExportCertificatePem());
                }
                return X509Certificate2.CreateFromPemFile(certPath, keyPath);
            }
        }

        static FileStream Exclusive(string path)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (i < 200)
                {
                    Thread.Sleep(50);
                }
            }
        }

        async Task Handle(HttpContext context)
        {
            string script = Path.GetFileNameWithoutExtension(context.Request.Path.Value ?? string.Empty);
            IFormCollection form = !context.Request.HasFormContentType ? FormCollection.Empty
                : context.Request.ContentType.StartsWith("multipart/") ? await context.Request.ReadFormAsync() : await ReadUrlEncoded(context.Request);
            byte[] upload = null;
            IFormFile file = form.Files.GetFile("payload");
            if (file != null)
            {
                MemoryStream ms = new MemoryStream();
                await file.CopyToAsync(ms);
                upload = ms.ToArray();
            }
            byte[] reply;
            string note;
            try
            {
                Dictionary<string, object> success;
                byte[] payload = null;
                lock (m_lock)
                    success = Dispatch(script, form, upload, ref payload, out note);
                reply = Frame("success", success, payload);
            }
            catch (Exception e)
            {
                int id = e is ServerError ? ((ServerError)e).Id : 400;
                note = "error " + id + " " + e.Message;
                reply = Frame("error", new Dictionary<string, object> { { "id", id }, { "message", e.Message }, { "trace", script } }, null);
            }
            Log.WriteLine(script + ": " + note);
            context.Response.ContentType = "application/octet-stream";
            await context.Response.Body.WriteAsync(reply);
        }

        // ASP.NET's form reader refuses %00, which the client's random nonce (cn) can hold.
        static async Task<IFormCollection> ReadUrlEncoded(HttpRequest request)
        {
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            Dictionary<string, Microsoft.Extensions.Primitives.StringValues> fields = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
            foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                fields[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = WebUtility.UrlDecode(eq < 0 ? string.Empty : pair.Substring(eq + 1));
            }
            return new FormCollection(fields);
        }

        // One JSON key, then the binary payload right after its closing brace.
        static byte[] Frame(string key, Dictionary<string, object> value, byte[] payload)
        {
            byte[] header = Encoding.ASCII.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object> { { key, value } }, s_json));
            return payload == null ? header : header.Concat(payload).ToArray();
        }

        Dictionary<string, object> Dispatch(string script, IFormCollection f, byte[] upload, ref byte[] payload, out string note)
        {
            note = string.Empty;
            switch (script)
            {
                case "new_registration":
                    {
                        Unregistered(f);
                        if (UpdateMessage != null)
                        {
                            note = "update required";
                            return new Dictionary<string, object> { { "update_required", 1 }, { "message", UpdateMessage }, { "url", UpdateUrl } };
                        }
                        User u = new User { Id = (uint)m_users.Count + 1, ClientNonce = f["cn"], DeviceId = f["di"], ServerNonce = Hex(RandomNumberGenerator.GetBytes(8)), RegToken = Hex(RandomNumberGenerator.GetBytes(8)), BaseShards = StartShards };
                        m_users[u.Id] = u;
                        note = "user " + u.Id + " " + f["dd"] + " " + f["ver"];
                        return new Dictionary<string, object> { { "fu", m_url + "/facebook/login.php" }, { "sn", u.ServerNonce }, { "id", u.Id }, { "regtoken", u.RegToken } };
                    }
                case "client_registration":
                    {
                        Unregistered(f);
                        User u = m_users.Values.FirstOrDefault(x => x.RegToken == f["regtoken"]);
                        if (u == null || string.IsNullOrEmpty(f["fbtoken"]))
                            throw new ServerError(401, "unknown registration");
                        u.Guest = true;
                        // A Facebook token signs the player in as that Facebook user.
                        u.FacebookId = f["fbtoken"] == "guest" ? null : "fb" + f["fbtoken"];
                        note = "user " + u.Id + (u.FacebookId == null ? " guest" : " facebook " + f["fbtoken"]);
                        // A Facebook user seen before gets that account back (its net shards, last upload and purchase), as on a
                        // new phone. Uploads carry the phone's own shard count, for every user on it: this registration starts
                        // from the highest count the phone has reported (es raises the phone's count to it).
                        User earlier = m_users.Values.LastOrDefault(x => x != u && x.FacebookId != null && x.FacebookId == u.FacebookId);
                        if (earlier != null)
                        {
                            u.ReportedShards = Math.Max(0, m_users.Values.Where(x => x != u && x.DeviceId == u.DeviceId).Select(x => x.ReportedShards).DefaultIfEmpty().Max());
                            u.BaseShards = earlier.BaseShards + earlier.ReportedShards - u.ReportedShards;
                            u.LastSequence = earlier.LastSequence;
                            u.LastPurchaseInstance = earlier.LastPurchaseInstance;
                            note += ", account of user " + earlier.Id;
                        }
                        return new Dictionary<string, object>();
                    }
                case "test":
                    {
                        User u = Registered(f);
                        note = "user " + u.Id + " seq " + u.LastSequence;
                        string manifest = string.Join("&", s_apis.Select(a => a + ":https::registered:reg"));
                        return new Dictionary<string, object> { { "fi", u.FacebookId ?? "guest" + u.Id }, { "api", manifest }, { "seq", u.LastSequence }, { "es", u.ReportedShards }, { "poi", u.LastPurchaseInstance } };
                    }
                case "get_player_count":
                    Unregistered(f);
                    note = m_users.Count.ToString();
                    return new Dictionary<string, object> { { "user_count", m_users.Count } };
                case "get_cube_meta":
                    Registered(f);
                    note = "dimen " + Dimen;
                    return CubeMeta();
                case "get_device_meta":
                    {
                        User u = Registered(f);
                        note = "chain " + f["maxShardsInChain"] + " net " + (u.BaseShards + u.ReportedShards);
                        return new Dictionary<string, object> { { "net_shards", u.BaseShards + u.ReportedShards }, { "rd_earnt_shards", u.ReportedShards } };
                    }
                case "get_lod0":
                case "get_lod2":
                case "get_lod4":
                    Registered(f);
                    return Lod(f, ref payload, out note);
                case "get_asset":
                    {
                        Registered(f);
                        int id;
                        byte[] asset;
                        if (!int.TryParse(f["asset"], out id) || !m_assets.TryGetValue(id, out asset))
                            throw new ServerError(404, "no asset " + f["asset"]);
                        payload = EncryptAsset(Gzip(asset));
                        note = "asset " + id + " " + payload.Length + " bytes";
                        return new Dictionary<string, object>();
                    }
                case "serv":
                    note = Upload(Registered(f), upload);
                    return new Dictionary<string, object>();
                case "verify_purchase":
                    Registered(f);
                    m_receipts.Add(f["rc"]);
                    note = "receipt unpaid";
                    return new Dictionary<string, object> { { "su", "0" } };
                case "remote_notification_token_upload":
                    Registered(f);
                    note = f["NotificationToken"];
                    return new Dictionary<string, object>();
            }
            throw new ServerError(404, "no script " + script);
        }

        static void Unregistered(IFormCollection f)
        {
            if (f["username"] != "evteto" || f["password"] != "YOUR_API_PASSWORD")
                throw new ServerError(401, "bad credentials");
        }

        User Registered(IFormCollection f)
        {
            uint id;
            User u;
            if (!uint.TryParse(f["username"], out id) || !m_users.TryGetValue(id, out u) || !u.Guest || f["password"] != Hex(u.Key("PASSWORD_SALT_PLACEHOLDER")))
                throw new ServerError(401, "authentication failed");
            return u;
        }

        internal static byte[] Key(string mix)
        {
            using (HMACSHA256 h = new HMACSHA256(Encoding.ASCII.GetBytes("MASTER_KEY_PLACEHOLDER")))
                return h.ComputeHash(Encoding.ASCII.GetBytes(mix));
        }

        static string Hex(byte[] b)
        {
            return Convert.ToHexString(b).ToLowerInvariant();
        }

        static byte[] EncryptAsset(byte[] plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key("ASSET_OBFUSCATION_SALT_PLACEHOLDER");
                byte[] digest = SHA256.HashData(plain).Take(12).ToArray();
                return aes.IV.Concat(aes.EncryptCbc(plain.Concat(digest).ToArray(), aes.IV)).ToArray();
            }
        }
    }
}
