/*
 * Product record with barcode and internal codes, cost, retail and wholesale prices, stock levels,
 * a weighed-item flag, quick-button display settings, and an expiry date and lot.
 */
namespace CalveLia.Models;

public class Producto
{
    public int Id { get; set; }
    public string? CodigoBarra { get; set; }
    public string? CodigoInterno { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int? CategoriaId { get; set; }
    public decimal PrecioCosto { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal PrecioMayorista { get; set; }
    /// <summary>
    /// Stock is decimal, so fractional amounts such as 1.25 can be held.
    /// </summary>
    public decimal StockActual { get; set; }
    /// <summary>
    /// The minimum stock threshold starts at 5.
    /// </summary>
    public decimal StockMinimo { get; set; } = 5;
    public bool EsPesable { get; set; }
    public string UnidadMedida { get; set; } = "un";
    public bool BotonRapido { get; set; }
    public string ColorBoton { get; set; } = "#F57C00";
    public DateTime? FechaVencimiento { get; set; }
    public string? Lote { get; set; }
    public bool Activo { get; set; } = true;
}
