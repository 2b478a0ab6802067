/*
 * Covers the cash register screen: the banner and movement list with and without an open shift,
 * and the expected cash formula. It also covers compressed backups and their pruning. The
 * constructor reseeds the database before each test, because xUnit creates a new instance for
 * every test.
 */
using System.IO.Compression;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;
using CalveLia.ViewModels;
using Xunit;

namespace CalveLia.Tests;

public class CajaTests
{
    public CajaTests() => TestDb.Nueva();

    [Fact]
    public void Caja_CerradaSinMovimientos_AbiertaConMovimientosRecientesPrimero()
    {
        var cerrada = new CajaViewModel();
        Assert.StartsWith("🔒 Caja Cerrada", cerrada.EstadoCajaBanner);
        Assert.Empty(cerrada.Movimientos);

        using (var db = new AppDbContext())
        {
            var turno = new TurnoCaja { Usuario = "Cajero Turno Mañana", FechaApertura = DateTime.Now, MontoInicial = 1000, Estado = "ABIERTO" };
            db.TurnosCaja.Add(turno);
            // Saving first assigns turno.Id, which the movements below need for TurnoCajaId.
            db.SaveChanges();
            db.MovimientosCaja.Add(new MovimientoCaja { TurnoCajaId = turno.Id, Tipo = "INGRESO", Motivo = "primero", Monto = 10, Fecha = DateTime.Now.AddMinutes(-5) });
            db.MovimientosCaja.Add(new MovimientoCaja { TurnoCajaId = turno.Id, Tipo = "EGRESO", Motivo = "último", Monto = 20, Fecha = DateTime.Now });
            db.SaveChanges();
        }

        var abierta = new CajaViewModel();
        Assert.True(abierta.HayTurnoAbierto);
        Assert.Contains($"Turno Abierto #{abierta.TurnoActual!.Id}", abierta.EstadoCajaBanner);
        Assert.Contains("Cajero Turno Mañana", abierta.EstadoCajaBanner);
        // Newest movement first: the one dated five minutes earlier comes last.
        Assert.Equal(new[] { "último", "primero" }, abierta.Movimientos.Select(m => m.Motivo));
    }

    [Fact]
    public void MontoEsperadoEfectivo_CuentaSoloElEfectivo()
    {
        var turno = new TurnoCaja { MontoInicial = 1000, TotalVentasEfectivo = 500, TotalVentasTarjeta = 700, TotalVentasQr = 300, TotalVentasFiado = 200, TotalIngresos = 200, TotalEgresos = 100 };
        // 1000 opening + 500 cash sales + 200 income − 100 expenses = 1600. Card, QR and credit
        // sales are left out.
        Assert.Equal(1600, turno.MontoEsperadoEfectivo);
    }

    [Fact]
    public void Backup_ZipConLaBaseSeListaYSeGuardanLosUltimos30()
    {
        if (Directory.Exists(BackupService.BackupsFolder)) Directory.Delete(BackupService.BackupsFolder, true);
        Directory.CreateDirectory(BackupService.BackupsFolder);
        // Thirty empty zips with 10 ms gaps get distinct timestamps, so viejo_00 is the oldest.
        // After the new backup, 31 zips are cut back to 30.
        for (int i = 0; i < 30; i++)
        {
            File.WriteAllText(Path.Combine(BackupService.BackupsFolder, $"viejo_{i:D2}.zip"), "");
            Thread.Sleep(10);
        }

        // The view model is created before the backup, so the database has already been opened
        // when the zip is made.
        var vm = new CajaViewModel();
        string nombre = BackupService.CrearBackupComprimido("manual");

        // The pooled connections are closed, so Windows can open the file for the zip.
        Assert.DoesNotContain(new DirectoryInfo("/proc/self/fd").GetFiles(), fd => fd.LinkTarget == AppDbContext.DbPath);

        using (var zip = ZipFile.OpenRead(Path.Combine(BackupService.BackupsFolder, nombre)))
            Assert.Contains(zip.Entries, e => e.FullName == "calvelia.db");
        Assert.Equal(30, Directory.GetFiles(BackupService.BackupsFolder, "*.zip").Length);
        Assert.False(File.Exists(Path.Combine(BackupService.BackupsFolder, "viejo_00.zip")));

        vm.CargarBackups();
        // CargarBackups lists the newest backup first.
        Assert.Equal(nombre, vm.BackupsDisponibles[0]);
    }
}
