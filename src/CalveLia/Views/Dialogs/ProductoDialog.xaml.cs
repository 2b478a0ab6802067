/*
 * Edits one product record, either an existing one passed to the constructor or a new one when
 * none is given. The constructor loads the active categories first and then, when editing, copies
 * the product's fields into the form. Saving validates the text fields, parses the numbers and
 * writes through a fresh AppDbContext. On success it sets DialogResult to true so the caller can
 * tell a save from a cancel. Escape and plain Enter give keyboard shortcuts to the two buttons.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;

namespace CalveLia.Views.Dialogs;

public partial class ProductoDialog : Window
{
    /// <summary>
    /// Null means the dialog creates a new product; otherwise it is the record being edited, and
    /// its Id is used to reload it at save time.
    /// </summary>
    private readonly Producto? _productoOriginal;

    public ProductoDialog(Producto? producto = null)
    {
        InitializeComponent();
        _productoOriginal = producto;

        // Categories must be in the combo before the edit branch sets SelectedValue, or there
        // would be nothing to match the stored CategoriaId against.
        CargarCategorias();

        if (_productoOriginal != null)
        {
            TxtTitulo.Text = "Modificar Artículo / Producto";
            TxtNombre.Text = _productoOriginal.Nombre;
            TxtCodigoBarra.Text = _productoOriginal.CodigoBarra;
            TxtCodigoInterno.Text = _productoOriginal.CodigoInterno;
            CmbCategorias.SelectedValue = _productoOriginal.CategoriaId;
            // "0.##" shows at most two decimals and no trailing zeros, so 12.50 becomes "12.5" and
            // 3 becomes "3"; the same culture is used by decimal.TryParse when saving.
            TxtPrecioCosto.Text = _productoOriginal.PrecioCosto.ToString("0.##");
            TxtPrecioVenta.Text = _productoOriginal.PrecioVenta.ToString("0.##");
            TxtStockActual.Text = _productoOriginal.StockActual.ToString("0.##");
            TxtStockMinimo.Text = _productoOriginal.StockMinimo.ToString("0.##");
            ChkEsPesable.IsChecked = _productoOriginal.EsPesable;
            ChkBotonRapido.IsChecked = _productoOriginal.BotonRapido;
            // Selects the unit item whose text equals the stored unit; if none matches, a new item
            // with that text is added and selected, since Items.Add returns the new index.
            CmbUnidadMedida.SelectedItem = CmbUnidadMedida.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => i.Content?.ToString() == _productoOriginal.UnidadMedida)
                ?? CmbUnidadMedida.Items[CmbUnidadMedida.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = _productoOriginal.UnidadMedida })];
            // Colors are matched by Tag rather than by display text; an unknown stored color gets
            // a new item that shows the raw color string.
            CmbColorBoton.SelectedItem = CmbColorBoton.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == _productoOriginal.ColorBoton)
                ?? CmbColorBoton.Items[CmbColorBoton.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = _productoOriginal.ColorBoton, Tag = _productoOriginal.ColorBoton })];
        }
        else
        {
            TxtTitulo.Text = "Nuevo Artículo / Producto";
        }
    }

    private void CargarCategorias()
    {
        try
        {
            using var db = new AppDbContext();
            // Only active categories are offered, and the first one is preselected so a new
            // product starts with a category.
            var cats = db.Categorias.Where(c => c.Activo).ToList();
            CmbCategorias.ItemsSource = cats;
            if (cats.Any()) CmbCategorias.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // A load failure is only reported; the dialog still opens with an empty category list.
            MessageBox.Show("Error al cargar categorías: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombre.Text.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            MessageBox.Show("Por favor ingrese el nombre del producto.", "Campo Obligatorio", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNombre.Focus();
            return;
        }

        // Sale price is required and must be zero or more; 0 is accepted.
        if (!decimal.TryParse(TxtPrecioVenta.Text, out decimal precioVenta) || precioVenta < 0)
        {
            MessageBox.Show("Por favor ingrese un precio de venta válido.", "Valor Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPrecioVenta.Focus();
            return;
        }

        // Cost and both stock fields are optional: empty text fails TryParse but is not an error,
        // so the value stays 0, while text like "abc" is rejected. Getting past this check means
        // all three parses ran.
        if ((!decimal.TryParse(TxtPrecioCosto.Text, out decimal precioCosto) && !string.IsNullOrWhiteSpace(TxtPrecioCosto.Text)) ||
            (!decimal.TryParse(TxtStockActual.Text, out decimal stock) && !string.IsNullOrWhiteSpace(TxtStockActual.Text)) ||
            (!decimal.TryParse(TxtStockMinimo.Text, out decimal stockMin) && !string.IsNullOrWhiteSpace(TxtStockMinimo.Text)))
        {
            MessageBox.Show("Por favor ingrese un costo y un stock válidos, o déjelos vacíos.", "Valor Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Fallbacks used when no ComboBoxItem is selected in the color or unit combo.
        string colorStr = (CmbColorBoton.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "#F57C00";
        string umStr = (CmbUnidadMedida.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "un";

        try
        {
            using var db = new AppDbContext();

            if (_productoOriginal != null)
            {
                // The product is reloaded by Id in this context rather than reusing the passed
                // object; if the row no longer exists nothing is written, yet the dialog still
                // returns true below.
                var existente = db.Productos.Find(_productoOriginal.Id);
                if (existente != null)
                {
                    existente.Nombre = nombre;
                    existente.CodigoBarra = TxtCodigoBarra.Text.Trim();
                    existente.CodigoInterno = TxtCodigoInterno.Text.Trim();
                    // SelectedValue is null when no category is selected, which the nullable cast
                    // keeps.
                    existente.CategoriaId = (int?)CmbCategorias.SelectedValue;
                    existente.PrecioCosto = precioCosto;
                    existente.PrecioVenta = precioVenta;
                    existente.StockActual = stock;
                    existente.StockMinimo = stockMin;
                    existente.EsPesable = ChkEsPesable.IsChecked ?? false;
                    existente.UnidadMedida = umStr;
                    existente.BotonRapido = ChkBotonRapido.IsChecked ?? false;
                    existente.ColorBoton = colorStr;
                    db.SaveChanges();
                }
            }
            else
            {
                // New products always start active; the edit branch leaves Activo as it was.
                var nuevo = new Producto
                {
                    Nombre = nombre,
                    CodigoBarra = TxtCodigoBarra.Text.Trim(),
                    CodigoInterno = TxtCodigoInterno.Text.Trim(),
                    CategoriaId = (int?)CmbCategorias.SelectedValue,
                    PrecioCosto = precioCosto,
                    PrecioVenta = precioVenta,
                    StockActual = stock,
                    StockMinimo = stockMin,
                    EsPesable = ChkEsPesable.IsChecked ?? false,
                    UnidadMedida = umStr,
                    BotonRapido = ChkBotonRapido.IsChecked ?? false,
                    ColorBoton = colorStr,
                    Activo = true
                };
                db.Productos.Add(nuevo);
                db.SaveChanges();
            }

            // Only reached after SaveChanges succeeds, so a true result means the data was
            // written.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On error the dialog stays open with the user's input intact so they can retry.
            MessageBox.Show("Error guardando el producto: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            BtnCancelar_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            BtnGuardar_Click(sender, e);
            e.Handled = true;
        }
    }
}
