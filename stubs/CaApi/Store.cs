// Stand-in for the CA's web API: the store behind it, and a handler for each apiName that ElviZa's MainConnect and
// SubConnect send. Codes as the callers read them: "-2" unknown login or caller, "0" expired session, nothing found
// or a changed OTP, "1" done or yes.
using System.Text.Json;
using System.Text.Json.Nodes;

class Store
{
    readonly JsonObject data;
    readonly CertificateAuthority ca = new CertificateAuthority();
    readonly string port;
    int nextId = 1;

    public Store(string dataFile, string port)
    {
        data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        foreach (string list in new[] { "certs", "errors", "messages", "logs", "macs", "links", "clientGens", "attachments" })
            data[list] = new JsonArray();
        this.port = port;
    }

    public string Authorization => (string)data["authorization"];

    JsonArray List(string name) => data[name].AsArray();

    IEnumerable<JsonObject> Where(string list, Func<JsonObject, bool> match) => List(list).Select(n => n.AsObject()).Where(match).ToList();

    JsonObject Find(string list, string key, string value) => value == null ? null : Where(list, o => S(o, key) == value).FirstOrDefault();

    // A value of a posted or stored object; names are matched without regard to case, as the callers vary them.
    static string S(JsonNode node, params string[] keys)
    {
        foreach (var pair in node.AsObject())
            if (keys.Any(k => string.Equals(k, pair.Key, StringComparison.OrdinalIgnoreCase)) && pair.Value != null)
                return pair.Value.GetValueKind() == JsonValueKind.String ? (string)pair.Value : pair.Value.ToJsonString();
        return null;
    }

    static string Json(object value) => value is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(value);

    static JsonArray Array(IEnumerable<JsonObject> items) => new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray());

    string NewId(string prefix) => prefix + (nextId++).ToString("D5");

    // null when the login's session is valid, else the code to answer.
    string CheckLogin(JsonNode body, out JsonObject login)
    {
        login = Find("logins", "token", S(body, "token"));
        if (login == null) return "-2";
        return (bool)login["expired"] ? "0" : null;
    }

    JsonObject Cert(JsonNode body) => Find("certs", "serial", S(body, "serialNumber", "serial")?.ToUpperInvariant());

    JsonObject Request(JsonNode body) => Find("requests", "requestId", S(body, "requestId"));

    // An OTP must match the request's: null when it does, else "0".
    string CheckOtp(JsonNode body, JsonObject request) => request != null && S(request, "otp") == S(body, "otp") ? null : "0";

    public string TmsStatus(string tokenId) => S(Find("tokens", "serial", tokenId) ?? new JsonObject(), "tms") == "active" ? "1" : "0";

    public string Handle(string apiName, JsonNode body)
    {
        JsonObject login, request, cert, error;
        string code;
        switch (apiName)
        {
            case "getlistrequestbyuser":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Json(Array(Where("requests", r => S(r, "agent") == S(body, "userid"))));
            case "getcerttorequesterror":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Json(Array(Where("errors", e => S(e, "status") != "2" && S(e, "taxCode") == S(body, "userid") && S(e, "tokenSerial") == S(body, "requestid"))));
            case "getlisterrorapprovebyuser":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Json(Array(Where("requests", r => S(r, "agent") == S(body, "userid")
                    && Where("errors", e => S(e, "requestId") == S(r, "requestId") && S(e, "status") != "2").Any())));
            case "GetRequestStatus":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return S(Request(body) ?? new JsonObject { ["status"] = "-1" }, "status");
            case "revokecert":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Revoke(Cert(body));
            case "revokecertclient":
                cert = Cert(body);
                if ((code = CheckOtp(body, Request(body))) != null) return code;
                return cert != null && S(cert, "requestId") == S(body, "requestid") ? Revoke(cert) : "-1";
            case "createcert":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Enroll(body, "pkcs10");
            case "CreateCertOnAppClient":
                return Request(body) == null ? "0" : Enroll(body, "pkcs10");
            case "getcertenrollment":
            case "getcertenrollmentclient":
                if (apiName == "getcertenrollment" && (code = CheckLogin(body, out login)) != null) return code;
                if (apiName == "getcertenrollmentclient" && (code = CheckOtp(body, Request(body))) != null) return code;
                var message = Find("messages", "messageId", S(body, "messageRefId", "messageId"));
                if (message == null || S(message, "requestId") != S(body, "requestId")) return Json(new { token = "3" });
                return Json(new { token = S(Find("certs", "serial", S(message, "serial")), "pkcs7") });
            case "gettokenversion":
                return S(Find("tokens", "serial", S(body, "tokenSerial")) ?? new JsonObject { ["version"] = "0" }, "version");
            case "chechexiststoken":
            case "chechexiststokenclient":
                if (apiName == "chechexiststoken" && (code = CheckLogin(body, out login)) != null) return code;
                if (apiName == "chechexiststokenclient" && (code = CheckOtp(body, Request(body))) != null) return code;
                cert = Cert(body);
                return cert != null && S(cert, "tokenSerial") == S(body, "tokenSerial") && S(cert, "taxCode") == S(body, "taxCode") && S(cert, "revoked") != "true" ? "1" : "-1";
            case "UpdateCerType":
                if ((code = CheckLogin(body, out login)) != null) return code;
                login["usr_name"] = S(body, "usr_name");
                login["genType"] = S(body, "usr_ParNodID");
                return "1";
            case "deleteerror":
            case "deleteerrorV2":
                var removed = Where("errors", e => S(e, "requestId") == S(body, "requestId", "pRequetId")
                    && (apiName == "deleteerrorV2" || S(e, "uniqueid") == S(body, "uniqueid", "pUniqueid")));
                foreach (var e in removed) List("errors").Remove(e);
                return removed.Count().ToString();
            case "UpdateErrorAprroveStatus":
            case "updateerrorstatus":
                error = Find("errors", "uniqueid", S(body, "uniqueid", "pUniqueid"));
                if (error == null || S(error, "requestId") != S(body, "requestId", "pRequetId")) return "-1";
                error["status"] = apiName == "UpdateErrorAprroveStatus" ? "2" : "1";
                return "1";
            case "UpdateCertImported":
                cert = Cert(body);
                if (cert == null) return "-1";
                cert["imported"] = "true";
                return "1";
            case "CheckOTP":
                return Find("requests", "otp", S(body, "checker", "otp")) != null ? "1" : "0";
            case "CreateClientGenData":
                if ((code = CheckLogin(body, out login)) != null) return code;
                var gen = body.DeepClone().AsObject();
                gen["id"] = NewId("CG");
                gen["user_id"] = S(login, "user_id");
                List("clientGens").Add(gen);
                return (string)gen["id"];
            case "enrollerrorcert":
            case "enrollerrorcertclient":
            case "GetErrorCertEnrollmentByAppExtend":
                if (apiName == "enrollerrorcert" && (code = CheckLogin(body, out login)) != null) return code;
                if (apiName == "enrollerrorcertclient" && (code = CheckOtp(body, Request(body))) != null) return code;
                error = apiName == "GetErrorCertEnrollmentByAppExtend"
                    ? Where("errors", e => S(e, "tokenSerial") == S(body, "tokenId") && S(e, "status") != "2").FirstOrDefault()
                    : Find("errors", "uniqueid", S(body, "uniqueid"));
                if (error == null || (apiName != "GetErrorCertEnrollmentByAppExtend" && S(error, "requestId") != S(body, "requestId"))) return "";
                return S(Find("certs", "serial", S(error, "serial")), "pkcs7");
            case "enrollerrorcertwithnewAPI":
            case "enrollerrorcertwithnewAPIClient":
                if (apiName == "enrollerrorcertwithnewAPI" && (code = CheckLogin(body, out login)) != null) return code;
                if (apiName == "enrollerrorcertwithnewAPIClient" && (code = CheckOtp(body, Request(body))) != null) return code;
                error = Find("errors", "uniqueid", S(body, "uniqueid", "certuniqueid"));
                if (error == null || S(error, "requestId") != S(body, "requestId")
                    || (S(body, "strTokenSerial", "tokenID") is string token && token != S(error, "tokenSerial"))) return "";
                cert = Find("certs", "serial", S(error, "serial"));
                return Json(new { PKCS7 = S(cert, "pkcs7"), CERTIFICATE = S(cert, "der") });
            case "GetTaxCodeBySerialNumber":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return S(Cert(body) ?? new JsonObject { ["taxCode"] = "" }, "taxCode");
            case "CheckCertRevoker":
            case "CheckCertRevokerAppClient":
                if (apiName == "CheckCertRevoker" && (code = CheckLogin(body, out login)) != null) return code;
                cert = Cert(body);
                return cert == null ? "" : S(cert, "revoked") == "true" ? "1" : "-1";
            case "CheckFirstTimeExport":
                cert = Cert(body);
                if (cert == null) return "-1";
                if (S(cert, "exported") == "true") return "0";
                cert["exported"] = "true";
                return "1";
            case "GetCertificationInfomation":
            case "GetCertificationInfomationV2":
            case "GetCertificationInfomationnoAuthentication":
                if (apiName != "GetCertificationInfomationnoAuthentication" && (code = CheckLogin(body, out login)) != null) return code;
                string taxCode = S(body, "taxCode_IdNum", "taxCode"), serial = S(body, "serialNumber", "serial");
                return Json(new JsonArray(Where("certs", c => S(c, "taxCode") == taxCode && (string.IsNullOrEmpty(serial) || S(c, "serial") == serial.ToUpperInvariant()))
                    .Select(c => (JsonNode)CertInfomation(c)).ToArray()));
            case "CreateCertAPINew":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Request(body) == null ? "0" : Issue(Request(body), S(body, "pkcs10"), S(body, "tokensN"));
            case "CreateCertClientAPINew":
                if (S(body, "token", "action") != (string)data["clientAppCode"]) return "-2";
                return Request(body) == null ? "0" : Issue(Request(body), S(body, "pkcs10"), S(body, "usN", "tokenid"));
            case "AddLogGenCertError":
                if (S(body, "userId") != null && Find("logins", "user_id", S(body, "userId")) == null) return "-2";
                if (S(body, "otp") is string otp && otp != "" && (code = CheckOtp(body, Request(body))) != null) return code;
                var log = body.DeepClone().AsObject();
                log["time"] = Now();
                List("logs").Add(log);
                return "1";
            case "GetTimeNow":
                return Now();
            case "CheckSerialNumberOnTMS":
                if (S(body, "userId") != null && Find("logins", "user_id", S(body, "userId")) == null) return "-2";
                return TmsStatus(S(body, "serialnumber"));
            case "GetlinkAppClient":
                if ((code = CheckLogin(body, out login)) != null) return code;
                request = Find("requests", "otp", S(body, "otp"));
                if (request == null || S(request, "taxCode") != S(body, "mst")) return "";
                string link = $"http://127.0.0.1:{port}/client/{S(request, "requestId")}/{S(body, "otp")}";
                List("links").Add(new JsonObject { ["otp"] = S(body, "otp"), ["taxCode"] = S(body, "mst"), ["link"] = link });
                return link;
            case "GetexistURL":
                return S(Find("links", "otp", S(body, "checker")) ?? new JsonObject { ["link"] = "" }, "link");
            case "DeleteURLPath":
                var links = Where("links", l => S(l, "otp") == S(body, "otp") && S(l, "taxCode") == S(body, "mst", "taxcode"));
                foreach (var l in links) List("links").Remove(l);
                return links.Any() ? "1" : "0";
            case "GetlistMacbyuserID":
                if ((code = CheckLogin(body, out login)) != null) return code;
                return Json(Array(Where("macs", m => S(m, "user_id") == S(body, "_userID"))));
            case "AddMACbyuserid":
                if ((code = CheckLogin(body, out login)) != null) return code;
                var macs = Where("macs", m => S(m, "user_id") == S(body, "userid"));
                if (macs.Any(m => S(m, "USR_MAC") == S(body, "mac"))) return "2";
                if (macs.Count() >= (int)login["macLimit"]) return "3";
                List("macs").Add(new JsonObject { ["user_id"] = S(body, "userid"), ["USR_MAC"] = S(body, "mac"), ["USR_MACNums"] = macs.Count() + 1 });
                return "1";
            case "GetRequestInfoBySerialOld":
            case "GetRequestByOldSerialNumber":
                request = Find("requests", "certOld", S(body, "serial"));
                if (request == null) return "";
                return apiName == "GetRequestByOldSerialNumber" ? Json(request)
                    : Json(new JsonObject { ["request"] = request.DeepClone(), ["customer"] = Find("customers", "customerId", S(request, "customerId"))?.DeepClone() });
            case "GetInfomationRequestBySerialNumberSHA256":
                cert = Cert(body);
                if (cert == null || S(cert, "tokenSerial") != S(body, "tokenid")) return "";
                return Json(new JsonObject { ["request"] = Find("requests", "requestId", S(cert, "requestId")).DeepClone(), ["certificate"] = CertInfomation(cert) });
            case "GetInfomationRequestBySerialNumberSHA1":
                return Json(Array(Where("requests", r => S(r, "customerId") == S(body, "customerId"))));
            case "GetCustomerInfo":
                var customer = Find("customers", "customerId", S(body, "customerId"));
                return customer == null ? "" : Json(customer);
            case "GetContactByIdNewData":
                return Json(Array(Where("contacts", c => S(c, "customerId") == S(body, "customerId"))));
            case "CheckCertCompensation":
                cert = Cert(body);
                return cert != null && S(cert, "tokenSerial") == S(body, "tokenid") && S(cert, "revoked") != "true" ? "1" : "0";
            case "GetOTPByRequestID":
                return S(Request(body) ?? new JsonObject { ["otp"] = "" }, "otp");
            case "CheckTokenInputByRequestID":
                request = Request(body);
                if ((code = CheckOtp(body, request)) != null) return code;
                return S(request, "tokenSerial") == S(body, "tokenid") ? "1" : "2";
            case "InsertAttachDocument":
                foreach (JsonNode document in body.AsArray())
                    List("attachments").Add(document.DeepClone());
                return body.AsArray().Count.ToString();
            case "CheckAttachDocument":
                return Where("attachments", d => S(d, "PARENT_ID") == S(body, "requestid")).Count().ToString();
            case "GetCertError":
                return Json(Array(Where("errors", e => S(e, "tokenSerial") == S(body, "tokenId") && S(e, "status") != "2")));
            case "GetInfomationCertByOTP":
                request = Find("requests", "otp", S(body, "otp"));
                if (request == null || S(request, "taxCode") != S(body, "idNumber")) return "0";
                return Json(new JsonArray(Where("certs", c => S(c, "requestId") == S(request, "requestId")).Select(c => (JsonNode)CertInfomation(c)).ToArray()));
            case "RenderCertification":
            case "RenderCertificationHSM":
                cert = Cert(body);
                if (cert == null || (apiName == "RenderCertification" && S(cert, "taxCode") != S(body, "taxCode"))) return "";
                return Render(cert, S(body, "Email"));
            default:
                return "-2";
        }
    }

    static string Now() => DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-dd HH:mm:ss");

    string Revoke(JsonObject cert)
    {
        if (cert == null) return "-1";
        cert["revoked"] = "true";
        return "1";
    }

    // createcert / CreateCertOnAppClient: issue at once and answer the message id under which it is fetched.
    string Enroll(JsonNode body, string pkcs10Key)
    {
        if (Request(body) == null) return Json(new { token = "0" });
        string answer = Issue(Request(body), S(body, pkcs10Key), S(body, "tid", "tokenid"));
        JsonObject issued = JsonNode.Parse(answer).AsObject();
        if (S(issued, "serial") == null) return Json(new { token = "0" });
        string messageId = NewId("MS");
        List("messages").Add(new JsonObject { ["messageId"] = messageId, ["requestId"] = S(body, "requestId"), ["serial"] = S(issued, "serial") });
        return Json(new { token = messageId });
    }

    // Signs the PKCS#10 for the request. PKCS7 and CERTIFICATE carry "0" for a PKCS#10 that fails its check or a
    // token other than the request's, "1" for a request the CA may not issue yet, "2" for an unknown customer.
    string Issue(JsonObject request, string pkcs10, string tokenSerial)
    {
        JsonObject customer = Find("customers", "customerId", S(request, "customerId"));
        string refusal = customer == null ? "2" : S(request, "status") != "1" ? "1"
            : !string.IsNullOrEmpty(tokenSerial) && tokenSerial != S(request, "tokenSerial") ? "0" : null;
        if (refusal != null) return Json(new { PKCS7 = refusal, CERTIFICATE = refusal });
        CertificateAuthority.Issued issued;
        try
        {
            issued = ca.Issue(Convert.FromBase64String(pkcs10), S(request, "company_name"), S(request, "taxCode"), S(customer, "province"));
        }
        catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
        {
            return Json(new { PKCS7 = "0", CERTIFICATE = "0" });
        }
        List("certs").Add(new JsonObject
        {
            ["serial"] = issued.Serial, ["requestId"] = S(request, "requestId"), ["taxCode"] = S(request, "taxCode"),
            ["company_name"] = S(request, "company_name"), ["province"] = S(customer, "province"), ["tokenSerial"] = S(request, "tokenSerial"),
            ["validFrom"] = issued.NotBefore.ToString("dd/MM/yyyy HH:mm:ss"), ["validTo"] = issued.NotAfter.ToString("dd/MM/yyyy HH:mm:ss"),
            ["der"] = issued.Certificate, ["pkcs7"] = issued.Pkcs7, ["revoked"] = "false"
        });
        // Until the agent's tool reports the certificate written to the token, it stands as an error to re-import.
        List("errors").Add(new JsonObject
        {
            ["uniqueid"] = NewId("ER"), ["requestId"] = S(request, "requestId"), ["taxCode"] = S(request, "taxCode"),
            ["tokenSerial"] = S(request, "tokenSerial"), ["serial"] = issued.Serial, ["status"] = "0"
        });
        return Json(new { PKCS7 = issued.Pkcs7, CERTIFICATE = issued.Certificate, serial = issued.Serial });
    }

    static JsonObject CertInfomation(JsonObject cert) => new JsonObject
    {
        ["taxcode"] = S(cert, "taxCode"), ["company_name"] = S(cert, "company_name"), ["serialnumber"] = S(cert, "serial"),
        ["valid_from"] = S(cert, "validFrom"), ["valid_to"] = S(cert, "validTo"), ["mst"] = S(cert, "taxCode"),
        ["C"] = "VN", ["S"] = S(cert, "province"), ["MSTUID"] = "MST:" + S(cert, "taxCode")
    };

    // The certificate's details as a document (a renderer is not rebuilt: plain HTML).
    static string Render(JsonObject cert, string email)
    {
        var info = CertInfomation(cert);
        var rows = string.Concat(info.Select(p => $"<tr><th>{p.Key}</th><td>{System.Net.WebUtility.HtmlEncode((string)p.Value)}</td></tr>"));
        return $"<html><body><h1>Giấy chứng nhận chứng thư số</h1><table>{rows}<tr><th>email</th><td>{System.Net.WebUtility.HtmlEncode(email ?? "")}</td></tr>"
            + $"<tr><th>status</th><td>{(S(cert, "revoked") == "true" ? "revoked" : "valid")}</td></tr></table></body></html>";
    }
}
