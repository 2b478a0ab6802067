/*
 * Shows a label-printing dialog. It loads the shop settings and the active products from the
 * database and preselects a product. A preview of name, price and code follows the selection. The
 * print step hands the chosen product, copy count and settings to the print service. The settings
 * loaded at startup stay in a field, so printing uses the same printer configuration the dialog
 * shows.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;

namespace CalveLia.Views.Dialogs
{
    public partial class EtiquetasDialog : Window
    {
        /// <summary>
        /// Starts as an empty settings object, so printing still has a configuration when no
        /// settings row exists or loading fails.
        /// </summary>
        private ConfiguracionComercio _config = new ConfiguracionComercio();

        public EtiquetasDialog(Producto? productoInicial = null)
        {
            InitializeComponent();
            CargarConfigYProductos(productoInicial);
        }

        private void CargarConfigYProductos(Producto? productoInicial)
        {
            try
            {
                using var context = new AppDbContext();
                _config = context.Configuracion.FirstOrDefault() ?? new ConfiguracionComercio();
                
                // A blank printer name is shown as "Default" only in the text box; the stored
                // setting stays blank.
                TxtImpresora.Text = string.IsNullOrWhiteSpace(_config.ImpresoraEtiquetas) 
                    ? "Default" 
                    : _config.ImpresoraEtiquetas;

                var productos = context.Productos
                    .Where(p => p.Activo)
                    .OrderBy(p => p.Nombre)
                    .ToList();

                CmbProductos.ItemsSource = productos;
                
                // A product passed in is matched by Id against the loaded list, so it is selected
                // only if it is active. If it is not found, nothing is selected and the preview
                // stays empty. Without an initial product, the first product by name is selected.
                if (productoInicial != null)
                {
                    var match = productos.FirstOrDefault(p => p.Id == productoInicial.Id);
                    if (match != null)
                    {
                        CmbProductos.SelectedItem = match;
                    }
                }
                else if (productos.Any())
                {
                    CmbProductos.SelectedIndex = 0;
                }

                // The handler is attached after the initial selection, so the explicit call below
                // is what fills the first preview.
                CmbProductos.SelectionChanged += (s, e) => ActualizarPreview();
                ActualizarPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar productos y configuración: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ActualizarPreview()
        {
            if (CmbProductos.SelectedItem is Producto p)
            {
                TxtPreviewNombre.Text = p.Nombre;
                TxtPreviewPrecio.Text = $"${p.PrecioVenta:N0}";
                // The code line falls back in order: barcode, then internal code, then Id. For
                // example, a product with no barcode and internal code 123 shows "PLU: 123".
                TxtPreviewCodigo.Text = !string.IsNullOrWhiteSpace(p.CodigoBarra) 
                    ? "COD: " + p.CodigoBarra 
                    : (!string.IsNullOrWhiteSpace(p.CodigoInterno) ? "PLU: " + p.CodigoInterno : $"ID #{p.Id}");
            }
        }

        private void BtnImprimir_Click(object sender, RoutedEventArgs e)
        {
            if (CmbProductos.SelectedItem is not Producto seleccionado)
            {
                MessageBox.Show("Seleccione un producto para imprimir.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unparsable or non-positive input becomes one copy: "abc" fails to parse and leaves
            // 0, "-3" parses to -3, and both end as 1.
            int.TryParse(TxtCopias.Text, out int cantidad);
            if (cantidad <= 0) cantidad = 1;

            PrintService.ImprimirEtiquetaProducto(seleccionado, cantidad, _config);
            
            MessageBox.Show($"✓ {cantidad} etiqueta(s) enviada(s) a la impresora.", "Impresión Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => this.Close();

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            else if (e.Key == Key.Enter)
            {
                BtnImprimir_Click(sender, e);
            }
        }
    }
}
