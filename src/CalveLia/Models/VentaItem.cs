/*
 * Sale line storing the code, name, quantity, unit price, cost, subtotal and weighed flag;
 * ProductoId is nullable.
 */
namespace CalveLia.Models;

public class VentaItem
{
    public int Id { get; set; }
    public int VentaId { get; set; }
    public int? ProductoId { get; set; }
    public string? CodigoBarra { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal PrecioCosto { get; set; }
    public decimal Subtotal { get; set; }
    public bool EsPesable { get; set; }
}
