/*
 * Cash-drawer movement tied to a shift and optionally to a sale, holding date, type, reason,
 * amount and an expense category that defaults to RETIRO_PROVEEDOR.
 */
namespace CalveLia.Models;

public class MovimientoCaja
{
    public int Id { get; set; }
    public int TurnoCajaId { get; set; }
    public int? VentaId { get; set; }
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string CategoriaGasto { get; set; } = "RETIRO_PROVEEDOR";
}
