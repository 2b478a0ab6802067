/*
 * Asks for the weight of a product sold by the kilo and works out its price, or works back from an
 * amount of money to a weight. The final kilos and subtotal are exposed as properties for the
 * caller to read after the dialog returns true. When the shop settings enable a scale, the read
 * button is shown and one reading is taken on open. The weight and amount boxes update each other
 * through their TextChanged handlers, and a shared flag stops the box written by one calculation
 * from starting the other.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;
using System.Linq;

namespace CalveLia.Views.Dialogs
{
    public partial class PesableDialog : Window
    {
        public decimal SubtotalCalculado { get; private set; }
        /// <summary>
        /// Defaults to 1 kg to match the initial weight text. The calculations overwrite it, and an
        /// invalid weight sets it to 0 so Accept refuses.
        /// </summary>
        public decimal CantidadKgCalculada { get; private set; } = 1m;

        private readonly Producto _producto;
        private bool _updating = false;

        public PesableDialog(Producto producto)
        {
            InitializeComponent();
            _producto = producto;
            TxtProducto.Text = producto.Nombre;
            TxtPrecioKg.Text = $"Precio por Kg: ${producto.PrecioVenta:N0}";
            TxtPesoKg.Text = "1.000";
            
            // Verificar si tenemos balanza activa
            try
            {
                using var context = new AppDbContext();
                var cfg = context.Configuracion.FirstOrDefault();
                if (cfg != null && cfg.HabilitarBalanza)
                {
                    BtnLeerBalanza.Visibility = Visibility.Visible;
                    // Intentar auto-leer al abrir
                    var pesoAuto = ScaleService.LeerPesoDeBalanza(cfg);
                    // A reading that is null or not above zero leaves the 1.000 default in place.
                    if (pesoAuto.HasValue && pesoAuto.Value > 0)
                    {
                        TxtPesoKg.Text = pesoAuto.Value.ToString("0.000", CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    BtnLeerBalanza.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
            
            // Fills the total from whichever weight text is now in place, the default or the scale
            // reading.
            CalcularDesdePeso();

            TxtPesoKg.Focus();
            TxtPesoKg.SelectAll();

            // PreviewKeyDown reaches the window before the focused text box sees the key, so Enter
            // and Escape work from any field.
            this.PreviewKeyDown += PesableDialog_PreviewKeyDown;
        }

        private void PesableDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                BtnAceptar_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                this.Close();
                e.Handled = true;
            }
        }

        private void TxtPesoKg_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_updating) return;
            CalcularDesdePeso();
        }

        private void TxtMontoDinero_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_updating) return;
            CalcularDesdeMonto();
        }

        private void CalcularDesdePeso()
        {
            // The flag is raised for the whole calculation and cleared in finally, so the other
            // box's TextChanged handler never recalculates in the middle of this one.
            _updating = true;
            try
            {
                // Commas become dots and parsing uses the invariant culture, so "1,5" and "1.5"
                // both mean 1.5 kg. At a price of 2000 that gives a subtotal of 3000.
                var texto = TxtPesoKg.Text.Replace(',', '.');
                if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cantidad) && cantidad > 0)
                {
                    CantidadKgCalculada = cantidad;
                    SubtotalCalculado = decimal.Round(cantidad * _producto.PrecioVenta, 2);
                    TxtTotalCalculado.Text = $"${SubtotalCalculado:N0}";
                }
                else
                {
                    CantidadKgCalculada = 0;
                    SubtotalCalculado = 0;
                    TxtTotalCalculado.Text = "$0";
                }
            }
            finally { _updating = false; }
        }

        private void CalcularDesdeMonto()
        {
            _updating = true;
            try
            {
                var texto = TxtMontoDinero.Text.Replace(',', '.');
                if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal monto) && monto > 0)
                {
                    // A zero price or an invalid amount leaves the previous weight and subtotal
                    // untouched.
                    if (_producto.PrecioVenta > 0)
                    {
                        SubtotalCalculado = monto;
                        // The weight is rounded to three decimals while the typed amount stays the
                        // subtotal. For example, 1000 at 2990 per kg gives 0.334 kg with a
                        // subtotal of 1000. Writing the weight box below would otherwise
                        // recalculate the subtotal as 0.334 × 2990 = 998.66, which the flag
                        // prevents.
                        CantidadKgCalculada = decimal.Round(monto / _producto.PrecioVenta, 3);
                        TxtPesoKg.Text = CantidadKgCalculada.ToString("0.000", CultureInfo.InvariantCulture);
                        TxtTotalCalculado.Text = $"${SubtotalCalculado:N0}";
                    }
                }
            }
            finally { _updating = false; }
        }

        private void BtnLeerBalanza_Click(object sender, RoutedEventArgs e)
        {
            var peso = ScaleService.LeerPesoDeBalanza(null);
            // A positive reading replaces the weight text and recalculates the total. Anything
            // else only shows a message and keeps the current values.
            if (peso.HasValue && peso.Value > 0)
            {
                TxtPesoKg.Text = peso.Value.ToString("0.000", CultureInfo.InvariantCulture);
                CalcularDesdePeso();
            }
            else
            {
                MessageBox.Show("No se detectó peso en la balanza. Puede ingresar el peso o monto manualmente.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            // Accept is refused while the calculated weight is zero, which is the state an empty
            // or invalid weight leaves behind.
            if (CantidadKgCalculada <= 0)
            {
                MessageBox.Show("Ingrese un peso o monto válido mayor a cero.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
