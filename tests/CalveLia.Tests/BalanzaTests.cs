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
        foreach (var codigo in new[] { "2000501012345", "0200501012345" })
        {
            var res = ScaleDecoder.Decodificar(codigo);
            Assert.True(res.EsBalanza);
            Assert.Equal("501", res.CodigoPlu);
            Assert.Equal(12.34m, res.ValorNumerico);
            Assert.Equal(1.234m, res.CantidadKg);
        }

        Assert.False(ScaleDecoder.Decodificar("200050101234").EsBalanza);
        Assert.False(ScaleDecoder.Decodificar("7790895000430").EsBalanza);
    }

    [Fact]
    public void LeerPesoDeBalanza_LeeElPesoDelPuertoSerie()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        string puerto = Path.Combine(carpeta, "balanza");
        using var socat = IniciarSocat($"PTY,link={puerto},raw,echo=0", $"EXEC:perl {Stub()} 1.250", puerto);
        try
        {
            var cfg = new ConfiguracionComercio { PuertoBalanza = puerto, BaudRateBalanza = 9600, ProtocoloBalanza = "Kretz" };
            Assert.Equal(1.250m, ScaleService.LeerPesoDeBalanza(cfg));
        }
        finally { socat.Kill(); }
    }

    [Fact]
    public void LeerPesoDeBalanza_SinRespuestaDevuelveNull()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        string puerto = Path.Combine(carpeta, "balanza");
        using var socat = IniciarSocat($"PTY,link={puerto},raw,echo=0", $"PTY,link={puerto}-muda,raw,echo=0", puerto);
        try
        {
            var cfg = new ConfiguracionComercio { PuertoBalanza = puerto, BaudRateBalanza = 9600, ProtocoloBalanza = "Systel" };
            Assert.Null(ScaleService.LeerPesoDeBalanza(cfg));
        }
        finally { socat.Kill(); }
    }

    private static Process IniciarSocat(string a, string b, string puerto)
    {
        var psi = new ProcessStartInfo("socat");
        psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(b);
        var proceso = Process.Start(psi)!;
        for (int i = 0; i < 50 && !File.Exists(puerto); i++) Thread.Sleep(100);
        return proceso;
    }

    private static string Stub()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "balanza.pl"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "balanza.pl");
    }
}
