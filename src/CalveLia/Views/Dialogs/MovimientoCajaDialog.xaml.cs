/*
 * Records a manual cash entry or withdrawal against one cash-register shift. The user picks the
 * kind with two buttons, types an amount and an optional reason, and saving adds a movement row
 * and raises the shift's income or expense total. The kind is kept as a string: "INGRESO" means
 * income, and any other value is treated as an expense. The button colours are refreshed from it
 * whenever it changes. Closing sets DialogResult, so the caller can tell Save from Cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalveLia.Data;
using CalveLia.Models;

namespace CalveLia.Views.Dialogs
{
    public partial class MovimientoCajaDialog : Window
    {
        private readonly int _turnoId;
        private string _tipo = "INGRESO";

        public MovimientoCajaDialog(int turnoId, string tipoInicial = "INGRESO")
        {
            InitializeComponent();
            _turnoId = turnoId;
            _tipo = tipoInicial;
            ActualizarEstiloBotones();
            TxtMonto.Focus();
            TxtMonto.SelectAll();
        }

        /// <summary>
        /// Each kind button carries its kind string in Tag; a click from a button without a string
        /// Tag changes nothing.
        /// </summary>
        private void BtnTipo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tipo)
            {
                _tipo = tipo;
                ActualizarEstiloBotones();
            }
        }

        private void ActualizarEstiloBotones()
        {
            // Both buttons are restyled on every call, so exactly one of them looks active.
            if (_tipo == "INGRESO")
            {
                BtnIngreso.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // Green
                BtnIngreso.Foreground = Brushes.White;
                BtnEgreso.Background = new SolidColorBrush(Color.FromRgb(34, 44, 60));
                BtnEgreso.Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            }
            else
            {
                BtnEgreso.Background = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red
                BtnEgreso.Foreground = Brushes.White;
                BtnIngreso.Background = new SolidColorBrush(Color.FromRgb(34, 44, 60));
                BtnIngreso.Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // The amount is parsed with the current culture. Zero, negative or unparsable input
            // keeps the dialog open with focus back on the amount box.
            if (!decimal.TryParse(TxtMonto.Text, out decimal monto) || monto <= 0)
            {
                MessageBox.Show("Por favor ingrese un monto válido mayor a 0.", "Monto Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtMonto.Focus();
                return;
            }

            string motivo = TxtMotivo.Text.Trim();
            if (string.IsNullOrWhiteSpace(motivo))
            {
                // An empty reason gets a default text matching the kind, so every stored movement
                // carries a reason.
                motivo = _tipo == "INGRESO" ? "Ingreso manual de efectivo" : "Retiro / Pago en efectivo";
            }

            try
            {
                using var context = new AppDbContext();
                var turno = context.TurnosCaja.Find(_turnoId);
                if (turno != null)
                {
                    var movimiento = new MovimientoCaja
                    {
                        TurnoCajaId = _turnoId,
                        Tipo = _tipo,
                        Monto = monto,
                        Motivo = motivo,
                        Fecha = DateTime.Now
                    };
                    
                    // The shift's running total is changed on the tracked entity and saved by the
                    // same SaveChanges call as the new movement. Both are written together, or
                    // neither is if the save throws.
                    if (_tipo == "INGRESO") turno.TotalIngresos += monto;
                    else turno.TotalEgresos += monto;

                    context.MovimientosCaja.Add(movimiento);
                    context.SaveChanges();
                }

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error guardando movimiento: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape and Enter reuse the button handlers and mark the key handled, so it does
                // not also reach the focused control.
                BtnCancelar_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                BtnGuardar_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
