/*
 * Code-behind for the point-of-sale view. It keeps keyboard focus on TxtScanner and hands scanner
 * input, suggestion picks and category tab clicks to the PosViewModel in the DataContext. It also
 * opens CobroDialog for payment. Each handler first checks that the DataContext is a PosViewModel
 * and does nothing otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalveLia.Models;
using CalveLia.ViewModels;
using CalveLia.Views.Dialogs;

namespace CalveLia.Views
{
    public partial class PosView : UserControl
    {
        public PosView()
        {
            InitializeComponent();
            // Focus is set on Loaded because the text box cannot take keyboard focus before it is
            // loaded. From then on, scanner input goes straight into it.
            Loaded += (s, e) => TxtScanner.Focus();
            PreviewKeyDown += PosView_PreviewKeyDown;
        }

        private void PosView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.F10 || k == Key.F1)
            {
                BtnCobrar_Click(sender, e);
                e.Handled = true;
            }
        }

        private void TxtScanner_KeyDown(object sender, KeyEventArgs e)
        {
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            // Enter is processed but not marked handled, so it keeps routing to ancestor elements.
            if (k == Key.Enter)
            {
                if (DataContext is PosViewModel vm)
                {
                    vm.ProcesarScanner();
                }
            }
            else if (k == Key.F10 || k == Key.F1)
            {
                BtnCobrar_Click(sender, e);
                e.Handled = true;
            }
        }

        private void ListBoxSugerencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only when the new selection is a Producto; a cleared selection (null) is
            // ignored.
            if (sender is ListBox lb && lb.SelectedItem is Producto p)
            {
                if (DataContext is PosViewModel vm)
                {
                    vm.SeleccionarSugerencia(p);
                    TxtScanner.Focus();
                }
            }
        }

        private void CatTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Categoria cat)
            {
                if (DataContext is PosViewModel vm)
                {
                    // The category is assigned first so that CargarBotonesRapidos runs with the
                    // new selection already in place.
                    vm.CategoriaSeleccionada = cat;
                    vm.CargarBotonesRapidos();
                }
            }
        }

        private void BtnCobrar_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is PosViewModel vm)
            {
                if (vm.Items.Count == 0)
                {
                    MessageBox.Show("El ticket está vacío. Agregue productos para cobrar.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new CobroDialog(vm)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
                // Focus returns to the scanner box after the modal dialog closes, whatever its
                // result.
                TxtScanner.Focus();
            }
        }

        private void BtnDevolucionPos_Click(object sender, RoutedEventArgs e)
        {
            // Sends the user to the reports section, where ReportesView's return button opens the
            // sale detail dialog.
            MainViewModel.Instance?.Navegar("reportes");
        }
    }
}
