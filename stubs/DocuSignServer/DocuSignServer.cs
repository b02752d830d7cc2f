// Stand-in for DocuSign's eSignature REST service (the /restapi/v2.1 paths that DocuSign.eSign.dll calls).
// It listens on 127.0.0.1, keeps its envelopes in memory, reads its users and accounts from data.json
// beside it, counts its requests for the rate-limit headers, and lets a signer sign or decline, as a
// person does in DocuSign's pages: POST /signing/{envelopeId}/{recipientId}/sign or /decline (body: the reason).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DocuSignServer
{
    public class DocuSignServer : IDisposable
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly object sync = new object();
        private DateTime hour;
        private int requestsThisHour;

        /// <summary>
        /// The envelopes, by envelope id, as the server holds them (with their documents).
        /// </summary>
        public Dictionary<string, JObject> Envelopes { get; } = new Dictionary<string, JObject>();

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>
        /// Starts the server on the port (0: a free one) with the users and accounts of the data file (null: data.json beside the server).
        /// </summary>
        public DocuSignServer(int port = 0, string dataFile = null)
        {
            data = Parse(File.ReadAllText(dataFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (DocuSignServer server = new DocuSignServer(args.Length > 0 ? int.Parse(args[0]) : 5080, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine($"DocuSign stand-in listening on {server.BaseUrl}/restapi");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => listener.Close();

        private static JObject Parse(string json) => JsonConvert.DeserializeObject<JObject>(json, Settings) ?? new JObject();

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 200;
            object answer;
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                DateTime thisHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
                if (thisHour != hour)
                {
                    hour = thisHour;
                    requestsThisHour = 0;
                }
                requestsThisHour++;
                int limit = (int)data["rateLimit"];
                context.Response.AddHeader("X-RateLimit-Limit", limit.ToString());
                // Remaining stops at 0, but the request is still served. DocuSign itself answers
                // 429 once the hourly limit is used up, which this stub never does.
                context.Response.AddHeader("X-RateLimit-Remaining", Math.Max(0, limit - requestsThisHour).ToString());
                context.Response.AddHeader("X-RateLimit-Reset", ((long)(hour.AddHours(1) - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
                try
                {
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    answer = Route(request, body);
                }
                catch (DocuSignError e)
                {
                    status = e.Status;
                    answer = new JObject { ["errorCode"] = e.Code, ["message"] = e.Message };
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = new JObject { ["errorCode"] = "INVALID_REQUEST_BODY", ["message"] = e.Message };
                }
            }
            byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(((JToken)answer).ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = answer is byte[] ? "application/pdf" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Route(HttpListenerRequest request, string body)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string method = request.HttpMethod;
            if (path.Length == 4 && path[0] == "signing" && method == "POST")
                return SignerAction(path[1], path[2], path[3], body);
            if (path.Length < 3 || path[0] != "restapi" || path[1] != "v2.1")
                throw new DocuSignError(404, "INVALID_REQUEST_PARAMETER", "The URL path is not known.");
            path = path.Skip(2).ToArray();
            JObject user = Authenticate(request);
            if (path.Length == 1 && path[0] == "login_information" && method == "GET")
                return LoginInformation(user);
            if (path.Length < 2 || path[0] != "accounts")
                throw new DocuSignError(404, "INVALID_REQUEST_PARAMETER", "The URL path is not known.");
            JObject account = Account(user, path[1]);
            string route = method + " " + string.Join("/", path.Skip(2).Select((p, i) => i == 1 || i == 3 && path[4] == "documents" ? "{}" : p));
            JObject envelope = path.Length > 3 ? Envelope(account, path[3]) : null;
            switch (route)
            {
                case "GET ":
                    return new JObject { ["accountIdGuid"] = account["accountId"], ["accountName"] = account["name"] };
                case "GET identity_verification":
                    return new JObject { ["identityVerification"] = account["identityVerification"] };
                case "GET signatureProviders":
                    return new JObject { ["signatureProviders"] = account["signatureProviders"] };
                case "GET envelopes":
                    return StatusChanges(account, request.QueryString["envelope_ids"], request.QueryString["include"]);
                case "POST envelopes":
                    return CreateEnvelope(account, Parse(body));
                case "GET envelopes/{}":
                    return Answer(envelope, request.QueryString["include"]);
                case "PUT envelopes/{}":
                    return Void(envelope, Parse(body));
                case "GET envelopes/{}/recipients":
                    return envelope["recipients"];
                case "GET envelopes/{}/documents":
                    return new JObject
                    {
                        ["envelopeId"] = envelope["envelopeId"],
                        ["envelopeDocuments"] = new JArray(envelope["documents"].Select(d => new JObject { ["documentId"] = d["documentId"], ["name"] = d["name"], ["type"] = "content", ["uri"] = $"/envelopes/{envelope["envelopeId"]}/documents/{d["documentId"]}" }))
                    };
                case "GET envelopes/{}/documents/{}":
                    JToken document = envelope["documents"].FirstOrDefault(d => (string)d["documentId"] == path[5]) ?? throw new DocuSignError(404, "DOCUMENT_DOES_NOT_EXIST", "The document is not in the envelope.");
                    // The stored bytes go back unchanged under application/pdf, so a text document
                    // comes back as text. DocuSign converts the documents it serves to PDF.
                    return Convert.FromBase64String((string)document["documentBase64"]);
                case "POST envelopes/{}/views/sender":
                    return new JObject { ["url"] = $"{BaseUrl}/sender?envelopeId={envelope["envelopeId"]}&send=1" };
            }
            throw new DocuSignError(404, "INVALID_REQUEST_PARAMETER", "The URL path is not known.");
        }

        /// <summary>
        /// The user of the request's credentials: the X-DocuSign-Authentication header or a bearer token.
        /// </summary>
        private JObject Authenticate(HttpListenerRequest request)
        {
            string legacy = request.Headers["X-DocuSign-Authentication"];
            string bearer = request.Headers["Authorization"];
            JObject credentials = null;
            try
            {
                credentials = legacy == null ? null : Parse(legacy);
            }
            catch (JsonException)
            {
            }
            JObject user = data["users"].Cast<JObject>().FirstOrDefault(u => credentials != null
                    ? (string)credentials["Username"] == (string)u["userName"] && (string)credentials["Password"] == (string)u["password"] && (string)credentials["IntegratorKey"] == (string)u["integratorKey"]
                    : bearer == "Bearer " + (string)u["accessToken"]);
            return user ?? throw new DocuSignError(401, "USER_AUTHENTICATION_FAILED", "One or both of Username and Password are invalid, or the access token is not valid.");
        }

        private JObject Account(JObject user, string accountId)
        {
            if (!user["accounts"].Values<string>().Contains(accountId))
                throw new DocuSignError(400, "USER_LACKS_MEMBERSHIP", "The user is not a member of the account.");
            return data["accounts"].Cast<JObject>().First(a => (string)a["accountId"] == accountId);
        }

        private JObject Envelope(JObject account, string envelopeId)
        {
            if (!Envelopes.TryGetValue(envelopeId, out JObject envelope) || (string)envelope["accountId"] != (string)account["accountId"])
                throw new DocuSignError(404, "ENVELOPE_DOES_NOT_EXIST", "The envelope does not exist.");
            return envelope;
        }

        private JObject LoginInformation(JObject user)
        {
            return new JObject
            {
                ["loginAccounts"] = new JArray(user["accounts"].Values<string>().Select(id => data["accounts"].First(a => (string)a["accountId"] == id)).Select(a => new JObject
                {
                    ["accountId"] = a["accountId"],
                    ["name"] = a["name"],
                    ["isDefault"] = (bool)a["isDefault"] ? "true" : "false",
                    ["userName"] = user["userName"],
                    ["email"] = user["userName"],
                    ["baseUrl"] = $"{BaseUrl}/restapi/v2.1/accounts/{a["accountId"]}"
                }))
            };
        }

        /// <summary>
        /// The envelope as DocuSign answers it: without its documents, and with its recipients when they are asked for.
        /// </summary>
        private static JObject Answer(JObject envelope, string include)
        {
            JObject answer = (JObject)envelope.DeepClone();
            answer.Remove("documents");
            answer.Remove("accountId");
            if (include == null || !include.Split(',').Contains("recipients"))
                answer.Remove("recipients");
            return answer;
        }

        private JObject StatusChanges(JObject account, string envelopeIds, string include)
        {
            // With no envelope_ids, every envelope of the account is listed. DocuSign asks for a
            // from_date, envelope_ids or transaction_ids and rejects a request that has none of
            // them.
            IEnumerable<JObject> found = envelopeIds == null
                ? Envelopes.Values.Where(e => (string)e["accountId"] == (string)account["accountId"])
                : envelopeIds.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Where(Envelopes.ContainsKey).Select(id => Envelope(account, id));
            JArray envelopes = new JArray(found.Select(e => Answer(e, include)));
            return new JObject { ["envelopes"] = envelopes, ["resultSetSize"] = envelopes.Count.ToString(), ["totalSetSize"] = envelopes.Count.ToString() };
        }

        private JObject CreateEnvelope(JObject account, JObject definition)
        {
            string status = (string)definition["status"] ?? "created";
            JArray documents = definition["documents"] as JArray;
            if (!(definition["recipients"] is JObject))
                definition["recipients"] = new JObject();
            JObject recipients = (JObject)definition["recipients"];
            if (!(recipients["signers"] is JArray))
                recipients["signers"] = new JArray();
            JArray signers = (JArray)recipients["signers"];
            // The templateId is never looked up. Each template role just becomes a new signer
            // numbered after those already present; for example, two roles on an empty list get
            // recipient ids 1 and 2. DocuSign instead fills in the template's own recipients whose
            // role names match.
            foreach (JObject role in (definition["templateRoles"] as JArray ?? new JArray()).Cast<JObject>())
            {
                signers.Add(new JObject { ["recipientId"] = (signers.Count + 1).ToString(), ["name"] = role["name"], ["email"] = role["email"], ["roleName"] = role["roleName"] });
            }
            JArray copies = recipients["carbonCopies"] as JArray ?? new JArray();
            // Documents must come with the request here, even with a templateId. DocuSign takes
            // them from the template, so a template send with no documents succeeds there but gets
            // ENVELOPE_HAS_NO_DOCUMENTS here.
            if (documents == null || documents.Count == 0)
                throw new DocuSignError(400, "ENVELOPE_HAS_NO_DOCUMENTS", "The envelope has no documents.");
            if (status != "created" && signers.Count + copies.Count == 0)
                throw new DocuSignError(400, "ENVELOPE_IS_INCOMPLETE", "The envelope has no recipients.");
            foreach (JObject recipient in signers.Concat(copies).Cast<JObject>())
            {
                // Every recipient takes the envelope's status at once, so with status sent all
                // signers can sign in any order. DocuSign sends by routing order and holds later
                // recipients until earlier ones finish.
                recipient["status"] = status;
            }

            string id = Guid.NewGuid().ToString();
            string now = Now();
            definition.Remove("templateRoles");
            definition["envelopeId"] = id;
            definition["accountId"] = account["accountId"];
            definition["status"] = status;
            definition["createdDateTime"] = now;
            definition["statusChangedDateTime"] = now;
            if (status == "sent")
                definition["sentDateTime"] = now;
            Envelopes[id] = definition;
            return new JObject { ["envelopeId"] = id, ["status"] = status, ["statusDateTime"] = now, ["uri"] = "/envelopes/" + id };
        }

        private JObject Void(JObject envelope, JObject update)
        {
            string status = (string)envelope["status"];
            // Only a change to voided is accepted. DocuSign also accepts a PUT with status sent to
            // send a draft envelope, which here gives a 400.
            if ((string)update["status"] != "voided")
                throw new DocuSignError(400, "INVALID_REQUEST_PARAMETER", "Only voiding an envelope is supported.");
            if (status == "completed" || status == "declined" || status == "voided")
                throw new DocuSignError(400, "ENVELOPE_CANNOT_VOID_INVALID_STATE", $"An envelope that is {status} can't be voided.");
            SetStatus(envelope, "voided");
            envelope["voidedReason"] = update["voidedReason"];
            return new JObject { ["envelopeId"] = envelope["envelopeId"] };
        }

        private static void SetStatus(JObject envelope, string status)
        {
            string now = Now();
            envelope["status"] = status;
            envelope["statusChangedDateTime"] = now;
            envelope[status + "DateTime"] = now;
        }

        /// <summary>
        /// What a signer does in DocuSign's pages: sign, or decline with a reason.
        /// </summary>
        public JObject SignerAction(string envelopeId, string recipientId, string action, string reason = "")
        {
            lock (sync)
            {
                if (!Envelopes.TryGetValue(envelopeId, out JObject envelope) || (string)envelope["status"] != "sent" && (string)envelope["status"] != "delivered")
                    throw new DocuSignError(400, "ENVELOPE_IS_NOT_OUT_FOR_SIGNING", "The envelope is not out for signing.");
                JArray signers = (JArray)envelope["recipients"]["signers"];
                JObject signer = signers.Cast<JObject>().FirstOrDefault(s => (string)s["recipientId"] == recipientId && (string)s["status"] == "sent")
                    ?? throw new DocuSignError(400, "RECIPIENT_NOT_IN_SEQUENCE", "The recipient has nothing to sign.");
                string now = Now();
                if (action == "decline")
                {
                    signer["status"] = "declined";
                    signer["declinedDateTime"] = now;
                    signer["declinedReason"] = reason;
                    SetStatus(envelope, "declined");
                }
                else if (action == "sign")
                {
                    signer["status"] = "completed";
                    signer["signedDateTime"] = now;
                    if (signers.All(s => (string)s["status"] == "completed"))
                        SetStatus(envelope, "completed");
                }
                else
                {
                    throw new DocuSignError(404, "INVALID_REQUEST_PARAMETER", "The action is sign or decline.");
                }
                return new JObject { ["envelopeId"] = envelopeId, ["status"] = envelope["status"] };
            }
        }
    }

    /// <summary>
    /// An error answer: the HTTP status and DocuSign's error code and message.
    /// </summary>
    public class DocuSignError : Exception
    {
        public int Status { get; }
        public string Code { get; }

        public DocuSignError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }
}
