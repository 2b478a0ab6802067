/*
 * Parked sale holding a label, an optional customer, a discount and its items serialized as one
 * JSON string.
 */
namespace CalveLia.Models;

public class VentaEnEspera
{
    public int Id { get; set; }
    public string Etiqueta { get; set; } = string.Empty;
    public DateTime Fecha { get; set; } = DateTime.Now;
    public int? ClienteId { get; set; }
    public string ItemsJson { get; set; } = string.Empty;
    public decimal Descuento { get; set; }
}
