/*
 * Checks startup: database seeding and its repair on a second run, offline license and trial
 * handling, and reading the update manifest over HTTP. The tests delete the shared SQLite file
 * first, then change it behind the app's back with raw SQL or file edits. Each change is followed
 * by another call to the service, and the assertions check how it recovers or refuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CalveLia.Tests;

public class ArranqueTests
{
    [Fact]
    public void InitializeDatabase_SiembraUnaSolaVezYRecuperaColumnas()
    {
        // Calling it twice on a fresh file shows that seeding is not repeated: the counts below
        // would double otherwise.
        TestDb.Borrar();
        AppDbContext.InitializeDatabase();
        AppDbContext.InitializeDatabase();

        using (var db = new AppDbContext())
        {
            Assert.Equal(1, db.Configuracion.Count());
            Assert.Equal(2, db.Usuarios.Count());
            Assert.Equal(3, db.Clientes.Count());
            Assert.Equal(7, db.Categorias.Count());
            Assert.Equal(8, db.Productos.Count());
            var admin = db.Usuarios.Single(u => u.Username == "admin");
            Assert.DoesNotContain("admin123", admin.PasswordHash);
            Assert.True(Usuario.VerificarClave("admin123", admin.PasswordHash));
            Assert.True(Usuario.VerificarClave("1234", admin.Pin));
            // The stored string itself does not work as a password, so a leaked hash cannot be
            // typed in to log in.
            Assert.False(Usuario.VerificarClave(admin.PasswordHash, admin.PasswordHash));
            db.Database.ExecuteSqlRaw("ALTER TABLE \"Productos\" DROP COLUMN \"Lote\";");
            // Puts plain-text values in place, as old rows would have them; the block below
            // expects the next startup to hash them.
            db.Database.ExecuteSqlRaw("UPDATE \"Usuarios\" SET \"PasswordHash\" = 'cajero123', \"Pin\" = '0000' WHERE \"Username\" = 'cajero';");
        }

        AppDbContext.InitializeDatabase();

        using var conexion = new SqliteConnection($"Data Source={AppDbContext.DbPath}");
        conexion.Open();
        using var cmd = conexion.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Productos') WHERE name = 'Lote';";
        Assert.Equal(1L, (long)cmd.ExecuteScalar()!);

        // Las claves guardadas en texto plano por versiones anteriores pasan a hash
        using (var db = new AppDbContext())
        {
            var cajero = db.Usuarios.Single(u => u.Username == "cajero");
            Assert.NotEqual("0000", cajero.Pin);
            Assert.True(Usuario.VerificarClave("cajero123", cajero.PasswordHash));
            Assert.True(Usuario.VerificarClave("0000", cajero.Pin));
            db.Database.ExecuteSqlRaw("DROP TABLE \"MovimientosCaja\";");
        }
        // A whole missing table is not rebuilt: startup stops with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(AppDbContext.InitializeDatabase);
    }

    [Fact]
    public void Licencia_RechazaSerialesInvalidosYConfiaSoloEnElTrialFirmado()
    {
        // The cache is deleted before and after the test, so neither this run nor later ones see a
        // leftover license.
        string cache = Path.Combine(AppDbContext.AppDataFolder, "license_cache.json");
        TestDb.Borrar();
        File.Delete(cache);
        string hw = LicenciaService.GetHardwareId();
        string inst = LicenciaService.LoadOrCreateLicense().InstallationId;

        Assert.False(LicenciaService.ValidarLicencia(hw, inst, ""));
        Assert.False(LicenciaService.ValidarLicencia(hw, inst, "ANU-0000-0000-0000"));

        Assert.True(LicenciaService.IniciarTrial(hw));
        var trial = LicenciaService.GetCachedLicense();
        Assert.Equal("✓ Trial Activo", trial.Estado);
        // The 14.9 to 15 day range leaves room for the time passed since the trial started.
        Assert.InRange((trial.FechaVencimiento - DateTime.Now).TotalDays, 14.9, 15);

        // Changing one field in the cached JSON is enough for GetCachedLicense to reject the cache
        // and report "Sin Licencia".
        var editado = JsonNode.Parse(File.ReadAllText(cache))!;
        editado["TipoLicencia"] = "Licencia Vitalicia Offline";
        File.WriteAllText(cache, editado.ToJsonString());
        Assert.Equal("Sin Licencia", LicenciaService.GetCachedLicense().TipoLicencia);
        File.Delete(cache);
    }

    [Fact]
    public async Task VerificarActualizacion_LeeElManifiestoServido()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped so HttpListener can bind
        // the same number.
        var puerto = new TcpListener(IPAddress.Loopback, 0);
        puerto.Start();
        int numero = ((IPEndPoint)puerto.LocalEndpoint).Port;
        puerto.Stop();

        using var servidor = new HttpListener();
        servidor.Prefixes.Add($"http://127.0.0.1:{numero}/");
        servidor.Start();
        // The background task answers exactly one request with a fixed manifest, then closes the
        // response.
        var respuesta = Task.Run(async () =>
        {
            var ctx = await servidor.GetContextAsync();
            byte[] json = Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\",\"notas\":\"Nuevo cierre\",\"urlDescarga\":\"http://127.0.0.1/u.zip\"}");
            await ctx.Response.OutputStream.WriteAsync(json);
            ctx.Response.Close();
        });

        // The environment variable points UpdateService at the local server. The finally block
        // clears it so other tests use the default.
        Environment.SetEnvironmentVariable("CALVELIA_UPDATE_URL", $"http://127.0.0.1:{numero}/version.json");
        try
        {
            var info = await UpdateService.VerificarActualizacionAsync();
            // Awaiting the server task makes any error raised inside it fail the test.
            await respuesta;
            Assert.NotNull(info);
            Assert.Equal("9.9.9", info.Version);
            Assert.Equal("Nuevo cierre", info.ObtenerNotas());
            Assert.Equal("http://127.0.0.1/u.zip", info.ObtenerUrlDescarga());
        }
        finally
        {
            Environment.SetEnvironmentVariable("CALVELIA_UPDATE_URL", null);
        }
    }
}
