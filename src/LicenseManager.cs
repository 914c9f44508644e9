/*
 * Decides whether this machine may run scans, either through an RSA-signed license bound to a
 * hashed machine code or through a small number of free runs. A license comes from the activation
 * server or from an imported file, is checked against the embedded public key, and is then written
 * to a per-user registry value and to a file under local app data; reads try the registry first.
 * IsLicensed caches its answer in static fields, which StoreLicenseRecord and
 * ClearStoredActivation overwrite, and RefreshIfNeededAsync re-asks the server now and then,
 * clearing the record on a 403 or 404. Free runs are counted in HMAC-signed records in the
 * registry and two files; the server's count wins when it is reachable, and the highest local
 * count wins otherwise.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using StringTable = App.Resources.StringTable;

namespace ModbusScanner
{
    public static class LicenseManager
    {
        // The signing public key anchors license signature verification.
        private const string SigningPublicKeyBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA3DVE1HC5pN2mXcE02Ld8ldHnGmK5qfrs63ZzaF7oNC2iLzsU9qKm6N6ECh6B6s6Ko0Oady49gqIQFOsDwaKWBfyZiLGU0RapAmcCecFQWXO52bMRyQNXoMiTSrUUIshnytbetznNxfCgFKUiRCxZ3zYi/ay6Lu55VJzzXnrT7ucV1JQTBCQLD4cNQr32MrH+jyzre6woK+Ao2sU7/BOjXsSRxe/vgkapOEdv32pC4AzUVVM9XeDCVqKltddbb3kSaWYCGeeB+7DNnWCMgOtdjHradRPg3yVAgzO1RbalYAdFiCUTpud9iEF/fv+1ihcN7pHhovc/dkLrKNp+5F7mGQIDAQAB";
        /// <summary>
        /// Upper bound for RefreshIntervalDays; an environment override is accepted only when it is
        /// below this value.
        /// </summary>
        private const int DefaultRefreshDays = 7;
        private const int MaxFreeRuns = 3;        // Unlicensed machines get 3 scans per machine

        private const string HkcuKeyPath = @"SOFTWARE\ModbusScanner";
        private const string HkcuValueName = "License";
        private const string TrialSignedValue = "TrialSigned";             // HMAC-signed trial usage record
        private const string TrialUsageValue = "TrialUsage";               // legacy local trial counter (read only)
        private const string TrialDateValue = "TrialDate";                 // legacy: date picker value (no longer used)
        private const string TrialLicenseId = "MBSC-T1-7f3a9c2e5b8d41a6";

        /// <summary>
        /// Last verified record. ReadStoredActivation and StoreLicenseRecord set it and
        /// ClearStoredActivation nulls it; IsLicensed and RefreshIfNeededAsync use it before
        /// reading storage.
        /// </summary>
        private static LicenseData? _cachedLicense;
        /// <summary>
        /// Memoized result of IsLicensed, where null means not yet computed. Once set, only
        /// StoreLicenseRecord (true) or ClearStoredActivation (false) change it, so later reads do
        /// not recheck ExpiresAt.
        /// </summary>
        private static bool? _cachedIsLicensed;

        // Sent as the User-Agent on all HTTP requests.
        internal static readonly string AppVersion =
            ((AssemblyInformationalVersionAttribute?)Attribute.GetCustomAttribute(
                typeof(LicenseManager).Assembly, typeof(AssemblyInformationalVersionAttribute)))
            ?.InformationalVersion ?? "0.0.0";

        /// <summary>
        /// One instance serves every request, so the proxy setting, timeout and User-Agent are set
        /// up once for the process.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();

        /// <summary>
        /// Used only to read the volume serial number of the system drive, which feeds the machine
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder? volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// Uses the environment variable named by StringTable.ApiBaseUrlVariable() if set, else the
        /// default. Trailing slashes are trimmed before a StringTable path is appended, e.g.
        /// "host/" becomes "host".
        /// </summary>
        private static string ApiBaseUrl =>
            (Environment.GetEnvironmentVariable(StringTable.ApiBaseUrlVariable()) ?? StringTable.DefaultApiBaseUrl()).TrimEnd('/');

        // Days between server re-checks of a stored license; an override may only shorten it.
        private static int RefreshIntervalDays
        {
            get
            {
                // Example: "2" gives 2 days, and "0" gives 0, so every refresh call rechecks with
                // the server; "7", "-1" or non-numeric text fall back to 7.
                if (int.TryParse(Environment.GetEnvironmentVariable(StringTable.RefreshDaysVariable()), out var days)
                    && days >= 0 && days < DefaultRefreshDays)
                    return days;
                return DefaultRefreshDays;
            }
        }

        /// <summary>
        /// The folder is created on every read, so callers can write the file straight away; the
        /// file name comes from StringTable.LicenseFileName().
        /// </summary>
        private static string LicenseFilePath
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusScanner");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, StringTable.LicenseFileName());
            }
        }

        /// <summary>
        /// Same folder as the license file; GetLocalUsedCount reads this JSON and treats its Count
        /// as a used-run count.
        /// </summary>
        private static string TrialLogPath
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusScanner");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "license_trial.json");
            }
        }

        private static HttpClient CreateHttpClient()
        {
            // Use the system proxy so corporate networks work.
            var handler = new HttpClientHandler { UseProxy = true };
            // A 15-second limit bounds each server call; when it runs out, the request throws, and
            // each caller's catch block turns that into a failure result.
            var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            // ASCII-only User-Agent value — non-ASCII chars make ParseAdd throw.
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"ModbusScanner-WinForms/{AppVersion}");
            return http;
        }

        /// <summary>
        /// Any HTTP status is handed back to the caller to inspect, while network errors and
        /// timeouts surface as exceptions.
        /// </summary>
        private static async Task<HttpResponseMessage> PostAsync(string url, string jsonBody)
        {
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return await _httpClient.PostAsync(url, content).ConfigureAwait(false);
        }

        // ---------------------------------------------------------------------
        // Machine code generation
        // ---------------------------------------------------------------------

        private static readonly string _machineCode = ComputeMachineCode();

        /// <summary>
        /// Computed once when the type initializes, so the value stays fixed for the life of the
        /// process.
        /// </summary>
        public static string MachineCode => _machineCode;

        /// <summary>
        /// Hashes "machineGuid|volumeSerial" with SHA-256 and keeps the first 8 bytes; BitConverter
        /// gives 23 characters such as "AB-CD-…", and removing the dashes leaves 16 uppercase hex
        /// characters.
        /// </summary>
        private static string ComputeMachineCode()
        {
            string winGuid = ReadWinGuid();
            uint volSerial = 0;
            try
            {
                uint max = 0, flags = 0;
                // The system directory's root (for example "C:\") selects the volume. The bool
                // result is not checked, so the hash uses whatever serial the call leaves behind.
                GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\",
                    null, 0, out volSerial, out max, out flags, null, 0);
            }
            catch { /* best-effort; volume serial may be zero on odd systems */ }

            string raw = winGuid + "|" + volSerial.ToString();
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return BitConverter.ToString(hash, 0, 8).Replace("-", "");
        }

        /// <summary>
        /// Reads HKLM Cryptography\MachineGuid, first through the 64-bit registry view and then the
        /// default one, and returns the first non-empty string found.
        /// </summary>
        private static string ReadWinGuid()
        {
            // Prefer the 64-bit view so a 32-bit process is not redirected to WOW6432Node.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Default })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\Cryptography");
                    if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrEmpty(guid))
                        return guid;
                }
                catch { /* try the next view */ }
            }

            // Fallback when HKLM is unreadable: read or mint a stable GUID in HKCU.
            try
            {
                // CreateSubKey opens or creates the per-user key, so the first run mints a GUID
                // and later runs reuse it, keeping the machine code stable for this user.
                using var key = Registry.CurrentUser.CreateSubKey(HkcuKeyPath);
                var guid = key?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(guid))
                    return guid;

                var newGuid = Guid.NewGuid().ToString("D");
                key?.SetValue("MachineGuid", newGuid);
                return newGuid;
            }
            catch
            {
                // When every source fails, the constant still gives a repeatable machine code,
                // hashed from "N/A|serial".
                return "N/A";
            }
        }

        // ---------------------------------------------------------------------
        // License record signing & verification
        // ---------------------------------------------------------------------

        private static string BuildSigningPayload(LicenseData license)
            => $"{license.LicenseeId}|{license.MachineCodeValue}|{license.IssuedAt}|{license.ExpiresAt}";

        /// <summary>
        /// Checks run cheapest first: missing fields, then a machine-code mismatch, then expiry in
        /// Unix seconds, then RSA PKCS#1 SHA-256 over the payload built by BuildSigningPayload.
        /// LicenseKey and ActivatedAt are outside that payload, which is why callers can set them
        /// after verification without breaking the signature.
        /// </summary>
        private static bool IsLicensedFresh(LicenseData? license)
        {
            if (license == null || string.IsNullOrEmpty(license.Signature) || string.IsNullOrEmpty(license.LicenseeId))
                return false;
            if (license.MachineCodeValue != MachineCode)
                return false;
            // Expiry is exclusive: a record whose ExpiresAt equals the current second already
            // fails.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= license.ExpiresAt)
                return false;
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigningPublicKeyBase64), out _);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(BuildSigningPayload(license)),
                    Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                // Bad base64 in the signature or key, or a failed key import, counts as unlicensed
                // instead of throwing.
                return false;
            }
        }

        public static bool IsLicensed
        {
            get
            {
                if (_cachedIsLicensed.HasValue) return _cachedIsLicensed.Value;
                // When the cache is empty, ReadStoredActivation returns either null or a record it
                // has already verified, so this call either rechecks a valid record or gets null.
                _cachedIsLicensed = IsLicensedFresh(_cachedLicense ?? ReadStoredActivation());
                return _cachedIsLicensed.Value;
            }
        }

        /// <summary>
        /// Returns the first stored copy that parses and verifies, so a damaged registry copy does
        /// not hide a valid file copy. It also sets _cachedLicense, to null if both fail.
        /// </summary>
        private static LicenseData? ReadStoredActivation()
        {
            // Prefer HKCU, fall back to the AppData file
            foreach (var json in new[] { ReadFromRegistry(), ReadFromFile() })
            {
                var license = ParseJson(json);
                if (license != null && IsLicensedFresh(license))
                {
                    _cachedLicense = license;
                    return license;
                }
            }
            _cachedLicense = null;
            return null;
        }

        private static string? ReadFromRegistry()
        {
            try { using var key = Registry.CurrentUser.OpenSubKey(HkcuKeyPath, false); return key?.GetValue(HkcuValueName) as string; }
            catch { return null; }
        }

        private static string? ReadFromFile()
        {
            try { var path = LicenseFilePath; return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Expects the envelope shape written by StoreLicenseRecord. If that deserialization
        /// throws, a root object that has a "payload" property is rewrapped with StringTable's
        /// envelope prefix and suffix and deserialized again.
        /// </summary>
        private static LicenseData? ParseJson(string? json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize<LicenseEnvelope>(json)?.License; }
            catch
            {
                // Flat format — the record sits under "payload" instead of the envelope
                try
                {
                    var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("payload", out _))
                    {
                        return JsonSerializer.Deserialize<LicenseEnvelope>(
                            StringTable.LicenseEnvelopePrefix() + doc.RootElement.GetProperty("payload").GetRawText() + StringTable.LicenseEnvelopeSuffix())?.License;
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Updates both caches first, so IsLicensed answers true even if both writes fail. The
        /// registry and file writes are tried separately, so one failing does not stop the other.
        /// </summary>
        private static void StoreLicenseRecord(LicenseData license)
        {
            _cachedLicense = license;
            _cachedIsLicensed = true;
            var envelope = new LicenseEnvelope { License = license };
            string json = JsonSerializer.Serialize(envelope);
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(HkcuKeyPath);
                key?.SetValue(HkcuValueName, json);
            }
            catch { }
            try
            {
                File.WriteAllText(LicenseFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Sets the cache to false rather than null, so IsLicensed answers false without reading
        /// storage again. DeleteValue with false ignores a missing value.
        /// </summary>
        private static void ClearStoredActivation()
        {
            _cachedLicense = null;
            _cachedIsLicensed = false;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(HkcuKeyPath, true);
                key?.DeleteValue(HkcuValueName, false);
            }
            catch { }
            try
            {
                if (File.Exists(LicenseFilePath)) File.Delete(LicenseFilePath);
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Activation, import and refresh
        // ---------------------------------------------------------------------

        public static async Task<ActivationResult> ActivateAsync(string keyInput)
        {
            // A key that fails normalization is rejected before any network call.
            var key = ParseToUpper(keyInput);
            if (key == null)
            {
                return new ActivationResult
                {
                    Success = false,
                    ErrorMessage = LocalizationManager.GetString("EditInterlockConfigDialog.ImportActivation.InvalidKeyMessage")
                };
            }
            try
            {
                // Posts the normalized key and machine code to the path from
                // StringTable.GetString600(); the response is disposed when the method returns.
                using var reader = await PostAsync(ApiBaseUrl + StringTable.GetString600(),
                    JsonSerializer.Serialize(new { key, machineCode = MachineCode })).ConfigureAwait(false);
                if (reader == null)
                {
                    return new ActivationResult
                    {
                        Success = false,
                        ErrorMessage = LocalizationManager.GetString(StringTable.GetString564())
                    };
                }
                var body = await reader.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (reader.StatusCode == HttpStatusCode.OK)
                {
                    var license = ParseServerLicense(body);
                    // The server's payload goes through the same local checks as stored records,
                    // so a 200 that carries an expired, unsigned or other-machine record is still
                    // rejected.
                    if (license == null || !IsLicensedFresh(license)) return new ActivationResult
                    {
                        Success = false,
                        ErrorMessage = LocalizationManager.GetString(StringTable.GetString564())
                    };
                    // These fields sit outside the signed payload, so setting them keeps the
                    // signature valid; ActivatedAt starts the refresh window.
                    license.LicenseKey = key;
                    license.ActivatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    StoreLicenseRecord(license);
                    return new ActivationResult { Success = true };
                }
                // For any status other than 200, the body's reason property chooses the message; a
                // body that cannot be parsed gives StringTable.UnknownReason().
                var reason = ExtractServerReason(body);
                return new ActivationResult
                {
                    Success = false,
                    ErrorMessage = MapServerActivationReason(reason)
                };
            }
            catch
            {
                // Network errors, timeouts and bad response bodies all end up here with the same
                // generic message.
                return new ActivationResult
                {
                    Success = false,
                    ErrorMessage = LocalizationManager.GetString(StringTable.GetString564())
                };
            }
        }

        /// <summary>
        /// Offline activation. The file needs a "key" that normalizes and a "payload" object. The
        /// payload is deserialized case-insensitively and checked like a server response before it
        /// is stored.
        /// </summary>
        public static ActivationResult ImportActivationFile(string path)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                var key = root.TryGetProperty("key", out var kv) ? ParseToUpper(kv.GetString()) : null;
                if (!root.TryGetProperty("payload", out var payload) || key == null)
                {
                    return new ActivationResult
                    {
                        Success = false,
                        ErrorMessage = LocalizationManager.GetString(StringTable.ImportFailedMessage(), new object[] { StringTable.ImportMissingKeyReason() })
                    };
                }
                var license = JsonSerializer.Deserialize<LicenseData>(payload.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (license == null || !IsLicensedFresh(license))
                {
                    return new ActivationResult
                    {
                        Success = false,
                        ErrorMessage = LocalizationManager.GetString(StringTable.ImportFailedMessage(), new object[] { StringTable.ImportInvalidLicenseReason() })
                    };
                }
                license.LicenseKey = key;
                license.ActivatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                StoreLicenseRecord(license);
                return new ActivationResult { Success = true };
            }
            catch (Exception ex)
            {
                // Only the exception's type name, such as FileNotFoundException, is put into the
                // localized failure message.
                return new ActivationResult
                {
                    Success = false,
                    ErrorMessage = LocalizationManager.GetString(StringTable.ImportFailedMessage(), new object[] { ex.GetType().Name })
                };
            }
        }

        // Re-checks the stored license with the server at most once per refresh window.
        // Returns true only when the server revoked the license and it was cleared;
        // network failures leave the license as-is.
        public static async Task<bool> RefreshIfNeededAsync()
        {
            // Works only on a record that verifies; an absent or invalid license is never sent to
            // the server.
            var license = _cachedLicense ?? ReadStoredActivation();
            if (license == null || !IsLicensedFresh(license))
                return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: with the 7-day window, 604800 seconds, a record activated 3 days ago is
            // skipped. An ActivatedAt of 0 always leads to a recheck.
            if (license.ActivatedAt > 0 && now - license.ActivatedAt < RefreshIntervalDays * 86400)
                return false;
            try
            {
                using var reader = await PostAsync(ApiBaseUrl + StringTable.GetString602(),
                    JsonSerializer.Serialize(new { key = license.LicenseKey, machineCode = MachineCode })).ConfigureAwait(false);
                if (reader == null)
                    return false;
                // On a 200, the record is replaced only if the new one verifies; otherwise the old
                // record and its ActivatedAt stay, so the next call asks again.
                if (reader.StatusCode == HttpStatusCode.OK)
                {
                    var refreshed = ParseServerLicense(await reader.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (refreshed != null && IsLicensedFresh(refreshed))
                    {
                        refreshed.LicenseKey = license.LicenseKey;
                        refreshed.ActivatedAt = now;
                        StoreLicenseRecord(refreshed);
                    }
                    return false;
                }
                // Only 403 and 404 clear the license; other statuses, such as 500, leave it in
                // place.
                if (reader.StatusCode == HttpStatusCode.Forbidden || reader.StatusCode == HttpStatusCode.NotFound)
                {
                    ClearStoredActivation();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the response's "payload" object case-insensitively; a missing payload or malformed
        /// JSON gives null.
        /// </summary>
        private static LicenseData? ParseServerLicense(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("payload", out var payload))
                    return null;
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<LicenseData>(payload.GetRawText(), options);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the reason property's string. Valid JSON without that property, or an
        /// unparseable body, falls through to StringTable.UnknownReason().
        /// </summary>
        private static string? ExtractServerReason(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty(StringTable.ReasonProperty(), out var reason))
                    return reason.GetString();
            }
            catch { }
            return StringTable.UnknownReason();
        }

        /// <summary>
        /// Five server codes map to four specific messages. Any other value, including the
        /// unknown-reason value, is formatted into a generic message.
        /// </summary>
        private static string MapServerActivationReason(string? reason)
        {
            if (reason == StringTable.ReasonCode1())
                return LocalizationManager.GetString(StringTable.ReasonMessage1());
            if (reason == StringTable.ReasonCode2())
                return LocalizationManager.GetString(StringTable.ReasonMessage2());
            if (reason == StringTable.ReasonCode3())
                return LocalizationManager.GetString(StringTable.ReasonMessage3());
            if (reason == StringTable.ReasonCode4() || reason == StringTable.ReasonCode5())
                return LocalizationManager.GetString("EditInterlockConfigDialog.ImportActivation.InvalidKeyMessage");
            return LocalizationManager.GetString(StringTable.ReasonMessageFormat(), new object[] { reason! });
        }

        // Normalizes a typed key: upper-case, separators dropped, I/L read as 1 and O as 0.
        private static string? ParseToUpper(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;
            var builder = new StringBuilder();
            foreach (char c in input.ToUpperInvariant())
            {
                if (c == '-' || c == ' ' || c == '_')
                    continue;
                switch (c)
                {
                    case 'I':
                    case 'L':
                        builder.Append('1');
                        break;
                    case 'O':
                        builder.Append('0');
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }
            // The length is checked after separators are removed and letters replaced, so typed
            // dashes and spaces do not count toward the 16.
            if (builder.Length != 16)
                return null;
            var key = builder.ToString();
            foreach (char c in key)
            {
                if (!StringTable.KeyAlphabet().Contains(c))
                    return null;
            }
            return key;
        }

        // ---------------------------------------------------------------------
        // HMAC-signed trial-counter records
        // ---------------------------------------------------------------------

        private static string CommonUsagePath =>
            Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ModbusScanner"), StringTable.UsageFileName());

        /// <summary>
        /// Per-user copy of the usage record. CommonUsagePath points to the same file name in the
        /// machine-wide common application data folder, whose directory SaveUsedCount creates.
        /// </summary>
        private static string LocalUsagePath
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusScanner");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, StringTable.UsageFileName());
            }
        }

        /// <summary>
        /// The HMAC key is SHA-256 of fixed text plus the machine code, so a usage record copied
        /// from another machine fails verification.
        /// </summary>
        private static byte[] GetLegacyLicGuide()
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.UTF8.GetBytes("ModbusScannerTool|" + MachineCode));
        }

        /// <summary>
        /// Signs a count as the uppercase hex of HMAC-SHA256 over prefix + count + "|" + machine
        /// code, which gives 64 characters.
        /// </summary>
        private static string ComputeLegacyActivationKey(int n)
        {
            using var hmac = new HMACSHA256(GetLegacyLicGuide());
            var derivation = $"{StringTable.UsageSignaturePrefix()}{n}|{MachineCode}";
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(derivation));
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Accepts counts from 0 to 9999 only. The stored signature is uppercased before a
        /// fixed-time comparison, so lowercase hex still matches.
        /// </summary>
        private static bool IsUsageRecordValid(UsageRecord? record)
        {
            if (record == null || record.UsageCount < 0 || record.UsageCount > 9999 || string.IsNullOrEmpty(record.UsageSignature))
                return false;
            try
            {
                byte[] expected = Encoding.ASCII.GetBytes(ComputeLegacyActivationKey(record.UsageCount));
                byte[] actual = Encoding.ASCII.GetBytes(record.UsageSignature.ToUpperInvariant());
                return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the count only when the signature matches; any other record is treated as absent
        /// rather than as zero.
        /// </summary>
        private static int? ParseUsageRecord(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                var record = JsonSerializer.Deserialize<UsageRecord>(json);
                return IsUsageRecordValid(record) ? record!.UsageCount : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        // Highest used-trial count found in any local store.
        private static int GetLocalUsedCount()
        {
            // Takes the maximum across every source, so deleting one copy does not lower the
            // count, and a source that cannot be read adds nothing.
            int used = 0;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(HkcuKeyPath, false);
                int? signed = ParseUsageRecord(key?.GetValue(TrialSignedValue) as string);
                if (signed.HasValue && signed.Value > used)
                    used = signed.Value;
                object? legacy = key?.GetValue(TrialUsageValue);
                if (legacy != null)
                {
                    // The TrialUsage value is read without a signature. If it is not numeric,
                    // Convert.ToInt32 throws and the registry step ends, keeping whatever the
                    // signed value gave.
                    int legacyCount = Convert.ToInt32(legacy);
                    if (legacyCount > used)
                        used = legacyCount;
                }
            }
            catch { }
            foreach (var path in new[] { LocalUsagePath, CommonUsagePath })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        int? count = ParseUsageRecord(File.ReadAllText(path));
                        if (count.HasValue && count.Value > used)
                            used = count.Value;
                    }
                }
                catch { }
            }
            try
            {
                if (File.Exists(TrialLogPath))
                {
                    // Count from the trial log JSON, when the file exists and parses, also counts
                    // toward the maximum.
                    var trial = JsonSerializer.Deserialize<TrialUsageFile>(File.ReadAllText(TrialLogPath));
                    if (trial != null && trial.Count > used)
                        used = trial.Count;
                }
            }
            catch { }
            return used;
        }

        /// <summary>
        /// Writes one signed record to the registry, the local file and the common file, each tried
        /// separately. The common directory is created here because CommonUsagePath does not create
        /// it.
        /// </summary>
        private static void SaveUsedCount(int count)
        {
            var record = new UsageRecord { UsageCount = count, UsageSignature = ComputeLegacyActivationKey(count) };
            string json = JsonSerializer.Serialize(record);
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(HkcuKeyPath);
                key?.SetValue(TrialSignedValue, json);
            }
            catch { }
            try
            {
                File.WriteAllText(LocalUsagePath, json);
            }
            catch { }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CommonUsagePath)!);
                File.WriteAllText(CommonUsagePath, json);
            }
            catch { }
        }

        // Uses one free run. The server decides when reachable; otherwise the local counter does.
        public static async Task<bool> TryConsumeDetectionAsync()
        {
            // Licensed machines never use up a run.
            if (IsLicensed)
                return true;
            // When the server answers, its Allowed flag decides; the local count is raised to the
            // server's count if that is higher, and never lowered.
            var status = await FetchTrialStatusAsync(StringTable.GetString607(), true).ConfigureAwait(false);
            if (status != null)
            {
                int localUsed = GetLocalUsedCount();
                if (status.UsedCount > localUsed)
                    SaveUsedCount(status.UsedCount);
                return status.Allowed;
            }
            // Offline example with MaxFreeRuns 3: a used count of 2 is saved as 3 and the run is
            // allowed, and the next call sees 3 >= 3 and refuses.
            int used = GetLocalUsedCount();
            if (used >= MaxFreeRuns)
                return false;
            SaveUsedCount(used + 1);
            return true;
        }

        /// <summary>
        /// Asks the server at StringTable.GetString603() and only raises the local count to match;
        /// it never lowers it or uses up a run locally.
        /// </summary>
        public static async Task SyncTrialAsync()
        {
            if (IsLicensed)
                return;
            var status = await FetchTrialStatusAsync(StringTable.GetString603(), false).ConfigureAwait(false);
            if (status != null && status.UsedCount > GetLocalUsedCount())
                SaveUsedCount(status.UsedCount);
        }

        /// <summary>
        /// A non-200 status, a network error or a bad body gives null, so callers fall back to
        /// local counting. Missing fields default to 0 or false, so a missing allowed flag means
        /// refusal.
        /// </summary>
        private static async Task<TrialStatus?> FetchTrialStatusAsync(string path, bool consume)
        {
            try
            {
                using var response = await PostAsync(ApiBaseUrl + path,
                    JsonSerializer.Serialize(new { machineCode = MachineCode })).ConfigureAwait(false);
                if (response == null || response.StatusCode != HttpStatusCode.OK)
                    return null;
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var root = doc.RootElement;
                return new TrialStatus
                {
                    UsedCount = root.TryGetProperty(StringTable.GetString604(), out var used) ? used.GetInt32() : 0,
                    MaxCount = root.TryGetProperty(StringTable.GetString605(), out var max) ? max.GetInt32() : 0,
                    Allowed = root.TryGetProperty(StringTable.GetString606(), out var allowed) && allowed.GetBoolean()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports 0 for licensed machines; otherwise it returns the highest local count, which can
        /// be above MaxFreeRuns.
        /// </summary>
        public static int GetUsedTrialCount()
        {
            if (IsLicensed)
                return 0;
            return GetLocalUsedCount();
        }

        // Licensed machines return int.MaxValue.
        public static int GetRemainingTrialCount()
        {
            if (IsLicensed)
                return int.MaxValue;
            // Clamped at zero: a local count of 5 gives Math.Max(0, 3 - 5) = 0.
            return Math.Max(0, MaxFreeRuns - GetUsedTrialCount());
        }

        /// <summary>
        /// The signed fields are LicenseeId, MachineCodeValue, IssuedAt and ExpiresAt, plus
        /// Signature itself. LicenseKey and ActivatedAt are set locally after verification.
        /// </summary>
        private class LicenseData
        {
            public string? LicenseKey { get; set; }
            public string? LicenseeId { get; set; }
            public string? MachineCodeValue { get; set; }
            public long IssuedAt { get; set; }
            public long ExpiresAt { get; set; }
            public string? Signature { get; set; }
            public long ActivatedAt { get; set; }      // when this record was last activated or refreshed
        }

        /// <summary>
        /// Wrapper that StoreLicenseRecord serializes and ParseJson expects, with the record under
        /// a "License" property.
        /// </summary>
        private class LicenseEnvelope
        {
            public LicenseData? License { get; set; }
        }

        /// <summary>
        /// Returned by ActivateAsync and ImportActivationFile; ErrorMessage is a localized string,
        /// set only when Success is false.
        /// </summary>
        public class ActivationResult
        {
            public bool Success;
            public string? ErrorMessage;
        }

        /// <summary>
        /// Persisted trial record; UsageSignature must equal ComputeLegacyActivationKey(UsageCount)
        /// for the count to be trusted.
        /// </summary>
        private class UsageRecord
        {
            public int UsageCount { get; set; }
            public string? UsageSignature { get; set; }
        }

        /// <summary>
        /// Built by FetchTrialStatusAsync from the server's JSON; UsedCount and Allowed drive the
        /// trial decisions.
        /// </summary>
        private class TrialStatus
        {
            public int UsedCount;
            public int MaxCount;
            public bool Allowed;
        }

        /// <summary>
        /// Shape of the trial log JSON; GetLocalUsedCount reads its Count.
        /// </summary>
        private class TrialUsageFile
        {
            public int Count { get; set; }
            public string? Checksum { get; set; }
        }
    }
}
