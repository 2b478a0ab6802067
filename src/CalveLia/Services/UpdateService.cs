/*
 * Checks for a newer version by downloading a JSON manifest and mapping it to UpdateInfo. Its
 * helpers return fallback notes and an empty download link when those fields are absent. The
 * CALVELIA_UPDATE_URL environment variable, when set, replaces the built-in manifest address. A
 * network error, a timeout or malformed JSON all give null.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalveLia.Services
{
    public class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public string? Notas { get; set; }
        public string? UrlDescarga { get; set; }

        public string ObtenerNotas() => string.IsNullOrWhiteSpace(Notas) ? "Mejoras generales y correcciones." : Notas;

        public string ObtenerUrlDescarga() => UrlDescarga ?? string.Empty;
    }

    public static class UpdateService
    {
        private const string ManifestUrl = "https://actualizaciones.example/api/calvelia/version.json";

        public static async Task<UpdateInfo?> VerificarActualizacionAsync()
        {
            try
            {
                using var httpClient = new HttpClient();
                // The three-second cap keeps a slow or unreachable server from holding up the
                // caller for long.
                httpClient.Timeout = TimeSpan.FromSeconds(3);
                string url = Environment.GetEnvironmentVariable("CALVELIA_UPDATE_URL") ?? ManifestUrl;
                string json = await httpClient.GetStringAsync(url);
                return JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch { return null; }
        }
    }
}
