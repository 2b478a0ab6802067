/*
 * Lists, filters and edits the active products of the catalog for a WPF view, reading and writing
 * through short-lived AppDbContext instances. Changing the text filter, the low-stock flag or the
 * category triggers a reload through the generated change hooks. Every reload rebuilds the
 * Productos collection and the count text. Creating, editing or deactivating a product opens a
 * dialog or a confirmation, then reloads the list and refreshes the quick buttons of the
 * point-of-sale view model. Export writes whatever Productos currently holds to a spreadsheet on
 * the desktop.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Views.Dialogs;
using Microsoft.EntityFrameworkCore;

namespace CalveLia.ViewModels
{
    public partial class ProductosViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _filtroTexto = string.Empty;

        [ObservableProperty]
        private bool _soloStockBajo;

        [ObservableProperty]
        private Categoria? _categoriaFiltro;

        [ObservableProperty]
        private Producto? _productoSeleccionado;

        [ObservableProperty]
        private string _conteoTexto = "0 productos";

        public ObservableCollection<Producto> Productos { get; } = new();
        public ObservableCollection<Categoria> Categorias { get; } = new();

        /// <summary>
        /// CargarCategorias sets CategoriaFiltro from null to the placeholder, which already fires
        /// OnCategoriaFiltroChanged and loads products before the explicit call below.
        /// </summary>
        public ProductosViewModel()
        {
            CargarCategorias();
            CargarProductos();
        }

        partial void OnFiltroTextoChanged(string value)
        {
            CargarProductos();
        }

        partial void OnSoloStockBajoChanged(bool value)
        {
            CargarProductos();
        }

        partial void OnCategoriaFiltroChanged(Categoria? value)
        {
            CargarProductos();
        }

        public void CargarCategorias()
        {
            using var db = new AppDbContext();
            Categorias.Clear();
            // This placeholder is never saved; its Id of 0 is what CargarProductos reads as no
            // category filter.
            Categorias.Add(new Categoria { Id = 0, Nombre = "Todas las categorías", Icono = "🌟" });
            foreach (var cat in db.Categorias.Where(c => c.Activo).ToList())
            {
                Categorias.Add(cat);
            }
            CategoriaFiltro = Categorias.FirstOrDefault();
        }

        [RelayCommand]
        public void CargarProductos()
        {
            using var db = new AppDbContext();
            // Every filter below is composed onto this query and only runs at ToList, so inactive
            // products never appear whatever the other filters say.
            var query = db.Productos.Where(p => p.Activo);

            if (CategoriaFiltro != null && CategoriaFiltro.Id > 0)
            {
                query = query.Where(p => p.CategoriaId == CategoriaFiltro.Id);
            }

            if (!string.IsNullOrWhiteSpace(FiltroTexto))
            {
                // The text is lowercased and trimmed once; for example " Leche " becomes "leche"
                // and matches a name such as "LECHE ENTERA" or any barcode or internal code
                // containing it.
                var txt = FiltroTexto.ToLower().Trim();
                query = query.Where(p =>
                    (p.Nombre != null && p.Nombre.ToLower().Contains(txt)) ||
                    (p.CodigoBarra != null && p.CodigoBarra.ToLower().Contains(txt)) ||
                    (p.CodigoInterno != null && p.CodigoInterno.ToLower().Contains(txt)));
            }

            if (SoloStockBajo)
            {
                // Equality counts as low stock, so a product with StockActual 5 and StockMinimo 5
                // is listed.
                query = query.Where(p => p.StockActual <= p.StockMinimo);
            }

            var resultados = query.OrderBy(p => p.Nombre).ToList();
            // The same collection instance is cleared and refilled rather than replaced, since the
            // property has no setter and bindings keep the original object.
            Productos.Clear();
            foreach (var r in resultados)
            {
                Productos.Add(r);
            }
            ConteoTexto = $"{Productos.Count} artículo(s) disponible(s)";
        }

        [RelayCommand]
        public void NuevoProducto()
        {
            var dialog = new ProductoDialog();
            // The dialog reports success through ShowDialog returning true; cancelling or closing
            // it leaves the list and quick buttons untouched.
            dialog.Owner = Application.Current.MainWindow;
            if (dialog.ShowDialog() == true)
            {
                CargarProductos();
                // The null-conditional skips the quick-button refresh when no MainViewModel
                // instance is set.
                MainViewModel.Instance?.PosVM.CargarBotonesRapidos();
            }
        }

        [RelayCommand]
        public void ModificarProducto(Producto? prod = null)
        {
            // A product passed as the command parameter takes precedence over the grid selection.
            var selected = prod ?? ProductoSeleccionado;
            if (selected == null)
            {
                MessageBox.Show("Por favor seleccione un artículo de la lista para modificar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new ProductoDialog(selected);
            dialog.Owner = Application.Current.MainWindow;
            if (dialog.ShowDialog() == true)
            {
                CargarProductos();
                MainViewModel.Instance?.PosVM.CargarBotonesRapidos();
            }
        }

        [RelayCommand]
        public void EliminarProducto(Producto? prod = null)
        {
            var selected = prod ?? ProductoSeleccionado;
            if (selected == null)
            {
                MessageBox.Show("Por favor seleccione un artículo para dar de baja.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dr = MessageBox.Show($"¿Está seguro de que desea dar de baja '{selected.Nombre}'?", "Confirmar Baja", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dr == MessageBoxResult.Yes)
            {
                using var db = new AppDbContext();
                // The product is fetched again by Id in a new context because the displayed
                // instance came from a context that is already disposed.
                var target = db.Productos.Find(selected.Id);
                // If the product no longer exists, nothing is saved and the list is not reloaded.
                if (target != null)
                {
                    // The product is not removed from the database; clearing Activo hides it from
                    // every later load because of the filter in CargarProductos.
                    target.Activo = false;
                    db.SaveChanges();
                    CargarProductos();
                    MainViewModel.Instance?.PosVM.CargarBotonesRapidos();
                }
            }
        }

        [RelayCommand]
        public void ExportarExcel()
        {
            try
            {
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var ws = workbook.Worksheets.Add("Catálogo Productos");

                ws.Cell(1, 1).Value = "Código Barra";
                ws.Cell(1, 2).Value = "Código Rápido (PLU)";
                ws.Cell(1, 3).Value = "Nombre / Detalle";
                ws.Cell(1, 4).Value = "Precio Costo";
                ws.Cell(1, 5).Value = "Precio Venta";
                ws.Cell(1, 6).Value = "Stock Actual";
                ws.Cell(1, 7).Value = "Stock Mínimo";
                ws.Cell(1, 8).Value = "Es Pesable";

                int row = 2;
                // Only the products currently shown are exported, so the active filters decide
                // which rows end up in the file.
                foreach (var p in Productos)
                {
                    ws.Cell(row, 1).Value = p.CodigoBarra;
                    ws.Cell(row, 2).Value = p.CodigoInterno;
                    ws.Cell(row, 3).Value = p.Nombre;
                    ws.Cell(row, 4).Value = p.PrecioCosto;
                    ws.Cell(row, 5).Value = p.PrecioVenta;
                    ws.Cell(row, 6).Value = p.StockActual;
                    ws.Cell(row, 7).Value = p.StockMinimo;
                    ws.Cell(row, 8).Value = p.EsPesable ? "SI" : "NO";
                    row++;
                }

                // The timestamp has minute precision, so two exports within the same minute get
                // the same file name.
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"Catalogo_Productos_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
                workbook.SaveAs(path);
                MessageBox.Show($"Catálogo exportado exitosamente a su Escritorio:\n{path}", "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure while building or saving the workbook is reported in a message box
                // instead of propagating to the caller.
                MessageBox.Show("Error exportando Excel: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
