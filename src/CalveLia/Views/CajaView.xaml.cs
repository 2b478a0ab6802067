/*
 * Routes grid and context-menu actions in the cash movements view to commands on its
 * CajaViewModel. Each handler checks the DataContext type and does nothing when it is something
 * else.
 */
using System.Windows.Controls;
using System.Windows.Input;
using CalveLia.ViewModels;

namespace CalveLia.Views
{
    public partial class CajaView : UserControl
    {
        public CajaView() { InitializeComponent(); }

        /// <summary>
        /// A double-click and the Enter key both open the same detail command. No parameter is
        /// passed, so the command works from the view model's own state.
        /// </summary>
        private void GridMovimientos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CajaViewModel vm)
            {
                vm.VerDetalleMovimientoCommand.Execute(null);
            }
        }

        private void GridMovimientos_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is CajaViewModel vm)
                {
                    vm.VerDetalleMovimientoCommand.Execute(null);
                    // Marking Enter handled keeps the grid from also running its default Enter
                    // behaviour of moving to the next row. It is only marked when the view model
                    // matched.
                    e.Handled = true;
                }
            }
        }

        private void MenuVerDetalle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is CajaViewModel vm)
            {
                vm.VerDetalleMovimientoCommand.Execute(null);
            }
        }

        private void MenuReimprimir_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is CajaViewModel vm)
            {
                vm.ReimprimirMovimientoCommand.Execute(null);
            }
        }

        /// <summary>
        /// The refund runs through the view model command, just like the detail and reprint menu
        /// items.
        /// </summary>
        private void MenuDevolucion_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is CajaViewModel vm)
            {
                vm.RealizarDevolucionCommand.Execute(null);
            }
        }
    }
}
