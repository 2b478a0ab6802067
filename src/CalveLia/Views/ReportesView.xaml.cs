/*
 * Sales report code-behind. Row double-click, the detail button and the return button all open
 * DetalleVentaDialog for the chosen Venta's Id, while reprint goes to the view model. Row buttons
 * find their Venta through their own DataContext. When the detail dialog returns true, the reports
 * are reloaded so that changes made there show in the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalveLia.Models;
using CalveLia.ViewModels;
using CalveLia.Views.Dialogs;

namespace CalveLia.Views
{
    public partial class ReportesView : UserControl
    {
        public ReportesView()
        {
            InitializeComponent();
        }

        private void GridHistorialVentas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ReportesViewModel vm && vm.VentaSeleccionada != null)
            {
                AbrirDetalle(vm.VentaSeleccionada.Id);
            }
        }

        private void BtnVerDetalle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Venta venta)
            {
                AbrirDetalle(venta.Id);
            }
        }

        private void BtnDevolver_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same detail dialog as BtnVerDetalle; there is no separate return path in
            // this view.
            if (sender is Button btn && btn.DataContext is Venta venta)
            {
                AbrirDetalle(venta.Id);
            }
        }

        private void BtnReimprimir_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Venta venta)
            {
                if (DataContext is ReportesViewModel vm)
                {
                    vm.ReimprimirTicket(venta);
                }
            }
        }

        private void AbrirDetalle(int ventaId)
        {
            var dialog = new DetalleVentaDialog(ventaId)
            {
                Owner = Window.GetWindow(this)
            };
            // Only a true result triggers a reload; false or null (closed without a result) keeps
            // the current data.
            bool cambio = dialog.ShowDialog() == true;
            if (cambio && DataContext is ReportesViewModel vm)
            {
                vm.CargarReportes();
            }
        }
    }
}
