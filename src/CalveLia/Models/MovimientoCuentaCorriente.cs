/*
 * Customer account ledger entry holding an amount with the balance before and after it, optionally
 * linked to a sale; the date defaults to local time at creation.
 */
namespace CalveLia.Models;

public class MovimientoCuentaCorriente
{
    public int Id { get; set; }
    public int ClienteId { get; set; }
    public int? VentaId { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Tipo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public decimal SaldoAnterior { get; set; }
    public decimal SaldoNuevo { get; set; }
    public string? Notas { get; set; }
}
