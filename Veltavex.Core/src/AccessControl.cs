/*
 * Signs users in through Firebase Auth REST calls and reads a licence card from Firestore. It
 * binds this machine to that card and keeps the result as the process-wide session. Sign-in, trial
 * start and licence-key entry each end in OpenCard, which fills a FirebaseSessionInfo from the
 * card, and then in Keep, which makes it current and writes the identity plus the refresh token or
 * key to session.json. GetSession calls Restore on its first read to replay that file. Every
 * request goes through Send, which turns a refused response into an InvalidOperationException
 * carrying a readable reason. Sync guards the current session and the error-report repeat state
 * shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltavex.Core
{
    /// <summary>
    /// Hesap ve lisans: Firebase Auth REST ile giriş/deneme/şifre sıfırlama, Firestore REST ile
    /// lisans kartı, cihaz bağlama ve hata raporları. The services' base address is the
    /// VELTAVEX_LICENSE_SERVER setting when set (e.g. http://127.0.0.1:5087), otherwise the real
    /// Google hosts. Nothing passes the check but a card the server returns.
    /// </summary>
    public static class AccessControl
    {
        /// <summary>
        /// The project segment of every Firestore document URL that FirestoreUrl builds.
        /// </summary>
        private const string ProjectId = "veltavex-studio";
        /// <summary>
        /// One shared client for every request. Send calls it synchronously, so each request blocks
        /// the calling thread for up to these 20 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Guards current and the three lastReport fields. GetSession, Keep, SignOut and
        /// SubmitErrorReport all take it before touching them.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until the first GetSession or Keep. SignOut sets it to an empty session rather than
        /// null, so a later GetSession does not run Restore again.
        /// </summary>
        private static FirebaseSessionInfo current;
        /// <summary>
        /// The message and record id of the last report that posted successfully, used by
        /// SubmitErrorReport to answer a repeat without a new request.
        /// </summary>
        private static string lastReportMessage, lastReportId;
        private static DateTime lastReportAt;

        /// <summary>Firebase Auth's error codes, and Firestore's statuses, as the user reads them.</summary>
        private static readonly Dictionary<string, string> Refusals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EMAIL_NOT_FOUND"] = "E-posta adresi veya şifre hatalı.",
            ["INVALID_PASSWORD"] = "E-posta adresi veya şifre hatalı.",
            ["INVALID_LOGIN_CREDENTIALS"] = "E-posta adresi veya şifre hatalı.",
            ["INVALID_EMAIL"] = "Geçersiz e-posta adresi.",
            ["USER_DISABLED"] = "Bu hesap devre dışı bırakılmış.",
            ["EMAIL_EXISTS"] = "Bu e-posta adresiyle kayıtlı bir hesap zaten var; lütfen giriş yapın.",
            ["WEAK_PASSWORD"] = "Şifre en az 6 karakter olmalıdır.",
            ["OPERATION_NOT_ALLOWED"] = "Yeni hesap ve deneme kaydı şu anda kabul edilmiyor.",
            ["TOO_MANY_ATTEMPTS_TRY_LATER"] = "Çok fazla deneme yapıldı; lütfen daha sonra tekrar deneyin.",
            ["PERMISSION_DENIED"] = "Lisans sunucusu erişimi reddetti.",
            ["UNAUTHENTICATED"] = "Oturum doğrulanamadı; lütfen yeniden giriş yapın.",
            ["NOT_FOUND"] = "Lisans kaydı bulunamadı."
        };

        /// <summary>
        /// Read by the session's authorized flag and by IsToolAuthorized's denial message, so
        /// changing it changes which card module every later check requires.
        /// </summary>
        public static string CurrentModuleId { get; set; } = "solve";
        /// <summary>
        /// The one clock used for expiry checks, report timestamps and the one-minute repeat
        /// window.
        /// </summary>
        public static DateTime UtcNow => DateTime.UtcNow;

        /// <summary>The catalogue's freeAfterTrial cards: open to every account after its trial.</summary>
        public static IReadOnlyList<string> TrialEvergreenToolIds { get; } = StudioCatalog.GetAllTools().Where(t => t.freeAfterTrial).Select(t => t.id).ToList();

        /// <summary>
        /// A null id becomes "" and the id is trimmed and compared ignoring case, so " Foo "
        /// matches a catalogue id "foo".
        /// </summary>
        public static bool IsEvergreenTrialTool(string toolId) => TrialEvergreenToolIds.Contains((toolId ?? "").Trim(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A paid plan or an active trial opens every tool of its modules; an expired card opens
        /// only the evergreen tools. The session checked is the given one, else the current one.
        /// </summary>
        public static bool IsToolAuthorized(string toolId, out string reason, FirebaseSessionInfo session = null)
        {
            // The current session is used only when the caller passes none; the same object is
            // then handed to TryGetModuleAccessDenial so both checks read one card.
            session ??= GetSession();
            reason = "";
            // Tools open in two cases: an unexpired card listing CurrentModuleId opens every tool,
            // and an expired card opens only the evergreen ones. A session with no card read (plan
            // empty) satisfies neither case.
            if (session.authorized || (session.communityAccess && IsEvergreenTrialTool(toolId))) return true;
            // The reason is chosen in order. An expired card gets the trial-ended text, an
            // unexpired card lacking the module gets the module text, and anything else, such as
            // no card at all, gets the sign-in or start-trial prompt.
            reason = session.communityAccess ? "Deneme süreniz sona erdi. Bu araç Pro lisans gerektirir; ücretsiz sürümde yalnızca 4 temel araç açıktır."
                : TryGetModuleAccessDenial(CurrentModuleId, out _, out var moduleMessage, session) ? moduleMessage
                : "Bu aracı kullanmak için giriş yapın veya 14 günlük ücretsiz denemeyi başlatın.";
            return false;
        }

        /// <summary>True when an unexpired card is held that does not list the module.</summary>
        public static bool TryGetModuleAccessDenial(string moduleId, out FirebaseSessionInfo session, out string message, FirebaseSessionInfo held = null)
        {
            session = held ?? GetSession();
            // Denial needs a card that has been read (plan non-empty), has not expired and does
            // not list the module. A signed-out session is therefore never "denied" here, only
            // unauthorized.
            bool denied = session.plan.Length > 0 && !session.communityAccess && !session.HasModuleAccess(moduleId);
            message = denied ? $"{session.email} hesabının '{moduleId}' modülü için yetkisi bulunmuyor. Lisansınıza bu modülü ekletmek için yöneticinizle iletişime geçin." : "";
            return denied;
        }

        /// <summary>
        /// The first read in a process re-opens the saved session (refresh token or licence key)
        /// and reads its card again; if that fails, only the saved identity is shown.
        /// </summary>
        public static FirebaseSessionInfo GetSession()
        {
            // Restore runs its network calls inside the lock, so other threads asking for the
            // first session wait until it finishes.
            lock (Sync) return current ??= Restore();
        }

        public static FirebaseSessionInfo SignInWithFirebase(string email, string password)
        {
            // A refused sign-in throws from Send, so the token properties are read only from a
            // successful reply.
            var auth = Auth("accounts:signInWithPassword", new { email, password, returnSecureToken = true });
            return Keep(OpenAccount(auth.GetProperty("localId").GetString(), auth.GetProperty("idToken").GetString(), auth.GetProperty("refreshToken").GetString(), new FirebaseSessionInfo { email = email ?? "" }));
        }

        /// <summary>
        /// Signs the account up and files the trial request (name, company, consents, machine);
        /// the server writes the 14-day card, which is then read like any other.
        /// </summary>
        public static FirebaseSessionInfo StartFreeTrial(string email, string password, string displayName, string company, bool kvkkConsent, bool commercialConsent)
        {
            // Checked before any request, so no account is created without the consent.
            if (!kvkkConsent) throw new ArgumentException("14 günlük deneme için KVKK Aydınlatma Metni ve Açık Rıza onayı gereklidir.");
            // The account exists from here on. If a later step throws, no session is kept, and a
            // retry with the same email is refused with EMAIL_EXISTS.
            var auth = Auth("accounts:signUp", new { email, password, returnSecureToken = true });
            string uid = auth.GetProperty("localId").GetString(), idToken = auth.GetProperty("idToken").GetString();
            // A PATCH to trialRequests/{uid} creates or replaces the document named by the new
            // uid, sent with the new account's own token.
            Send(new HttpMethod("PATCH"), FirestoreUrl("trialRequests/" + Uri.EscapeDataString(uid)), Fields(new Dictionary<string, object>
            {
                ["email"] = new { stringValue = email ?? "" },
                ["displayName"] = new { stringValue = displayName ?? "" },
                ["company"] = new { stringValue = company ?? "" },
                ["kvkkConsent"] = new { booleanValue = kvkkConsent },
                ["commercialConsent"] = new { booleanValue = commercialConsent },
                ["machineCode"] = new { stringValue = GetMachineCode() },
                ["requestedAt"] = new { timestampValue = UtcNow.ToString("O", CultureInfo.InvariantCulture) }
            }), idToken);
            // OpenAccount reads licenses/{uid} straight away. If that card is not there yet, Send
            // throws its refusal and Keep is not reached.
            return Keep(OpenAccount(uid, idToken, auth.GetProperty("refreshToken").GetString(), new FirebaseSessionInfo { email = email ?? "", displayName = displayName ?? "", company = company ?? "" }));
        }

        public static string SendPasswordResetEmail(string email)
        {
            // The reply body is ignored; only a refusal matters, and it throws before the
            // confirmation text is returned.
            Auth("accounts:sendOobCode", new { requestType = "PASSWORD_RESET", email });
            return $"Şifre sıfırlama bağlantısı {email} adresine gönderildi.";
        }

        /// <summary>The key is looked up on the server as its own licence card; a bad or expired key throws.</summary>
        public static void SaveAuthorization(string key)
        {
            var trimmed = (key ?? "").Trim();
            // A null or whitespace-only key fails here, before any request.
            if (trimmed.Length == 0) throw new ArgumentException("Lisans anahtarı boş olamaz.");
            // The trimmed key itself names the card document, which is read with no token.
            var session = OpenCard("licenseKeys/" + Uri.EscapeDataString(trimmed), null, new FirebaseSessionInfo { licenseKey = trimmed });
            // authorized also requires CurrentModuleId on the card, so a key whose card lacks the
            // current module is refused like an expired one.
            if (!session.authorized) throw new InvalidOperationException("Lisans anahtarı geçerli değil veya süresi dolmuş.");
            // The key is saved, so later processes restore through the licence-key branch of
            // Restore.
            Keep(session);
        }

        public static void SignOut()
        {
            lock (Sync)
            {
                // An empty session has an empty plan and a minimum expiry, so it is neither
                // authorized nor on community access. A failure to delete the file is ignored.
                current = new FirebaseSessionInfo();
                try { File.Delete(SessionFile); } catch { }
            }
        }

        /// <summary>The same message within a minute gets the earlier record id, unless forced.</summary>
        public static string SubmitErrorReport(string message, string hostSnapshot = null, string severity = "crash", string revitReason = null, bool force = false)
        {
            lock (Sync)
            {
                // For example, the same message sent 30 seconds after a successful post returns
                // the earlier id with no request; after 61 seconds, or with force, it posts again.
                if (!force && lastReportId != null && message == lastReportMessage && UtcNow - lastReportAt < TimeSpan.FromMinutes(1)) return lastReportId;
            }
            // With no sign-in the token is "", so Send adds no Authorization header and the report
            // is posted without one.
            var session = GetSession();
            // A POST to the collection lets Firestore pick the document id, which comes back
            // inside the reply's "name" path.
            var reply = JsonDocument.Parse(Send(HttpMethod.Post, FirestoreUrl("errorReports"), Fields(new Dictionary<string, object>
            {
                ["message"] = new { stringValue = message ?? "" },
                ["details"] = new { stringValue = hostSnapshot ?? "" },
                ["severity"] = new { stringValue = severity ?? "" },
                ["revit"] = new { stringValue = revitReason ?? "" },
                ["email"] = new { stringValue = session.email },
                ["machineCode"] = new { stringValue = GetMachineCode() },
                ["coreVersion"] = new { stringValue = StudioVersion.Current },
                ["createdAt"] = new { timestampValue = UtcNow.ToString("O", CultureInfo.InvariantCulture) }
            }), session.idToken)).RootElement;
            var name = reply.GetProperty("name").GetString() ?? "";
            lock (Sync)
            {
                lastReportMessage = message;
                lastReportAt = UtcNow;
                // The id is the part after the last '/', for example ".../errorReports/abc123"
                // gives "abc123". These fields change only after a successful post.
                return lastReportId = name.Substring(name.LastIndexOf('/') + 1);
            }
        }

        /// <summary>HWID: a hash of this machine's name, user domain and processor count, e.g. VX-1A2B-3C4D-5E6F-7A8B.</summary>
        public static string GetMachineCode()
        {
            // The hash covers machine name, user domain and processor count, so the code changes
            // if any of them changes.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.ProcessorCount));
            // The first 8 of the 32 hash bytes become 16 upper-case hex characters.
            var hex = Convert.ToHexString(hash, 0, 8);
            // The 16 characters are split into four groups of four after "VX-".
            return "VX-" + string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
        }

        public static string GetIdentityLabel()
        {
            var session = GetSession();
            // Without a signed-in email, the label falls back to the Windows user and machine
            // name.
            return string.IsNullOrWhiteSpace(session.email) ? Environment.UserName + "@" + Environment.MachineName : session.email;
        }

        /// <summary>
        /// Falls back to the temp folder when the roaming application-data path is empty.
        /// </summary>
        private static string SessionFile => Path.Combine(
            string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Veltavex", "settings", "session.json");

        private static string ServiceUrl(string realHost, string path)
        {
            // Read on every call, so a change to the variable applies to the next request.
            var server = Environment.GetEnvironmentVariable("VELTAVEX_LICENSE_SERVER");
            return (string.IsNullOrWhiteSpace(server) ? realHost : server.Trim().TrimEnd('/')) + path;
        }

        /// <summary>
        /// A missing variable yields an empty key parameter; the value is URL-escaped because it is
        /// placed in the query string.
        /// </summary>
        private static string ApiKey => Uri.EscapeDataString(Environment.GetEnvironmentVariable("VELTAVEX_FIREBASE_API_KEY") ?? "");

        private static string FirestoreUrl(string documentPath) => ServiceUrl("https://firestore.googleapis.com", $"/v1/projects/{ProjectId}/databases/(default)/documents/{documentPath}");

        /// <summary>
        /// Auth calls carry no bearer token; the API key in the query identifies the project.
        /// </summary>
        private static JsonElement Auth(string method, object body) =>
            JsonDocument.Parse(Send(HttpMethod.Post, ServiceUrl("https://identitytoolkit.googleapis.com", "/v1/" + method + "?key=" + ApiKey), JsonSerializer.Serialize(body), null)).RootElement;

        /// <summary>
        /// Wraps the values in Firestore's {"fields":{...}} document shape, where each value is a
        /// typed object such as {"stringValue":...}.
        /// </summary>
        private static string Fields(Dictionary<string, object> fields) => JsonSerializer.Serialize(new { fields });

        /// <summary>A refusal throws with its reason; the server's error shape is {"error":{"code","message","status"}}.</summary>
        private static string Send(HttpMethod method, string url, string jsonBody, string idToken)
        {
            using var request = new HttpRequestMessage(method, url);
            // A GET passes null, so it has no body.
            if (jsonBody != null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            // The Authorization header is set only when a token is given; licence-key reads go
            // without one.
            if (!string.IsNullOrEmpty(idToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            HttpResponseMessage response;
            string text;
            try
            {
                // Transport failures and body-read failures are rewrapped as an unreachable-server
                // error. HTTP error statuses do not throw here but fall through to the check
                // below.
                response = Http.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
                text = reader.ReadToEnd();
            }
            catch (Exception ex) { throw new InvalidOperationException("Lisans sunucusuna ulaşılamadı: " + ex.Message, ex); }
            // A success returns the raw body for the caller to parse.
            if (response.IsSuccessStatusCode) return text;

            // For example, "INVALID_PASSWORD : ..." maps through its first word, and a Firestore
            // {"status":"PERMISSION_DENIED"} maps through its status. An unknown 500 with message
            // "x" becomes the generic "HTTP 500: x" text.
            string message = "", status = "";
            try
            {
                // A body that is not JSON or has no "error" object leaves both values empty, which
                // leads to the generic text.
                var error = JsonDocument.Parse(text).RootElement.GetProperty("error");
                message = error.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                status = error.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
            }
            catch { }
            // Auth messages read "CODE" or "CODE : explanation"; Firestore's carry the status.
            throw new InvalidOperationException(Refusals.TryGetValue(message.Split(' ')[0], out var reason) || Refusals.TryGetValue(status, out reason)
                ? reason
                : $"Sunucu isteği reddetti (HTTP {(int)response.StatusCode}){(message.Length > 0 ? ": " + message : ".")}");
        }

        private static FirebaseSessionInfo OpenAccount(string uid, string idToken, string refreshToken, FirebaseSessionInfo session)
        {
            // The tokens are set before the card read, so the returned session can authenticate
            // later requests.
            session.idToken = idToken;
            session.refreshToken = refreshToken ?? "";
            // An account's card is the document named by its uid.
            return OpenCard("licenses/" + Uri.EscapeDataString(uid), idToken, session);
        }

        /// <summary>
        /// Reads the licence card; a machine not yet on it is bound (PATCH of "devices") while the
        /// card's maxDevices allows.
        /// </summary>
        private static FirebaseSessionInfo OpenCard(string documentPath, string idToken, FirebaseSessionInfo session)
        {
            var url = FirestoreUrl(documentPath);
            // A missing or refused card throws from Send, so every field read below comes from a
            // real reply.
            var card = FirestoreDocument.Parse(Send(HttpMethod.Get, url, null, idToken));
            var machineCode = GetMachineCode();
            var devices = card.DeviceIds();
            // The machine code is compared ignoring case; an already-bound machine skips the limit
            // check and the write.
            if (!devices.Contains(machineCode, StringComparer.OrdinalIgnoreCase))
            {
                int maxDevices = card.Integer("maxDevices");
                // For example, with maxDevices 2 and two other machines already bound, a third
                // machine throws here.
                if (devices.Count >= maxDevices) throw new InvalidOperationException($"Bu lisans en fazla {maxDevices} cihazda kullanılabilir; cihaz sınırına ulaşıldı.");
                // The update mask limits the PATCH to the devices field, so the card's other
                // fields are left unchanged.
                Send(new HttpMethod("PATCH"), url + "?updateMask.fieldPaths=devices", card.DeviceBindingPatch(machineCode), idToken);
            }
            // expiresAt is parsed as UTC, so the expiry comparisons against UtcNow are made in one
            // time zone.
            session.expiresUtc = DateTime.Parse(card.String("expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            session.AllowedModules = card.Strings("modules");
            session.plan = card.String("plan");
            // The card's name and company win only when present; otherwise the values the caller
            // supplied stay.
            session.displayName = card.OptionalString("displayName") ?? session.displayName;
            session.company = card.OptionalString("company") ?? session.company;
            return session;
        }

        private static FirebaseSessionInfo Keep(FirebaseSessionInfo session)
        {
            lock (Sync)
            {
                // The session becomes current before the file write, so a failed write leaves it
                // working in memory only.
                current = session;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
                    // Only identity and the refresh token or key are stored; the plan, expiry and
                    // modules are read from the card again by Restore.
                    File.WriteAllText(SessionFile, JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["email"] = session.email, ["displayName"] = session.displayName, ["company"] = session.company,
                        ["refreshToken"] = session.refreshToken, ["licenseKey"] = session.licenseKey
                    }));
                }
                catch { }
                return session;
            }
        }

        private static FirebaseSessionInfo Restore()
        {
            Dictionary<string, string> saved;
            // A missing or unreadable file gives an empty, signed-out session.
            try { saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SessionFile)); }
            catch { return new FirebaseSessionInfo(); }
            var session = new FirebaseSessionInfo { email = saved.GetValueOrDefault("email") ?? "", displayName = saved.GetValueOrDefault("displayName") ?? "", company = saved.GetValueOrDefault("company") ?? "" };
            try
            {
                var licenseKey = saved.GetValueOrDefault("licenseKey") ?? "";
                // A saved licence key takes precedence over a refresh token.
                if (licenseKey.Length > 0)
                {
                    session.licenseKey = licenseKey;
                    return OpenCard("licenseKeys/" + Uri.EscapeDataString(licenseKey), null, session);
                }
                // Exchanges the saved refresh token for a fresh id token and uid.
                var token = JsonDocument.Parse(Send(HttpMethod.Post, ServiceUrl("https://securetoken.googleapis.com", "/v1/token?key=" + ApiKey),
                    JsonSerializer.Serialize(new { grant_type = "refresh_token", refresh_token = saved.GetValueOrDefault("refreshToken") ?? "" }), null)).RootElement;
                // The refreshed tokens are held in memory; Keep is not called, so the file keeps
                // the refresh token it had.
                return OpenAccount(token.GetProperty("user_id").GetString(), token.GetProperty("id_token").GetString(), token.GetProperty("refresh_token").GetString(), session);
            }
            catch { return new FirebaseSessionInfo { email = session.email, displayName = session.displayName, company = session.company }; }
        }
    }
}
