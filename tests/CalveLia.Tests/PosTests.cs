/*
 * Tests PosViewModel on the seeded catalog: category and quick-button loading, and product
 * suggestions by name, internal code or barcode. It also covers the cart, where unit items merge,
 * weighed items stay separate, and totals, discount and change update with property notifications.
 */
using System.ComponentModel;
using CalveLia.Data;
using CalveLia.ViewModels;
using Xunit;

namespace CalveLia.Tests;

public class PosTests
{
    public PosTests() => TestDb.Nueva();

    [Fact]
    public void Categorias_TodosMasLasSembradas_YBotonesRapidosPorCategoria()
    {
        var vm = new PosViewModel();
        Assert.Equal(8, vm.Categorias.Count);
        Assert.Equal("Todos", vm.Categorias[0].Nombre);
        Assert.Equal(8, vm.BotonesRapidos.Count);

        vm.CategoriaSeleccionada = vm.Categorias.First(c => c.Nombre.StartsWith("Golosinas"));
        // After changing the category, the test reloads the buttons explicitly.
        vm.CargarBotonesRapidos();
        Assert.Equal(2, vm.BotonesRapidos.Count);
        Assert.All(vm.BotonesRapidos, p => Assert.StartsWith("Alfajor", p.Nombre));
    }

    [Fact]
    public void BuscarSugerencias_PorNombreYCodigoInternoDesdeDosCaracteres()
    {
        using (var db = new AppDbContext())
        {
            // A barcode is set that contains no digits of any code, so the later search can only
            // match it by barcode.
            db.Productos.First(p => p.CodigoInterno == "202").CodigoBarra = "VILLA500";
            db.SaveChanges();
        }

        var vm = new PosViewModel();
        // Setting ScannerText alone fills the suggestions; the test never calls BuscarSugerencias
        // here.
        vm.ScannerText = "ALFAJOR";
        Assert.Equal(2, vm.Sugerencias.Count);

        vm.BuscarSugerencias("30");
        Assert.Equal("Marlboro Box 20", Assert.Single(vm.Sugerencias).Nombre);
        Assert.True(vm.TieneSugerencias);

        vm.BuscarSugerencias("VILLA500");
        Assert.Equal("Agua Mineral Villavicencio 500ml", Assert.Single(vm.Sugerencias).Nombre);

        // One character gives no suggestions and clears TieneSugerencias.
        vm.BuscarSugerencias("3");
        Assert.Empty(vm.Sugerencias);
        Assert.False(vm.TieneSugerencias);
    }

    [Fact]
    public void Carrito_AgrupaUnitariosSeparaPesablesYCalculaTotales()
    {
        var vm = new PosViewModel();
        using var db = new AppDbContext();
        var alfajor = db.Productos.First(p => p.CodigoInterno == "101");
        var caramelos = db.Productos.First(p => p.CodigoInterno == "501");

        vm.AgregarAlCarrito(alfajor, 1, alfajor.PrecioVenta);
        vm.AgregarAlCarrito(alfajor, 1, alfajor.PrecioVenta);
        vm.AgregarAlCarrito(caramelos, 0.5m, caramelos.PrecioVenta);
        vm.AgregarAlCarrito(caramelos, 0.25m, caramelos.PrecioVenta);

        // The two alfajor adds merge into one line of quantity 2. The weighed candy stays as two
        // lines: 2 × 850 = 1700, 0.5 kg → 4000, 0.25 kg → 2000.
        Assert.Equal(3, vm.Items.Count);
        Assert.Equal(2, vm.Items[0].Cantidad);
        Assert.Equal(1700 + 4000 + 2000, vm.Subtotal);

        // Removing the 2000 line leaves 1700 + 4000 = 5700.
        vm.QuitarItem(vm.Items[2]);
        Assert.Equal(5700, vm.Subtotal);

        var cambios = new List<string?>();
        vm.PropertyChanged += (s, e) => cambios.Add(e.PropertyName);
        // Changing the discount must raise notifications for Total and Vuelto too: 5700 − 700 =
        // 5000.
        vm.Descuento = 700;
        Assert.Contains(nameof(PosViewModel.Total), cambios);
        Assert.Contains(nameof(PosViewModel.Vuelto), cambios);
        Assert.Equal(5000, vm.Total);

        cambios.Clear();
        vm.MontoRecibido = 6000;
        Assert.Contains(nameof(PosViewModel.Vuelto), cambios);
        // 6000 received − 5000 total = 1000 change.
        Assert.Equal(1000, vm.Vuelto);

        vm.Descuento = 9000;
        // A discount larger than the subtotal floors Total at 0 rather than going negative.
        Assert.Equal(0, vm.Total);
    }
}
