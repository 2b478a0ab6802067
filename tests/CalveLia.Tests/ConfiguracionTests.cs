/*
 * Checks that ConfiguracionViewModel loads the saved shop settings, the printer list and the
 * users. It also checks that the scale port list still fills in when the configuration row is
 * missing.
 */
using CalveLia.Data;
using CalveLia.Services;
using CalveLia.ViewModels;
using Xunit;

namespace CalveLia.Tests;

public class ConfiguracionTests
{
    public ConfiguracionTests() => TestDb.Nueva();

    [Fact]
    public void Constructor_CargaLaConfiguracionGuardadaYLosUsuarios()
    {
        using (var db = new AppDbContext())
        {
            var cfg = db.Configuracion.First();
            cfg.NombreComercio = "Almacén Don Pepe";
            cfg.AnchoTicket = "58mm";
            cfg.BaudRateBalanza = 4800;
            cfg.ProtocoloBalanza = "Kretz";
            cfg.AutoImprimirTicket = false;
            db.SaveChanges();
        }

        var vm = new ConfiguracionViewModel();
        Assert.Equal("Almacén Don Pepe", vm.NombreComercio);
        Assert.Equal("58mm", vm.AnchoTicket);
        Assert.Equal(4800, vm.BaudRateBalanza);
        Assert.Equal("Kretz", vm.ProtocoloBalanza);
        Assert.False(vm.AutoImprimirTicket);
        // "Default" shows up among the printers even where none are installed.
        Assert.Contains("Default", vm.ImpresorasDisponibles);
        // Users are listed in this order: admin first, then cajero.
        Assert.Equal(new[] { "admin", "cajero" }, vm.Usuarios.Select(u => u.Username));

        // Sin fila de configuración, los puertos de la balanza se listan igual
        using (var db = new AppDbContext())
        {
            db.Configuracion.RemoveRange(db.Configuracion);
            db.SaveChanges();
        }
        // The ports come from ScaleService directly, not from the deleted row.
        Assert.Equal(ScaleService.GetPuertosDisponibles(), new ConfiguracionViewModel().PuertosDisponibles);
    }
}
