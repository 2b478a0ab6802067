/*
 * Main shell window that creates a MainViewModel for the given Usuario, makes it the DataContext,
 * and forwards each navigation button to Navegar with a fixed section key. Function keys are
 * caught in PreviewKeyDown, which tunnels from the window before focused children see the key, and
 * each recognised key is marked handled to stop further routing. Dialogs opened here are modal and
 * owned by this window. The held-sales and payment dialogs receive the shared PosVM, so they act
 * on the same ticket as the POS view.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.ViewModels;
using CalveLia.Views.Dialogs;

namespace CalveLia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The shared view model. Its PosVM holds the current ticket that the dialogs and the key
        /// shortcuts operate on.
        /// </summary>
        private readonly MainViewModel _vm;

        public MainWindow(Usuario usuario)
        {
            InitializeComponent();
            
            _vm = new MainViewModel(usuario);
            DataContext = _vm;
        }

        private void NavPos_Click(object sender, RoutedEventArgs e) => _vm.Navegar("pos");
        private void NavProductos_Click(object sender, RoutedEventArgs e) => _vm.Navegar("productos");
        private void NavClientes_Click(object sender, RoutedEventArgs e) => _vm.Navegar("clientes");
        private void NavCaja_Click(object sender, RoutedEventArgs e) => _vm.Navegar("caja");
        private void NavReportes_Click(object sender, RoutedEventArgs e) => _vm.Navegar("reportes");
        private void NavConfig_Click(object sender, RoutedEventArgs e) => _vm.Navegar("config");

        private void BtnAtajos_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AtajosDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void BtnVentasEspera_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VentasEsperaDialog(_vm.PosVM)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // WPF reports F10, and any key pressed with Alt, as Key.System and puts the real key
            // in SystemKey. Without this mapping, the F10 case would never match.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (k)
            {
                case Key.F1: // Atajos de Teclado
                    BtnAtajos_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F2: // Espera / Suspender Venta
                    _vm.PosVM.PausarVentaEnEspera();
                    e.Handled = true;
                    break;
                case Key.F3: // Recuperar Ventas en Espera
                    BtnVentasEspera_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.F4: // Clientes
                    _vm.Navegar("clientes");
                    e.Handled = true;
                    break;
                case Key.F5: // Vouchers / Reportes
                    _vm.Navegar("reportes");
                    e.Handled = true;
                    break;
                case Key.F6: // Productos
                    _vm.Navegar("productos");
                    e.Handled = true;
                    break;
                case Key.F8: // Corte X/Z o Estadísticas
                    _vm.Navegar("caja");
                    e.Handled = true;
                    break;
                case Key.F9: // Ventana Pesable (x Kilo)
                    {
                        // Takes the first active product with EsPesable set. If there is none, it
                        // builds an in-memory Producto priced at 5000 per kg, which is not added
                        // to this context.
                        using var db = new AppDbContext();
                        var productoBalanza = db.Productos.FirstOrDefault(p => p.EsPesable && p.Activo);

                        if (productoBalanza == null)
                        {
                            productoBalanza = new Producto
                            {
                                Nombre = "Producto Balanza (x Kg)",
                                PrecioVenta = 5000,
                                EsPesable = true,
                                UnidadMedida = "kg"
                            };
                        }

                        var pesableDlg = new PesableDialog(productoBalanza)
                        {
                            Owner = this
                        };

                        // A line is added only when the dialog is confirmed with a positive
                        // weight. For example, 0.25 kg of a product at 5000 is added as quantity
                        // 0.25 at unit price 5000.
                        if (pesableDlg.ShowDialog() == true && pesableDlg.CantidadKgCalculada > 0)
                        {
                            _vm.PosVM.AgregarAlCarrito(productoBalanza, pesableDlg.CantidadKgCalculada, productoBalanza.PrecioVenta);
                        }
                    }
                    e.Handled = true;
                    break;
                case Key.F10: // Cobrar Rápido
                    AbrirCobro();
                    e.Handled = true;
                    break;
                case Key.F11: // Pantalla Completa
                    _vm.ToggleFullscreen();
                    e.Handled = true;
                    break;
                case Key.F12: // Ir al POS
                    _vm.Navegar("pos");
                    e.Handled = true;
                    break;
                // Escape is marked handled only when the ticket has items; with an empty ticket it
                // keeps routing to the focused control.
                case Key.Escape: // Limpiar Carrito
                    if (_vm.PosVM.Items.Count > 0)
                    {
                        _vm.PosVM.CancelarTicket();
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Public entry point for payment that F10 also uses. An empty ticket shows a notice
        /// instead of opening CobroDialog.
        /// </summary>
        public void AbrirCobro()
        {
            if (_vm.PosVM.Items.Count == 0)
            {
                MessageBox.Show("El ticket está vacío. Agregue productos para cobrar.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new CobroDialog(_vm.PosVM)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }
    }
}
