/*
 * Store-wide settings covering business identity, ticket text and width, printer names for
 * tickets, labels and A4, serial scale parameters and sale options. Many properties start with
 * preset values, while the optional identity fields start null.
 */
namespace CalveLia.Models;

public class ConfiguracionComercio
{
    public int Id { get; set; }
    public string NombreComercio { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string MensajeTicket { get; set; } = string.Empty;
    public string AnchoTicket { get; set; } = "80mm";
    public string ImpresoraTickets { get; set; } = "Default";
    public string? ImpresoraEtiquetas { get; set; } = "Default";
    public string? FormatoEtiqueta { get; set; } = "50x30mm";
    public string? ImpresoraA4 { get; set; } = "Default";
    public bool HabilitarBalanza { get; set; }
    /// <summary>
    /// ScaleService opens this port and falls back to COM1 when it is null.
    /// </summary>
    public string? PuertoBalanza { get; set; } = "COM1";
    public int BaudRateBalanza { get; set; } = 9600;
    /// <summary>
    /// The preset "Systel" has no case of its own in ScaleService's request table, so it sends the
    /// default request.
    /// </summary>
    public string? ProtocoloBalanza { get; set; } = "Systel";
    public string? AtajosTecladoJson { get; set; } = "{}";
    public bool PermitirDecimales { get; set; } = true;
    /// <summary>
    /// Starts at zero even though PermitirDecimales starts true.
    /// </summary>
    public int CantidadDecimales { get; set; }
    public bool AutoImprimirTicket { get; set; } = true;
}
