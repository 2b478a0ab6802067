/*
 * Checks the product list filters (text, barcode, internal code, category, low stock) and its
 * count text. It also checks the client list, which leaves out client Id 1, sums outstanding debt
 * and filters by name or by debt.
 */
using CalveLia.Data;
using CalveLia.ViewModels;
using Xunit;

namespace CalveLia.Tests;

public class ProductosClientesTests
{
    public ProductosClientesTests() => TestDb.Nueva();

    [Fact]
    public void Productos_FiltranPorTextoCodigoCategoriaYStockBajo()
    {
        using (var db = new AppDbContext())
        {
            // Sets the stock of two products and gives a third an internal code with letters, so
            // each filter below has a single known match.
            db.Productos.First(p => p.CodigoInterno == "201").StockActual = 10;
            db.Productos.First(p => p.CodigoInterno == "202").StockActual = 3;
            db.Productos.First(p => p.CodigoInterno == "401").CodigoInterno = "LAY-85";
            db.SaveChanges();
        }

        var vm = new ProductosViewModel();
        Assert.Equal(8, vm.Productos.Count);

        vm.FiltroTexto = "coca";
        Assert.Single(vm.Productos);
        vm.FiltroTexto = "7790895000774";
        Assert.Equal("Marlboro Box 20", Assert.Single(vm.Productos).Nombre);
        vm.FiltroTexto = "LAY-85";
        Assert.Equal("Papas Lays Clásicas 85g", Assert.Single(vm.Productos).Nombre);
        vm.FiltroTexto = "";

        vm.CategoriaFiltro = vm.Categorias.First(c => c.Nombre.StartsWith("Bebidas"));
        Assert.Equal(2, vm.Productos.Count);
        // Categorias[0] is the all-categories entry, so the category filter is turned off again.
        vm.CategoriaFiltro = vm.Categorias[0];

        vm.SoloStockBajo = true;
        // Only these two products count as low stock, listed by name.
        Assert.Equal(new[] { "Agua Mineral Villavicencio 500ml", "Coca Cola 500ml Original" }, vm.Productos.Select(p => p.Nombre));
        Assert.Equal("2 artículo(s) disponible(s)", vm.ConteoTexto);
    }

    [Fact]
    public void Clientes_SinMostradorConFiltrosYDeudaEnLaCalle()
    {
        var vm = new ClientesViewModel();
        Assert.Equal(2, vm.Clientes.Count);
        Assert.DoesNotContain(vm.Clientes, c => c.Id == 1);
        // The 12500 debt total is summed over the clients shown, with client 1 left out.
        Assert.Equal(12500, vm.TotalDeudaEnCalle);

        // The uppercase search still matches "Carlos", and the list only changes after
        // CargarClientes is called.
        vm.FiltroTexto = "CARLOS";
        vm.CargarClientes();
        Assert.Equal("Carlos Gómez (Vecino)", Assert.Single(vm.Clientes).Nombre);

        vm.FiltroTexto = "";
        vm.SoloConDeuda = true;
        vm.CargarClientes();
        Assert.Equal("María Belén (Kiosco Vecinal)", Assert.Single(vm.Clientes).Nombre);
    }
}
