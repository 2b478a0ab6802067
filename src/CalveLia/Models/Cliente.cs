/*
 * Customer record with contact details, a credit limit, an outstanding balance and notes; new
 * instances start active.
 */
namespace CalveLia.Models;

public class Cliente
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Alias { get; set; }
    public string? Telefono { get; set; }
    public string? Direccion { get; set; }
    public decimal LimiteCredito { get; set; }
    public decimal SaldoDeudor { get; set; }
    public string? Notas { get; set; }
    public bool Activo { get; set; } = true;
}
