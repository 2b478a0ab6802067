/*
 * Sale header with ticket number, optional customer, shift, price breakdown, amounts per payment
 * method, cash received and change, and its line items; the state starts as COMPLETADA.
 */
namespace CalveLia.Models;

public class Venta
{
    public int Id { get; set; }
    public int NroTicket { get; set; }
    public DateTime Fecha { get; set; }
    public int? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public int TurnoCajaId { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    public decimal GananciaTotal { get; set; }
    public string MetodoPago { get; set; } = string.Empty;
    public decimal MontoEfectivo { get; set; }
    public decimal MontoTarjeta { get; set; }
    public decimal MontoQr { get; set; }
    public decimal MontoFiado { get; set; }
    public decimal MontoRecibido { get; set; }
    public decimal Vuelto { get; set; }
    public string Estado { get; set; } = "COMPLETADA";
    /// <summary>
    /// Starts as an empty list, so items can be added without a null check.
    /// </summary>
    public List<VentaItem> Items { get; set; } = new();
}
