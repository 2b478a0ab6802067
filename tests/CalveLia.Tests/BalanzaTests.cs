/*
 * Checks scale support: decoding of weighed-item barcodes and reading a weight over a serial port.
 * The serial tests use socat to create a pseudo-terminal linked at a temp path. Its other end is
 * either a perl stub that sends a weight or a second, silent terminal, and ScaleService reads from
 * the linked path.
 */
using System.Diagnostics;
using CalveLia.Models;
using CalveLia.Services;
using Xunit;

namespace CalveLia.Tests;

public class BalanzaTests
{
    [Fact]
    public void Decodificar_EtiquetaDeBalanzaDaPluValorYKilos()
    {
        // Both 13-digit forms must decode to the same PLU, amount and kilograms.
        foreach (var codigo in new[] { "2000501012345", "0200501012345" })
        {
            var res = ScaleDecoder.Decodificar(codigo);
            Assert.True(res.EsBalanza);
            Assert.Equal("501", res.CodigoPlu);
            Assert.Equal(12.34m, res.ValorNumerico);
            Assert.Equal(1.234m, res.CantidadKg);
        }

        // A 12-digit code and an ordinary product barcode are both rejected as scale labels.
        Assert.False(ScaleDecoder.Decodificar("200050101234").EsBalanza);
        Assert.False(ScaleDecoder.Decodificar("7790895000430").EsBalanza);
    }

    [Fact]
    public void LeerPesoDeBalanza_LeeElPesoDelPuertoSerie()
    {
        Assert.Equal(1.250m, LeerTrasSocat(puerto => $"EXEC:perl {Stub()} 1.250"));
    }

    [Fact]
    public void LeerPesoDeBalanza_SinRespuestaDevuelveNull()
    {
        // No program writes to the other end, so the read gets no data and returns null.
        Assert.Null(LeerTrasSocat(puerto => $"PTY,link={puerto}-muda,raw,echo=0"));
    }

    // Abre con socat una pseudo-terminal para el puerto de la balanza y lee el peso por ella
    private static decimal? LeerTrasSocat(Func<string, string> otroExtremo)
    {
        string puerto = Path.Combine(Directory.CreateTempSubdirectory().FullName, "balanza");
        var psi = new ProcessStartInfo("socat");
        psi.ArgumentList.Add($"PTY,link={puerto},raw,echo=0");
        psi.ArgumentList.Add(otroExtremo(puerto));
        using var socat = Process.Start(psi)!;
        try
        {
            // Waits up to 50 × 100 ms = 5 s for socat to create the link. If it never appears, the
            // read simply runs against a missing port.
            for (int i = 0; i < 50 && !File.Exists(puerto); i++) Thread.Sleep(100);
            var cfg = new ConfiguracionComercio { PuertoBalanza = puerto, BaudRateBalanza = 9600, ProtocoloBalanza = "Kretz" };
            return ScaleService.LeerPesoDeBalanza(cfg);
        }
        finally { socat.Kill(); }
    }

    private static string Stub()
    {
        // Walks up from the test output folder until it finds stubs/balanza.pl. At the file system
        // root Parent is null, and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "balanza.pl"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "balanza.pl");
    }
}
