/*
 * Shows one stored sale, with its customer and lines, and offers reprinting and a full return. The
 * sale is loaded in the constructor. A missing sale closes the window, and sales already returned
 * or cancelled are marked void with the return button disabled. A return reloads the sale in a new
 * context and checks its state again. It adds the stock back, books a cash outflow in the open
 * shift for cash sales, lowers the customer's debt for account sales and marks the sale DEVUELTA.
 * All of this is saved at once before a return slip prints.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using CalveLia.Data;
using CalveLia.Services;
using CalveLia.ViewModels;

namespace CalveLia.Views.Dialogs;

public partial class DetalleVentaDialog : Window
{
    private readonly int _ventaId;
    /// <summary>
    /// Copy loaded for display; reprinting uses it directly, while the return uses only its Id and
    /// reads everything else again.
    /// </summary>
    private CalveLia.Models.Venta? _venta;

    public DetalleVentaDialog(int ventaId)
    {
        InitializeComponent();
        _ventaId = ventaId;
        CargarVenta();
    }

    private void CargarVenta()
    {
        try
        {
            using var db = new AppDbContext();
            _venta = db.Ventas
                .Include(v => v.Cliente)
                .Include(v => v.Items)
                .FirstOrDefault(v => v.Id == _ventaId);

            if (_venta == null)
            {
                MessageBox.Show("No se encontró la venta seleccionada.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // The close is deferred to Loaded, so the window closes as soon as it is shown
                // after the error message.
                Loaded += (s, e) => Close();
                return;
            }

            TxtTituloTicket.Text = $"🧾 Comprobante Ticket #{_venta.NroTicket:D6}";
            TxtFechaCajero.Text = $"Fecha: {_venta.Fecha:dd/MM/yyyy HH:mm} | Cajero: {_venta.Usuario}";
            
            // A sale in either of these states is shown as void and cannot be returned again.
            if (_venta.Estado == "DEVUELTA" || _venta.Estado == "CANCELADA")
            {
                BadgeEstado.Background = new SolidColorBrush(Color.FromRgb(127, 29, 29));
                TxtEstado.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                TxtEstado.Text = "❌ ANULADA / DEVUELTA";
                BtnDevolver.IsEnabled = false;
            }

            TxtCliente.Text = _venta.Cliente?.Nombre ?? "Consumidor Final";
            TxtMedioPago.Text = _venta.MetodoPago;
            TxtTotal.Text = $"${_venta.Total:N0}";
            TxtGranTotal.Text = $"${_venta.Total:N0}";
            
            if (_venta.Descuento > 0)
            {
                TxtDescuentoInfo.Text = $"Descuento aplicado: ${_venta.Descuento:N0}";
            }
            else
            {
                TxtDescuentoInfo.Text = "Sin descuentos aplicados.";
            }

            TxtGananciaInfo.Text = $"Ganancia calculada de la venta: ${_venta.GananciaTotal:N0}";
            // Profit is shown only when the current role is ADMIN; it stays hidden if no main view
            // model exists.
            if (MainViewModel.Instance?.RolActual != "ADMIN")
            {
                TxtGananciaInfo.Visibility = Visibility.Collapsed;
            }

            GridDetalles.ItemsSource = _venta.Items;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al cargar venta: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnReimprimir_Click(object sender, RoutedEventArgs e)
    {
        if (_venta != null)
        {
            // Re-imprimir
            PrintService.ImprimirTicketVenta(_venta);
            MessageBox.Show($"✓ Ticket #{_venta.NroTicket:D6} enviado a la impresora.", "Reimpresión Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnDevolver_Click(object sender, RoutedEventArgs e)
    {
        if (_venta == null) return;

        var confirm = MessageBox.Show(
            $"¿Desea registrar la DEVOLUCIÓN TOTAL del Ticket #{_venta.NroTicket:D6} por ${_venta.Total:N0}?\n\n" +
            "• El stock de todos los artículos se reintegrará automáticamente.\n" +
            "• Si la venta fue en Efectivo, se registrará el egreso correspondiente en la caja del turno.",
            "Confirmar Devolución", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            using var db = new AppDbContext();
            var ventaDb = db.Ventas
                .Include(v => v.Items)
                .FirstOrDefault(v => v.Id == _venta.Id);

            // Checking the state again in the fresh context means a sale already returned exits
            // silently without restocking twice.
            if (ventaDb == null || ventaDb.Estado == "DEVUELTA" || ventaDb.Estado == "CANCELADA") return;

            // 1. Reincorporar Stock de artículos
            foreach (var item in ventaDb.Items)
            {
                if (item.ProductoId.HasValue)
                {
                    var p = db.Productos.FirstOrDefault(pr => pr.Id == item.ProductoId.Value);
                    if (p != null)
                    {
                        // Each line with a product adds its quantity back to stock; lines whose
                        // product no longer exists are skipped.
                        p.StockActual += item.Cantidad;
                    }
                }
            }

            // 2. Si fue efectivo, generar movimiento real de Egreso en la caja actual
            var turnoDb = db.TurnosCaja.FirstOrDefault(t => t.Estado == "ABIERTO");
            // The outflow goes to the shift open now, which may differ from the one where the sale
            // was recorded; with no open shift none is recorded.
            if (turnoDb != null)
            {
                if (ventaDb.MontoEfectivo > 0 || ventaDb.MetodoPago == "EFECTIVO")
                {
                    // The stored cash portion is used when set, otherwise the whole total.
                    decimal montoDevuelto = ventaDb.MontoEfectivo > 0 ? ventaDb.MontoEfectivo : ventaDb.Total;
                    db.MovimientosCaja.Add(new CalveLia.Models.MovimientoCaja
                    {
                        TurnoCajaId = turnoDb.Id,
                        Fecha = DateTime.Now,
                        Tipo = "EGRESO",
                        Motivo = $"Devolución / Anulación Ticket #{ventaDb.NroTicket:D6}",
                        Monto = montoDevuelto
                    });
                    turnoDb.TotalEgresos += montoDevuelto;
                }
            }

            // 3. Restar de la cuenta corriente del cliente si era Fiado
            if (ventaDb.ClienteId.HasValue && ventaDb.MontoFiado > 0)
            {
                var c = db.Clientes.FirstOrDefault(cl => cl.Id == ventaDb.ClienteId.Value);
                if (c != null)
                {
                    c.SaldoDeudor -= ventaDb.MontoFiado;
                    // The debt never drops below zero, e.g. 300 owed minus a 500 return gives 0.
                    if (c.SaldoDeudor < 0) c.SaldoDeudor = 0;
                }
            }

            // 4. Marcar Venta como ANULADA / DEVUELTA
            ventaDb.Estado = "DEVUELTA";
            // Stock, cash outflow, customer balance and the new state are saved in one call,
            // before printing.
            db.SaveChanges();

            // 5. Imprimir comprobante de devolución
            var conf = db.Configuracion.FirstOrDefault() ?? new CalveLia.Models.ConfiguracionComercio();
            PrintService.ImprimirTicketDevolucion(ventaDb, conf);

            MessageBox.Show($"✓ Devolución del Ticket #{ventaDb.NroTicket:D6} procesada con éxito.\nEl stock fue restablecido y se imprimió el comprobante de devolución.", 
                "Devolución Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);

            // Signals the opener that a return was processed.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al procesar devolución: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
