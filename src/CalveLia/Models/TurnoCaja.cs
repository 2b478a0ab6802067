/*
 * Cash shift record with opening and closing times, a starting float, sales totals per payment
 * method, other inflows and outflows, counted cash and a difference; the state starts as ABIERTO.
 * Expected cash adds the float, cash sales and inflows, then subtracts outflows, so 1000 + 5000 +
 * 200 − 300 = 5900. Card, QR and credit sales leave that figure unchanged.
 */
namespace CalveLia.Models;

public class TurnoCaja
{
    public int Id { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public DateTime FechaApertura { get; set; } = DateTime.Now;
    public DateTime? FechaCierre { get; set; }
    public decimal MontoInicial { get; set; }
    public decimal TotalVentasEfectivo { get; set; }
    public decimal TotalVentasTarjeta { get; set; }
    public decimal TotalVentasQr { get; set; }
    public decimal TotalVentasFiado { get; set; }
    public decimal TotalIngresos { get; set; }
    public decimal TotalEgresos { get; set; }
    public decimal? MontoRealEfectivo { get; set; }
    public decimal? Diferencia { get; set; }
    public string? Observaciones { get; set; }
    public string Estado { get; set; } = "ABIERTO";

    // Efectivo que debería haber en el cajón (calculado, no se guarda)
    public decimal MontoEsperadoEfectivo => MontoInicial + TotalVentasEfectivo + TotalIngresos - TotalEgresos;
}
