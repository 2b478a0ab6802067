/*
 * Runs the checkout for the cart held by the POS view model: the cashier picks a payment method,
 * enters or taps the amount received, and sees the change update live. Confirming, by button or
 * Enter, goes through ProcesarVenta, which opens a shift if none is open and gives the sale the
 * next ticket number. It then saves the sale, its lines, the stock decrease, any customer debt and
 * the shift totals and cash movement. Finally it may print, clears the cart and closes. Escape or
 * the close button leave without writing anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;
using CalveLia.ViewModels;

namespace CalveLia.Views.Dialogs;

public partial class CobroDialog : Window
{
    /// <summary>
    /// Cart source: Total, Subtotal, Descuento, Items and the selected customer are read from here,
    /// and the cart is cleared here after a successful sale.
    /// </summary>
    private readonly PosViewModel _posVm;
    /// <summary>
    /// Holds one of EFECTIVO, TARJETA, QR or CUENTA_CORRIENTE, taken from the clicked button's Tag;
    /// cash is the default until another method is clicked.
    /// </summary>
    private string _metodoPago = "EFECTIVO";

    public CobroDialog(PosViewModel posVm)
    {
        InitializeComponent();
        _posVm = posVm;
        TxtTotalDisplay.Text = $"${_posVm.Total:N0}";
        TxtRecibido.Text = _posVm.Total.ToString("0");
        // The total is prefilled without decimals and selected, so typing a new amount replaces it
        // instead of appending.
        TxtRecibido.SelectAll();
        
        // Foco en el input de billetes
        Loaded += (s, e) => 
        {
            // Focus is set once the window has loaded so the selected amount can be overwritten
            // straight from the keyboard.
            TxtRecibido.Focus();
        };
    }

    private void Metodo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
        {
            // Only the method button's Tag is checked; any string is accepted and stored as is.
            _metodoPago = tag;
            
            // Resaltar botón seleccionado
            BtnEfectivo.Background = (_metodoPago == "EFECTIVO") ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 0)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 44, 60));
            // Each button gets the highlight color only when its tag matches the stored method;
            // the others are reset, so just one appears selected.
            BtnTarjeta.Background = (_metodoPago == "TARJETA") ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 0)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 44, 60));
            BtnQr.Background = (_metodoPago == "QR") ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 0)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 44, 60));
            BtnFiado.Background = (_metodoPago == "CUENTA_CORRIENTE") ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 0)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 44, 60));
            
            // Si es método digital, autocompletar el monto exacto de total
            if (_metodoPago != "EFECTIVO")
            {
                // Non-cash payments are taken as exact, so the received amount is reset to the
                // total; switching back to cash keeps this value.
                TxtRecibido.Text = _posVm.Total.ToString("0");
            }
        }
    }

    private void Bill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
        {
            // A bill button replaces the received amount rather than adding to it, e.g. tapping
            // 2000 twice still shows 2000; tags that are neither "exacto" nor a number do nothing.
            if (tag == "exacto")
            {
                TxtRecibido.Text = _posVm.Total.ToString("0");
            }
            else if (decimal.TryParse(tag, out decimal val))
            {
                TxtRecibido.Text = val.ToString("0");
            }
        }
    }

    private void TxtRecibido_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (decimal.TryParse(TxtRecibido.Text, out decimal recibido))
        {
            // Change is never negative: received 2000 on a 1550 total shows 450, received 1000
            // shows 0, and unparsable text shows $0.
            decimal vuelto = Math.Max(0, recibido - _posVm.Total);
            TxtVueltoDisplay.Text = $"${vuelto:N0}";
        }
        else
        {
            TxtVueltoDisplay.Text = "$0";
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter cobra e imprime
        if (e.Key == Key.Enter)
        {
            // Enter reuses the confirm-and-print path; the sender and event args are not used by
            // it.
            BtnConfirmarImprimir_Click(sender, e);
        }
        // Escape cierra sin cobrar
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void BtnConfirmarImprimir_Click(object sender, RoutedEventArgs e)
    {
        ProcesarVenta(imprimir: true);
    }

    private void BtnSoloCobrar_Click(object sender, RoutedEventArgs e)
    {
        ProcesarVenta(imprimir: false);
    }

    private void ProcesarVenta(bool imprimir)
    {
        // A customer-account sale needs a customer to carry the debt; without one nothing is
        // written and the dialog stays open.
        if (_metodoPago == "CUENTA_CORRIENTE" && _posVm.ClienteSeleccionado == null)
        {
            MessageBox.Show("Seleccione el cliente al que se anota la venta en cuenta corriente.", "Cliente Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A failed parse leaves recibido at 0. For cash, any amount under the total is raised to
        // the total, e.g. 1000 on 1550 is stored as 1550 with change 0.
        decimal.TryParse(TxtRecibido.Text, out decimal recibido);
        if (recibido < _posVm.Total && _metodoPago == "EFECTIVO")
        {
            recibido = _posVm.Total;
        }

        decimal vuelto = Math.Max(0, recibido - _posVm.Total);

        using var db = new AppDbContext();
        
        // Obtener turno de caja activo
        var turno = db.TurnosCaja.FirstOrDefault(t => t.Estado == "ABIERTO");
        if (turno == null)
        {
            turno = new TurnoCaja { Usuario = "Cajero", MontoInicial = 0 };
            db.TurnosCaja.Add(turno);
            // Saved at once so the new shift has an Id before the sale refers to it.
            db.SaveChanges();
        }

        // Generar NroTicket correlativo
        int nroTicket = db.Ventas.Max(v => (int?)v.NroTicket) ?? 1000;
        nroTicket++;

        // Consignar Venta
        var venta = new Venta
        {
            NroTicket = nroTicket,
            Subtotal = _posVm.Subtotal,
            Descuento = _posVm.Descuento,
            Total = _posVm.Total,
            GananciaTotal = _posVm.Items.Sum(it => (it.PrecioUnitario - it.PrecioCosto) * it.Cantidad),
            MetodoPago = _metodoPago,
            MontoEfectivo = _metodoPago == "EFECTIVO" ? _posVm.Total : 0,
            MontoTarjeta = _metodoPago == "TARJETA" ? _posVm.Total : 0,
            MontoQr = _metodoPago == "QR" ? _posVm.Total : 0,
            MontoFiado = _metodoPago == "CUENTA_CORRIENTE" ? _posVm.Total : 0,
            MontoRecibido = recibido,
            Vuelto = vuelto,
            ClienteId = _posVm.ClienteSeleccionado?.Id,
            TurnoCajaId = turno.Id,
            Usuario = MainViewModel.Instance?.UsuarioActualTexto ?? "Cajero",
            Fecha = DateTime.Now
        };
        // Saved separately so the sale gets its Id, which the items, account movement and cash
        // movement below need.
        db.Ventas.Add(venta);
        db.SaveChanges();

        // Consignar Items de la venta y actualizar Stock
        foreach (var it in _posVm.Items)
        {
            // Name, barcode and prices are copied into each line, so the ticket keeps the values
            // at the time of sale.
            db.VentasItems.Add(new VentaItem
            {
                VentaId = venta.Id,
                ProductoId = it.ProductoId,
                CodigoBarra = it.CodigoBarra,
                Nombre = it.Nombre,
                Cantidad = it.Cantidad,
                PrecioUnitario = it.PrecioUnitario,
                PrecioCosto = it.PrecioCosto,
                Subtotal = it.Subtotal,
                EsPesable = it.EsPesable
            });

            if (it.ProductoId.HasValue)
            {
                var p = db.Productos.Find(it.ProductoId.Value);
                if (p != null)
                {
                    // Stock is lowered by the sold quantity, which may be fractional for weighed
                    // items. Lines without a product id, or whose product is not found, change no
                    // stock.
                    p.StockActual -= it.Cantidad;
                }
            }
        }

        // Si es Cuenta Corriente (Fiado), sumar deuda al Cliente y generar movimiento
        if (_metodoPago == "CUENTA_CORRIENTE" && _posVm.ClienteSeleccionado != null)
        {
            var c = db.Clientes.Find(_posVm.ClienteSeleccionado.Id);
            if (c != null)
            {
                decimal anterior = c.SaldoDeudor;
                // The account movement records the balance before and after, e.g. 300 owed plus a
                // 500 sale gives 300 then 800.
                c.SaldoDeudor += _posVm.Total;
                
                db.MovimientosCuentaCorriente.Add(new MovimientoCuentaCorriente
                {
                    ClienteId = c.Id,
                    VentaId = venta.Id,
                    Tipo = "COMPRA_FIADA",
                    Monto = _posVm.Total,
                    SaldoAnterior = anterior,
                    SaldoNuevo = c.SaldoDeudor,
                    Notas = $"Ticket #{nroTicket}"
                });
            }
        }
        
        // Acumular en turno y movimientos de caja
        if (_metodoPago == "EFECTIVO") turno.TotalVentasEfectivo += _posVm.Total;
        else if (_metodoPago == "TARJETA") turno.TotalVentasTarjeta += _posVm.Total;
        else if (_metodoPago == "QR") turno.TotalVentasQr += _posVm.Total;
        else if (_metodoPago == "CUENTA_CORRIENTE") turno.TotalVentasFiado += _posVm.Total;

        // Both branches give VENTA followed by the method, e.g. VENTA QR.
        string tipoCaja = _metodoPago == "EFECTIVO" ? "VENTA EFECTIVO" : $"VENTA {_metodoPago}";
        db.MovimientosCaja.Add(new MovimientoCaja
        {
            TurnoCajaId = turno.Id,
            VentaId = venta.Id,
            Fecha = DateTime.Now,
            Tipo = tipoCaja,
            Motivo = $"Ticket #{nroTicket:D6} ({_metodoPago}) - {_posVm.Items.Count} art.",
            Monto = _posVm.Total
        });

        // One save commits the lines, stock changes, customer balance, shift totals and cash
        // movement together.
        db.SaveChanges();

        // Imprimir comprobante si corresponde
        var conf = db.Configuracion.FirstOrDefault() ?? new ConfiguracionComercio();
        // A ticket prints on request or whenever the shop settings turn on auto-printing; default
        // settings are used if none are stored.
        if (imprimir || conf.AutoImprimirTicket)
        {
            PrintService.ImprimirTicketVenta(venta, conf);
        }

        // Limpiar carrito, recarga panel y cerrar
        _posVm.Items.Clear();
        _posVm.Descuento = 0;
        // Totals are recomputed after clearing the cart so the POS screen shows an empty sale.
        _posVm.ActualizarTotales();

        MainViewModel.Instance?.ActualizarEstadoCaja();

        MessageBox.Show($"¡Venta #{nroTicket} registrada con éxito! Vuelto: ${vuelto:N0}", "Venta Finalizada", MessageBoxButton.OK, MessageBoxImage.Information);

        Close();
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
