// Stand-in for the tax service's fiscal server: the HTTP server on 127.0.0.1 (POST .../cmd, .../doc,
// .../pck, GET /version.txt), signature and signer checks, and the commands the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace FiscalServer
{
    /// <summary>A refusal: HTTP status and POSServerErrorCode number with its text.</summary>
    public class FiscalError : Exception
    {
        public int Code { get; }
        public int Status { get; }
        public FiscalError(int code, string message, int status = 400) : base(message) { Code = code; Status = status; }
    }

    /// <summary>The POSTerminalCall body of a command.</summary>
    public class Call
    {
        public string UID { get; set; }
        public string Command { get; set; }
        public long RegistrarNumFiscal { get; set; }
        public string NumFiscal { get; set; }
        public string NumLocal { get; set; }
        public int Type { get; set; }
        public long? OfflineSessionId { get; set; }
        public long? OfflineSeed { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public long ShiftId { get; set; }
    }

    public partial class Server : IDisposable
    {
        const string KeyPassword = "fiscalserver";
        readonly string statePath, version;
        readonly Registry registry;
        readonly ServerState state;
        readonly X509Certificate2 serverCert;
        HttpListener listener;
        Thread loop;

        public int Port { get; private set; }
        /// <summary>The app's FiscalServerUrl for this server.</summary>
        public string BaseUrl => $"http://127.0.0.1:{Port}/fs";

        static Server() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        /// <summary>port 0 picks a free port; registryPath null reads registry.json beside the program.</summary>
        public Server(int port, string stateDir, string registryPath = null, string version = "1.0.0.0")
        {
            Port = port;
            this.version = version ?? "1.0.0.0";
            Directory.CreateDirectory(stateDir);
            registry = Registry.Load(registryPath ?? Path.Combine(AppContext.BaseDirectory, "registry.json"));
            statePath = Path.Combine(stateDir, "state.json");
            state = ServerState.Load(statePath);
            string keyPath = Path.Combine(stateDir, "server.pfx");
            if (!File.Exists(keyPath))
                KeyMaker.Make(keyPath, KeyPassword, "0000000000", "Фіскальний сервер ДПС (стенд)", days: 3650);
            serverCert = X509CertificateLoader.LoadPkcs12FromFile(keyPath, KeyPassword);
        }

        public void Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Prefixes.Add($"http://localhost:{Port}/");
            listener.Start();
            loop = new Thread(Loop) { IsBackground = true, Name = "FiscalServer" };
            loop.Start();
        }

        public void Stop()
        {
            listener?.Close();
            loop?.Join(5000);
            listener = null;
        }

        public void Dispose() => Stop();

        void Loop()
        {
            HttpListener l = listener;
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { return; }
                Handle(ctx);
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            string type = "application/octet-stream";
            byte[] answer;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                lock (state)
                {
                    if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/version.txt"))
                    {
                        answer = Encoding.UTF8.GetBytes(version);
                        type = "text/plain; charset=utf-8";
                    }
                    else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/cmd"))
                    {
                        answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Command(body)));
                        type = "application/json; charset=utf-8";
                    }
                    else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/doc"))
                        answer = Document(body);
                    else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/pck"))
                    {
                        answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Package(body)));
                        type = "application/json; charset=utf-8";
                    }
                    else
                        throw new FiscalError(1, "Невідомий запит " + ctx.Request.HttpMethod + " " + path, 404);
                }
            }
            catch (Exception e)
            {
                var fe = e as FiscalError ?? new FiscalError(1, "Невідома помилка: " + e.Message);
                status = fe.Status;
                answer = Encoding.UTF8.GetBytes($"Код помилки {fe.Code}: {fe.Message}");
                type = "text/plain; charset=utf-8";
            }
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = answer.Length;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        void Save() => state.Save(statePath);

        /// <summary>Checks a CMS signature; returns the content and the signer (refused when not valid now).</summary>
        static (byte[] Content, Signer Signer) Verify(byte[] signed)
        {
            var cms = new SignedCms();
            X509Certificate2 cert;
            try
            {
                cms.Decode(signed);
                // Only the signature is checked here (CheckSignature with true skips certificate
                // chain validation), so any self-made certificate that is currently valid is
                // accepted, unlike the tax service, which checks the signer's certificate with its
                // issuing key centre.
                cms.CheckSignature(true);
                cert = cms.SignerInfos[0].Certificate;
            }
            catch (Exception e)
            {
                throw new FiscalError(2, "Помилка перевірки підпису: " + e.Message);
            }
            if (cert == null || DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter)
                throw new FiscalError(2, "Сертифікат підписувача недійсний на поточний час");
            string tin = cert.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(r => r.GetSingleElementType().Value == "2.5.4.5")
                .Select(r => r.GetSingleElementValue()).FirstOrDefault() ?? "";
            var signer = new Signer
            {
                Tin = tin.StartsWith("TINUA-") ? tin.Substring(6) : tin,
                Name = cert.GetNameInfo(X509NameType.SimpleName, false),
                IssuerId = cert.Issuer,
                Serial = cert.SerialNumber,
                SubjectKeyId = cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault()?.SubjectKeyIdentifier
            };
            return (cms.ContentInfo.Content, signer);
        }

        /// <summary>Signs content with the server's own key (CMS, content attached).</summary>
        byte[] Sign(byte[] content)
        {
            var cms = new SignedCms(new ContentInfo(content), false);
            var signer = new CmsSigner(serverCert)
            {
                IncludeOption = X509IncludeOption.EndCertOnly,
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1")
            };
            cms.ComputeSignature(signer, true);
            return cms.Encode();
        }

        /// <summary>The register, its taxpayer and the signer's cashier entry; refused when unknown or not the signer's.</summary>
        (Taxpayer Payer, RegisterInfo Register, Cashier Cashier) Authorize(long numFiscal, Signer signer)
        {
            var (payer, _, reg) = registry.FindRegister(numFiscal);
            if (reg == null)
                throw new FiscalError(4, $"ПРРО з фіскальним номером {numFiscal} не знайдено");
            Cashier cashier = registry.FindCashier(payer, numFiscal, signer.Tin)
                ?? throw new FiscalError(3, $"Підписувач ({signer.Name}, {signer.Tin}) не є касиром ПРРО {numFiscal}", 403);
            return (payer, reg, cashier);
        }

        static long RegisterNum(string text) =>
            long.TryParse(text, out long n) ? n : throw new FiscalError(4, $"ПРРО з фіскальним номером {text} не знайдено");

        /// <summary>Gives an offline-allowed register its offline session (id and seed) if it has none.</summary>
        bool EnsureOfflineSession(RegisterInfo reg, RegisterState rs)
        {
            if (!reg.Offline || rs.OfflineSessionId != null)
                return false;
            rs.OfflineSessionId = state.NextOfflineSessionId++;
            rs.OfflineSeed = RandomNumberGenerator.GetInt32(1, int.MaxValue) * 100000L + RandomNumberGenerator.GetInt32(0, 100000);
            rs.OfflineNextLocalNum = 1;
            return true;
        }

        static readonly Dictionary<int, string> DocTypeNames = new Dictionary<int, string>
        {
            [0] = "SaleGoods", [1] = "TransferFunds", [2] = "CurrencyExchange", [3] = "CashWithdrawal",
            [100] = "OpenShift", [101] = "CloseShift", [102] = "OfflineBegin", [103] = "OfflineEnd"
        };

        object Command(byte[] body)
        {
            var (content, signer) = Verify(body);
            Call call;
            try { call = JsonConvert.DeserializeObject<Call>(Encoding.UTF8.GetString(content)); }
            catch (Exception e) { throw new FiscalError(11, "Невірний запит: " + e.Message); }
            switch (call?.Command)
            {
                case "Objects":
                    return Objects(signer);
                case "TransactionsRegistrarState":
                {
                    long num = RegisterNum(call.NumFiscal);
                    var (_, reg, cashier) = Authorize(num, signer);
                    RegisterState rs = state.Register(num);
                    if (EnsureOfflineSession(reg, rs))
                        Save();
                    return new
                    {
                        shiftstate = rs.ShiftOpen ? 1 : 0,
                        shiftid = rs.ShiftId,
                        openshiftfiscalnum = rs.ShiftOpen ? rs.OpenShiftFiscalNum : null,
                        zreppresent = rs.ZRepPresent,
                        name = rs.Opener?.Name,
                        issuerid = rs.Opener?.IssuerId,
                        serial = rs.Opener?.Serial,
                        subjectkeyid = rs.Opener?.SubjectKeyId,
                        nextlocalnum = rs.NextLocalNum,
                        lastfiscalnum = rs.LastFiscalNum,
                        offlinesessionid = rs.OfflineSessionId,
                        offlineseed = rs.OfflineSeed,
                        offlinesupported = reg.Offline,
                        chiefcashier = cashier.Chief,
                        offlinenextlocalnum = rs.OfflineNextLocalNum,
                        offlinesessionduration = 0,
                        offlinesessionsmonthlyduration = 0
                    };
                }
                case "LastShiftTotals":
                {
                    long num = RegisterNum(call.NumFiscal);
                    Authorize(num, signer);
                    RegisterState rs = state.Register(num);
                    return new { shiftstate = rs.ShiftOpen ? 1 : 0, zreppresent = rs.ZRepPresent, totals = Totals(num, rs.ShiftId) };
                }
                case "Shifts":
                {
                    long num = RegisterNum(call.NumFiscal);
                    Authorize(num, signer);
                    DateTime to = call.To == DateTime.MinValue ? DateTime.MaxValue : call.To;
                    return new
                    {
                        Shifts = state.Shifts
                            .Where(s => s.Register == num && s.Opened <= to && (s.Closed ?? DateTime.MaxValue) >= call.From)
                            .Select(s => new
                            {
                                s.ShiftId, s.Opened, OpenName = s.OpenedBy?.Name, OpenIssuerId = s.OpenedBy?.IssuerId,
                                OpenSerial = s.OpenedBy?.Serial, s.Closed, CloseName = s.ClosedBy?.Name,
                                CloseIssuerId = s.ClosedBy?.IssuerId, CloseSerial = s.ClosedBy?.Serial
                            }).ToArray()
                    };
                }
                case "Documents":
                {
                    long num = RegisterNum(call.NumFiscal);
                    Authorize(num, signer);
                    return new
                    {
                        Documents = state.Documents.Where(d => d.Register == num && d.ShiftId == call.ShiftId)
                            .OrderBy(d => d.LocalNum)
                            .Select(d => new
                            {
                                d.ShiftId, NumFiscal = d.FiscalNum, DocClass = d.DocClass == 1 ? "ZRep" : "Check",
                                CheckDocType = d.DocClass == 1 ? null : DocTypeNames.GetValueOrDefault(d.DocType)
                            }).ToArray()
                    };
                }
                case "DocumentInfoByLocalNum":
                {
                    long num = RegisterNum(call.NumFiscal);
                    Authorize(num, signer);
                    StoredDocument d = state.Documents.FirstOrDefault(x => x.Register == num && x.LocalNum.ToString() == call.NumLocal)
                        ?? throw new FiscalError(16, $"Документ з локальним номером {call.NumLocal} не знайдено");
                    return new { numfiscal = d.FiscalNum, docclass = d.DocClass, checkdocumenttype = d.DocType, revoked = d.Revoked };
                }
                case "Check":
                case "ZRep":
                {
                    Authorize(call.RegistrarNumFiscal, signer);
                    int cls = call.Command == "ZRep" ? 1 : 0;
                    StoredDocument d = state.Documents.FirstOrDefault(x =>
                        x.Register == call.RegistrarNumFiscal && x.FiscalNum == call.NumFiscal && x.DocClass == cls);
                    return d == null
                        ? new { call.UID, Data = (string)null, ResultCode = "OnlineDocumentAbsent", ResultText = "Документ не знайдено" }
                        : new { call.UID, Data = Convert.ToBase64String(d.Xml), ResultCode = "Ok", ResultText = (string)null };
                }
                default:
                    throw new FiscalError(1, "Невідома команда: " + call?.Command);
            }
        }

        /// <summary>The outlets with the registers where the signer is a cashier.</summary>
        object Objects(Signer signer)
        {
            var list = new List<object>();
            foreach (Taxpayer p in registry.Taxpayers)
                foreach (Outlet o in p.Outlets)
                {
                    var regs = o.Registers.Where(r => registry.FindCashier(p, r.NumFiscal, signer.Tin) != null).ToArray();
                    if (regs.Length > 0)
                        list.Add(new
                        {
                            address = o.Address, entity = o.Entity, name = o.Name, orgname = o.OrgName, tin = o.Tin, ipn = o.Ipn,
                            transactionsregistrars = regs.Select(r => new { numfiscal = r.NumFiscal, numlocal = r.NumLocal, name = r.Name, closed = r.Closed })
                        });
                }
            return new { taxobjects = list };
        }
    }
}
