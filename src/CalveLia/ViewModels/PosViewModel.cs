/*
 * Runs a point-of-sale screen, keeping the ticket lines, quick-sale buttons, categories, clients
 * and live search suggestions in observable collections for WPF binding. Each change to
 * ScannerText runs a new suggestion search. ProcesarScanner resolves an entered code through a
 * chain of lookups before adding to the cart. Products reach AgregarAlCarrito through
 * AgregarProductoInteligente, or directly for scale codes, and AgregarAlCarrito merges or appends
 * a line and then raises notifications for the computed totals. Each database operation opens its
 * own short-lived AppDbContext, and a ticket can be cancelled after confirmation or saved as a
 * pending sale.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CalveLia.Services;

namespace CalveLia.ViewModels
{
    public partial class PosViewModel : ObservableObject
    {
        /// <summary>
        /// Ticket lines. Adding, removing or changing lines does not refresh Subtotal, Total or
        /// Vuelto by itself, so every method here that changes the cart ends by calling
        /// ActualizarTotales.
        /// </summary>
        public ObservableCollection<CartItemViewModel> Items { get; } = new();
        public ObservableCollection<Producto> BotonesRapidos { get; } = new();
        public ObservableCollection<Producto> Sugerencias { get; } = new();
        public ObservableCollection<Categoria> Categorias { get; } = new();
        public ObservableCollection<Cliente> Clientes { get; } = new();

        [ObservableProperty]
        private string _scannerText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Total))]
        [NotifyPropertyChangedFor(nameof(Vuelto))]
        private decimal _descuento = 0;

        [ObservableProperty]
        private Cliente? _clienteSeleccionado;

        [ObservableProperty]
        private Categoria? _categoriaSeleccionada;

        /// <summary>
        /// Only Vuelto depends on the amount received, so only Vuelto is re-notified when it
        /// changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Vuelto))]
        private decimal _montoRecibido = 0;

        [ObservableProperty]
        private string _metodoPagoSeleccionado = "EFECTIVO";

        /// <summary>
        /// Tracks whether Sugerencias has entries; every path that fills or clears that list also
        /// sets this flag.
        /// </summary>
        [ObservableProperty]
        private bool _tieneSugerencias;

        public decimal Subtotal => Items.Sum(it => it.Subtotal);
        /// <summary>
        /// The result is clamped at zero, so a discount larger than the subtotal gives a free
        /// ticket and never a negative total: Subtotal 100 with Descuento 120 gives Total 0.
        /// </summary>
        public decimal Total => Math.Max(0m, Subtotal - Descuento);
        /// <summary>
        /// Change owed is also clamped at zero: received 50 on a total of 30 gives 20, while
        /// received 20 on a total of 30 gives 0 rather than -10.
        /// </summary>
        public decimal Vuelto => Math.Max(0m, MontoRecibido - Total);

        /// <summary>
        /// Categories load before the quick buttons because CargarBotonesRapidos filters on
        /// CategoriaSeleccionada, which CargarCategorias sets.
        /// </summary>
        public PosViewModel()
        {
            CargarCategorias();
            CargarBotonesRapidos();
            CargarClientes();
        }

        /// <summary>
        /// The toolkit calls this hook on each ScannerText change, including the reset to empty
        /// after an add, which clears the suggestions through the short-text branch.
        /// </summary>
        partial void OnScannerTextChanged(string value)
        {
            BuscarSugerencias(value);
        }

        public void BuscarSugerencias(string texto)
        {
            // Texts shorter than two characters clear the suggestions instead of querying.
            if (string.IsNullOrWhiteSpace(texto) || texto.Length < 2)
            {
                Sugerencias.Clear();
                TieneSugerencias = false;
                return;
            }

            // If the context or the query throws, the exception is swallowed before Sugerencias is
            // cleared, so the previous suggestions stay visible.
            try
            {
                using var db = new AppDbContext();
                var txt = texto.ToLower().Trim();

                // Active products match on exact barcode, on part of the internal code or on part
                // of the name, all lowercased; at most 15 are kept.
                var sugeridos = db.Productos
                    .Where(p => p.Activo && ((p.CodigoBarra != null && p.CodigoBarra.ToLower() == txt) || (p.CodigoInterno != null && p.CodigoInterno.ToLower().Contains(txt)) || p.Nombre.ToLower().Contains(txt)))
                    .Take(15)
                    .ToList();

                Sugerencias.Clear();
                foreach (var s in sugeridos)
                {
                    Sugerencias.Add(s);
                }

                TieneSugerencias = Sugerencias.Count > 0;
            }
            catch { }
        }

        public void EnfocarScanner()
        {
        }

        public void CargarCategorias()
        {
            using var db = new AppDbContext();
            Categorias.Clear();
            // A pseudo-category with Id 0 is put first and preselected; CargarBotonesRapidos
            // treats any Id not above zero as "no filter".
            Categorias.Add(new Categoria { Id = 0, Nombre = "Todos", Icono = "🌟" });
            var list = db.Categorias.Where(c => c.Activo).ToList();
            foreach (var c in list)
            {
                Categorias.Add(c);
            }
            CategoriaSeleccionada = Categorias.FirstOrDefault();
        }

        public void CargarBotonesRapidos()
        {
            using var db = new AppDbContext();
            var q = db.Productos.Where(p => p.Activo && p.BotonRapido);
            if (CategoriaSeleccionada != null && CategoriaSeleccionada.Id > 0)
            {
                q = q.Where(p => p.CategoriaId == CategoriaSeleccionada.Id);
            }

            var lista = q.ToList();
            BotonesRapidos.Clear();
            foreach (var b in lista)
            {
                BotonesRapidos.Add(b);
            }
        }

        public void CargarClientes()
        {
            using var db = new AppDbContext();
            Clientes.Clear();
            var lista = db.Clientes.Where(c => c.Activo).ToList();
            foreach (var c in lista)
            {
                Clientes.Add(c);
            }
            // Preselects the first active client, or null when there are none.
            ClienteSeleccionado = Clientes.FirstOrDefault();
        }

        [RelayCommand]
        public void ProcesarScanner()
        {
            var code = ScannerText.Trim();
            if (string.IsNullOrWhiteSpace(code)) return;

            // Integración: ¿Es un código de balanza de peso variable?
            var scaleRes = ScaleDecoder.Decodificar(code);
            // Scale codes take priority. If no active product matches the decoded PLU, control
            // falls through to the normal lookups using the full code.
            if (scaleRes.EsBalanza)
            {
                using var db = new AppDbContext();
                var prodBalanza = db.Productos
                    .FirstOrDefault(p => p.Activo && (p.CodigoInterno == scaleRes.CodigoPlu || p.CodigoBarra == scaleRes.CodigoPlu));

                if (prodBalanza != null)
                {
                    decimal cantidad = scaleRes.CantidadKg;
                    if (prodBalanza.PrecioVenta > 0)
                    {
                        if (scaleRes.PrecioTotalSugerido.HasValue)
                        {
                            // A price embedded in the label overrides the decoded weight: a label
                            // total of 750 on a price of 1500 per kg gives 0.5 kg, rounded to
                            // three decimals.
                            cantidad = Math.Round(scaleRes.PrecioTotalSugerido.Value / prodBalanza.PrecioVenta, 3);
                        }
                    }

                    // A non-positive quantity falls back to 1, so the line is still added.
                    AgregarAlCarrito(prodBalanza, cantidad > 0 ? cantidad : 1, prodBalanza.PrecioVenta);
                    ScannerText = string.Empty;
                    Sugerencias.Clear();
                    TieneSugerencias = false;
                    return;
                }
            }

            // 1. Buscar coincidencia exacta por código de barra o código interno en BD
            using (var db = new AppDbContext())
            {
                // First step: an exact barcode or internal-code match, which goes through the
                // weighing dialog when the product is sold by weight.
                var prodExacto = db.Productos
                    .FirstOrDefault(p => p.Activo && (p.CodigoBarra == code || p.CodigoInterno == code));

                if (prodExacto != null)
                {
                    AgregarProductoInteligente(prodExacto);
                    ScannerText = string.Empty;
                    Sugerencias.Clear();
                    TieneSugerencias = false;
                    return;
                }

                // 2. Si hay una única sugerencia activa, tomarla
                if (Sugerencias.Count == 1)
                {
                    // Second step: uses the suggestions from the last ScannerText change, and only
                    // when exactly one product matched.
                    AgregarProductoInteligente(Sugerencias[0]);
                    ScannerText = string.Empty;
                    Sugerencias.Clear();
                    TieneSugerencias = false;
                    return;
                }

                // 3. Si no se encontró, re-ejecutar una búsqueda extensa SQL por nombre parcial
                var txt = code.ToLower();
                // Last step: the first active product whose lowercased name contains the text. No
                // ordering is applied, so which match wins depends on the database.
                var porNombre = db.Productos
                    .FirstOrDefault(p => p.Activo && p.Nombre.ToLower().Contains(txt));

                if (porNombre != null)
                {
                    AgregarProductoInteligente(porNombre);
                    ScannerText = string.Empty;
                    Sugerencias.Clear();
                    TieneSugerencias = false;
                    return;
                }

                // Si no se encuentra, emitir alerta amigable
                MessageBox.Show($"Artículo con búsqueda o código '{code}' no encontrado.\nPuede presionar F6 para buscar en el Catálogo completo o registrarlo.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        [RelayCommand]
        public void SeleccionarSugerencia(Producto prod)
        {
            AgregarProductoInteligente(prod);
            ScannerText = string.Empty;
            Sugerencias.Clear();
            TieneSugerencias = false;
        }

        [RelayCommand]
        public void AgregarProductoDirecto(Producto prod)
        {
            AgregarProductoInteligente(prod);
        }

        public void AgregarAlCarrito(Producto prod, decimal cantidad, decimal precio)
        {
            // Only lines of products not sold by weight are merged. Weighed products always get a
            // new line, so two weighings stay as separate entries. A "kg" product not flagged
            // EsPesable can still merge here.
            var item = Items.FirstOrDefault(i => i.ProductoId == prod.Id && !i.EsPesable);
            if (item != null && !prod.EsPesable)
            {
                item.Cantidad += cantidad;
            }
            else
            {
                Items.Add(new CartItemViewModel
                {
                    ProductoId = prod.Id,
                    CodigoBarra = prod.CodigoBarra,
                    Nombre = prod.Nombre,
                    Cantidad = cantidad,
                    PrecioUnitario = precio,
                    PrecioCosto = prod.PrecioCosto,
                    EsPesable = prod.EsPesable,
                    UnidadMedida = prod.UnidadMedida
                });
            }
            ActualizarTotales();
        }

        [RelayCommand]
        public void QuitarItem(CartItemViewModel item)
        {
            Items.Remove(item);
            ActualizarTotales();
        }

        [RelayCommand]
        public void CancelarTicket()
        {
            // An empty ticket returns without showing the confirmation prompt.
            if (Items.Count == 0) return;
            var r = MessageBox.Show("¿Desea cancelar y limpiar el ticket actual?", "Cancelar Venta", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r == MessageBoxResult.Yes)
            {
                Items.Clear();
                Descuento = 0;
                ActualizarTotales();
            }
        }

        [RelayCommand]
        public void PausarVentaEnEspera()
        {
            if (Items.Count == 0)
            {
                MessageBox.Show("No hay productos en el ticket para poner en espera.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            using var db = new AppDbContext();
            var etiqueta = $"Ticket {DateTime.Now:HH:mm:ss}";
            // The whole line collection is stored as JSON, together with the client id and
            // discount, so the pending sale can be rebuilt later; the label only carries the time
            // of day.
            var jsonItems = System.Text.Json.JsonSerializer.Serialize(Items);

            var espera = new VentaEnEspera
            {
                Etiqueta = etiqueta,
                ClienteId = ClienteSeleccionado?.Id,
                ItemsJson = jsonItems,
                Descuento = Descuento
            };

            db.VentasEnEspera.Add(espera);
            db.SaveChanges();

            Items.Clear();
            Descuento = 0;
            ActualizarTotales();

            // Refreshes the pending-sales badge when a main view model instance exists.
            MainViewModel.Instance?.ActualizarBadgeEspera();
            MessageBox.Show("Venta guardada en espera. Mostrador libre para atender al siguiente cliente.", "Venta Pausada", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ActualizarTotales()
        {
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(Vuelto));
        }

        private void AgregarProductoInteligente(Producto prod)
        {
            // Si el producto es vendido por peso (Kg), levantar resolución inmediata de gramaje
            if (prod.EsPesable || string.Equals(prod.UnidadMedida, "kg", StringComparison.OrdinalIgnoreCase))
            {
                var pesableDialog = new CalveLia.Views.Dialogs.PesableDialog(prod);
                pesableDialog.Owner = Application.Current.MainWindow;
                // A line is added only if the dialog is accepted with a positive weight;
                // cancelling adds nothing.
                if (pesableDialog.ShowDialog() == true && pesableDialog.CantidadKgCalculada > 0)
                {
                    AgregarAlCarrito(prod, pesableDialog.CantidadKgCalculada, prod.PrecioVenta);
                }
            }
            else
            {
                // Producto unitario común
                AgregarAlCarrito(prod, 1m, prod.PrecioVenta);
            }
        }
    }
}
