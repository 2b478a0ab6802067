/*
 * Manages licensing by deriving a short hardware fingerprint, keeping a per-installation id in
 * license.json and recording activations in a signed license_cache.json under the user's
 * ApplicationData folder. ValidarLicencia first posts the serial to an online endpoint. If that
 * throws or returns a non-success status, it compares the serial with hashes built from the salt,
 * hardware id and installation id for annual, monthly and lifetime formats, and finally accepts a
 * still-current cached validation. Online and offline activations and the trial each write a cache
 * entry signed by GenerateSignature, and GetCachedLicense discards any entry whose signature does
 * not recompute.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace CalveLia.Services
{
    /// <summary>
    /// InstallationId is created once by LoadOrCreateLicense and goes, together with the hardware
    /// id, into every offline serial hash.
    /// </summary>
    public class LicenseData
    {
        public string InstallationId { get; set; } = string.Empty;
        public string LicenseSerial { get; set; } = string.Empty;
    }

    /// <summary>
    /// The defaults describe an unvalidated license, and FechaVencimiento defaults to
    /// DateTime.MinValue, so a default record is already expired. The signature covers ComercioId,
    /// TipoLicencia, FechaVencimiento, NombreComercio and LimiteTerminales only, so Estado and
    /// TerminalesActivas are not protected by it.
    /// </summary>
    public class CachedLicenseInfo
    {
        public Guid ComercioId { get; set; } = Guid.Empty;
        public string TipoLicencia { get; set; } = "Sin Licencia";
        public string Estado { get; set; } = "✗ No Validada";
        public DateTime FechaVencimiento { get; set; }
        public string NombreComercio { get; set; } = string.Empty;
        public int LimiteTerminales { get; set; } = 1;
        public int TerminalesActivas { get; set; } = 1;
        public string Signature { get; set; } = string.Empty;
    }

    public static class LicenciaService
    {
        private static readonly string LicenseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalveLia");
        private static readonly string LicenseFilePath = Path.Combine(LicenseDirectory, "license.json");
        private static readonly string CacheFilePath = Path.Combine(LicenseDirectory, "license_cache.json");

        private const string Salt = "YOUR_LICENSE_SALT";
        private const string ApiUrl = "https://licencias.example/api/licencia/activar";

        /// <summary>
        /// Uses the registry MachineGuid, keeps the constant when the key or value is absent, and
        /// switches to machine name plus processor count if the read throws. Returns the first 16
        /// hex characters (8 bytes) of the SHA-256 of that text, in uppercase because
        /// Convert.ToHexString emits uppercase.
        /// </summary>
        public static string GetHardwareId()
        {
            string machineGuid = "CALVELIA-HWID";
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key != null)
                {
                    var val = key.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrEmpty(val)) machineGuid = val;
                }
            }
            catch
            {
                machineGuid = Environment.MachineName + "-" + Environment.ProcessorCount;
            }

            using var sha256 = SHA256.Create();
            byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineGuid));
            string full = Convert.ToHexString(hashBytes);
            return full.Substring(0, 16);
        }

        /// <summary>
        /// Returns the stored data only when the file parses and has a non-empty InstallationId. A
        /// missing, unreadable or invalid file yields a new six-digit id from 100000 to 999998 (the
        /// upper bound of Next is exclusive), which overwrites the file and changes every expected
        /// offline serial.
        /// </summary>
        public static LicenseData LoadOrCreateLicense()
        {
            Directory.CreateDirectory(LicenseDirectory);

            if (File.Exists(LicenseFilePath))
            {
                try
                {
                    string json = File.ReadAllText(LicenseFilePath);
                    var data = JsonSerializer.Deserialize<LicenseData>(json);
                    if (data != null && !string.IsNullOrEmpty(data.InstallationId))
                        return data;
                }
                catch { /* fallback */ }
            }

            string randomId = new Random().Next(100000, 999999).ToString();
            var newData = new LicenseData { InstallationId = randomId };
            SaveLicense(newData);
            return newData;
        }

        /// <summary>
        /// Overwrites license.json with indented JSON, creating the folder first.
        /// </summary>
        public static void SaveLicense(LicenseData data)
        {
            Directory.CreateDirectory(LicenseDirectory);
            string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(LicenseFilePath, json);
        }

        /// <summary>
        /// Never returns null: a missing file, a read or parse error, or a signature mismatch all
        /// produce a fresh default record.
        /// </summary>
        public static CachedLicenseInfo GetCachedLicense()
        {
            if (File.Exists(CacheFilePath))
            {
                try
                {
                    string json = File.ReadAllText(CacheFilePath);
                    var info = JsonSerializer.Deserialize<CachedLicenseInfo>(json);
                    if (info != null && VerifySignature(info))
                        return info;
                }
                catch { /* fallback */ }
            }
            return new CachedLicenseInfo();
        }

        public static string UltimoMensajeError { get; set; } = "Serial de licencia no válido o expirado.";

        /// <summary>
        /// A blank serial fails at once. Otherwise the serial is trimmed and uppercased once, so
        /// every later comparison sees the same text.
        /// </summary>
        public static bool ValidarLicencia(string hardwareId, string installationId, string serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) return false;
            string inputSerial = serial.Trim().ToUpper();

            // 1. Intentar activación online
            try
            {
                using var httpClient = new HttpClient();
                // The short timeout bounds this blocking call, and a timeout throws into the catch
                // below so the offline checks still run.
                httpClient.Timeout = TimeSpan.FromSeconds(3);
                var payload = new
                {
                    serial = inputSerial,
                    hardwareId = hardwareId.ToUpper(),
                    pcName = Environment.MachineName,
                    software = "CalveLia"
                };

                // The async call is blocked on synchronously. A non-success status skips the block
                // without throwing and falls through to the offline checks.
                var response = httpClient.PostAsJsonAsync(ApiUrl, payload).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;

                    // Absent fields get defaults, such as expiry one year from now and a terminal
                    // count of 1. A field of the wrong JSON type, or a body that is not JSON,
                    // throws and sends control to the offline checks.
                    string nombreComercio = root.TryGetProperty("nombreComercio", out var nc) ? nc.GetString() ?? "Kiosko & Almacén LORVOTRO" : "Kiosko & Almacén LORVOTRO";
                    string tipoLicencia = root.TryGetProperty("tipoLicencia", out var tl) ? tl.GetString() ?? "Mensual" : "Mensual";
                    DateTime fechaVencimiento = root.TryGetProperty("fechaVencimiento", out var fv) ? fv.GetDateTime() : DateTime.Now.AddYears(1);
                    int limiteTerminales = root.TryGetProperty("limiteTerminales", out var lt) ? lt.GetInt32() : 1;
                    int terminalesActivas = root.TryGetProperty("terminalesActivas", out var ta) ? ta.GetInt32() : 1;

                    // ComercioId is a new random Guid on every activation and is not read from the
                    // response.
                    var onlineInfo = new CachedLicenseInfo
                    {
                        ComercioId = Guid.NewGuid(),
                        TipoLicencia = tipoLicencia,
                        Estado = "✓ Validada Cloud (" + tipoLicencia + ")",
                        FechaVencimiento = fechaVencimiento,
                        NombreComercio = nombreComercio,
                        LimiteTerminales = limiteTerminales,
                        TerminalesActivas = terminalesActivas
                    };
                    // The signature must be computed after every signed field is set, or
                    // VerifySignature would later reject the entry.
                    onlineInfo.Signature = GenerateSignature(onlineInfo);
                    Directory.CreateDirectory(LicenseDirectory);
                    File.WriteAllText(CacheFilePath, JsonSerializer.Serialize(onlineInfo));
                    return true;
                }
            }
            catch { /* Timeout / Sin internet, continuar a verificación local hasheada */ }

            // 2. Evaluar validación offline (Anual 'ANU-' y Mensual 'MEN-')
            string rawAnual = Salt + "ANU" + "AL" + hardwareId.Trim().ToUpper() + installationId.Trim();
            // The annual input is salt, "ANU"+"AL", the trimmed uppercased hardware id and the
            // trimmed installation id. The matching serial is the prefix plus the first 12 hash
            // hex characters in three groups of four, e.g. ANU-XXXX-XXXX-XXXX.
            if (CheckOfflineMatch(rawAnual, "ANU-", inputSerial))
            {
                return SaveOfflineCache("Licencia Anual Offline", DateTime.Now.AddYears(1), "✓ Validada Offline (1 Año)");
            }

            string rawMensual = Salt + "MEN" + "SUAL" + hardwareId.Trim().ToUpper() + installationId.Trim();
            // The monthly check builds its input the same way with "MEN"+"SUAL" and grants 30 days
            // from now.
            if (CheckOfflineMatch(rawMensual, "MEN-", inputSerial))
            {
                return SaveOfflineCache("Licencia Mensual Offline", DateTime.Now.AddDays(30), "✓ Validada Offline (30 Días)");
            }

            // 3. Evaluar validación offline (Vitalicia clásica de 14 dígitos - retrocompatibilidad)
            string rawClassic = Salt + hardwareId.Trim().ToUpper() + installationId.Trim();
            // The lifetime hash has no type marker and accepts two forms from one hash: four
            // groups of four hex characters with no prefix, or "VIT-" followed by three groups.
            using var sha = SHA256.Create();
            try
            {
                byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(rawClassic));
                string fullHash = Convert.ToHexString(hashBytes);
                string generatedClassic = $"{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}-{fullHash.Substring(12, 4)}";
                string generatedVit = $"VIT-{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}";
                
                if (string.Equals(generatedClassic, inputSerial, StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(generatedVit, inputSerial, StringComparison.OrdinalIgnoreCase))
                {
                    // A lifetime license is stored as expiring 50 years from now.
                    return SaveOfflineCache("Licencia Vitalicia Offline", DateTime.Now.AddYears(50), "✓ Validada Offline (Vitalicia)");
                }

                // When no serial matches, an earlier cache entry still passes if its Estado starts
                // with "✓ Validada" and it is lifetime or unexpired. Trial entries start with "✓
                // Trial Activo", so they never pass here.
                var cached = GetCachedLicense();
                if (cached.Estado.StartsWith("✓ Validada") && (cached.TipoLicencia.Contains("Vitalicia") || cached.FechaVencimiento > DateTime.Now))
                    return true;
            }
            finally
            {
                sha.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Hashes raw with SHA-256 and formats the prefix plus the first 12 uppercase hex
        /// characters in groups of four, then compares the result with the input, ignoring case.
        /// </summary>
        private static bool CheckOfflineMatch(string raw, string prefix, string inputSerial)
        {
            using var sha = SHA256.Create();
            byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            string fullHash = Convert.ToHexString(hashBytes);
            string generated = $"{prefix}{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}";
            return string.Equals(generated, inputSerial, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always returns true so callers can return its result directly. A failed file write
        /// throws to the caller instead.
        /// </summary>
        private static bool SaveOfflineCache(string tipo, DateTime vence, string estado)
        {
            var info = new CachedLicenseInfo
            {
                ComercioId = Guid.NewGuid(),
                TipoLicencia = tipo,
                Estado = estado,
                FechaVencimiento = vence,
                NombreComercio = "Kiosko LORVOTRO (Activo)",
                LimiteTerminales = 1,
                TerminalesActivas = 1
            };
            info.Signature = GenerateSignature(info);
            Directory.CreateDirectory(LicenseDirectory);
            File.WriteAllText(CacheFilePath, JsonSerializer.Serialize(info));
            return true;
        }

        /// <summary>
        /// An existing unexpired trial is kept as it is. Otherwise the cache, whatever it held, is
        /// replaced by a new trial lasting 15 days from now.
        /// </summary>
        public static bool IniciarTrial(string hardwareId)
        {
            var cached = GetCachedLicense();
            if (cached.Estado.Contains("Trial Activo") && cached.FechaVencimiento > DateTime.Now) return true;

            var trialInfo = new CachedLicenseInfo
            {
                ComercioId = Guid.NewGuid(),
                TipoLicencia = "Periodo de Prueba (15 Días)",
                Estado = "✓ Trial Activo",
                FechaVencimiento = DateTime.Now.AddDays(15),
                NombreComercio = "Kiosko LORVOTRO (Demo)",
                LimiteTerminales = 1,
                TerminalesActivas = 1
            };
            trialInfo.Signature = GenerateSignature(trialInfo);
            Directory.CreateDirectory(LicenseDirectory);
            File.WriteAllText(CacheFilePath, JsonSerializer.Serialize(trialInfo));
            return true;
        }

        /// <summary>
        /// Fields are joined with '|' and the salt. The expiry uses the round-trip "O" format so
        /// its full precision enters the hash, and the result is 64 uppercase hex characters.
        /// </summary>
        private static string GenerateSignature(CachedLicenseInfo info)
        {
            string raw = $"{info.ComercioId}|{info.TipoLicencia}|{info.FechaVencimiento:O}|{info.NombreComercio}|{info.LimiteTerminales}|{Salt}";
            using var sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// An empty signature is rejected. Otherwise the signature is recomputed from the current
        /// field values and compared ignoring case, so changing any signed field invalidates the
        /// entry.
        /// </summary>
        private static bool VerifySignature(CachedLicenseInfo info)
        {
            if (string.IsNullOrEmpty(info.Signature)) return false;
            string recomputed = GenerateSignature(info);
            return string.Equals(recomputed, info.Signature, StringComparison.OrdinalIgnoreCase);
        }
    }
}
