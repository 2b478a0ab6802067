/*
 * Product list code-behind. Double-clicking the grid edits the view model's selected product. The
 * labels button opens EtiquetasDialog with that selection, or with null when nothing is selected
 * or the DataContext is not a ProductosViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalveLia.Models;
using CalveLia.ViewModels;
using CalveLia.Views.Dialogs;

namespace CalveLia.Views
{
    public partial class ProductosView : UserControl
    {
        public ProductosView()
        {
            InitializeComponent();
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no selected product does nothing.
            if (DataContext is ProductosViewModel vm && vm.ProductoSeleccionado != null)
            {
                vm.ModificarProducto(vm.ProductoSeleccionado);
            }
        }

        private void BtnEtiquetas_Click(object sender, RoutedEventArgs e)
        {
            Producto? seleccionado = null;
            if (DataContext is ProductosViewModel vm)
            {
                seleccionado = vm.ProductoSeleccionado;
            }

            // EtiquetasDialog is constructed even when seleccionado is null, so the labels button
            // works without a selection.
            var dlg = new EtiquetasDialog(seleccionado)
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();
        }
    }
}
