/*
 * Shell view model for the main window: it creates one child view model per section, shows the POS
 * one first, and swaps CurrentView when Navegar is called, reloading that section's data before
 * showing it. Header values (store name, cash status text and color, pending-sales badge) come
 * from the database through a short-lived AppDbContext per call, and these refresh methods are
 * public so they can be called again later. ToggleFullscreen changes the style of the
 * application's main window directly.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using System.Windows;
using System.Windows.Threading;

namespace CalveLia.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Holds the most recently constructed instance and stays null until a constructor runs.
        /// </summary>
        public static MainViewModel? Instance { get; private set; }

        [ObservableProperty]
        private string _nombreComercio = "Kiosko & Almacén LORVOTRO";

        [ObservableProperty]
        private string _cajaEstadoTexto = "🔒 Caja Cerrada";

        [ObservableProperty]
        private string _cajaEstadoColor = "#EF4444";

        [ObservableProperty]
        private string _ventasEsperaBadge = "⏳ En Espera (0)";

        [ObservableProperty]
        private bool _tieneVentasEnEspera;

        [ObservableProperty]
        private string _usuarioActualTexto = "Cajero";

        [ObservableProperty]
        private string _rolActual = "CAJERO";

        [ObservableProperty]
        private string _activeSection = "pos";

        [ObservableProperty]
        private object? _currentView;

        [ObservableProperty]
        private bool _isFullscreen = false;

        public PosViewModel? PosVM { get; }
        public ProductosViewModel? ProductosVM { get; }
        public ClientesViewModel? ClientesVM { get; }
        public CajaViewModel? CajaVM { get; }
        public ReportesViewModel? ReportesVM { get; }
        public ConfiguracionViewModel? ConfigVM { get; }

        public MainViewModel(Usuario usuario)
        {
            // Set first, so Instance is already assigned while the child view models below are
            // being constructed.
            Instance = this;
            UsuarioActualTexto = $"{usuario.NombreCompleto} ({usuario.Rol})";
            RolActual = usuario.Rol;

            // Inicializar ViewModels de vistas
            PosVM = new PosViewModel();
            ProductosVM = new ProductosViewModel();
            ClientesVM = new ClientesViewModel();
            CajaVM = new CajaViewModel();
            ReportesVM = new ReportesViewModel();
            ConfigVM = new ConfiguracionViewModel();

            ActiveSection = "pos";
            CurrentView = PosVM;

            // These three database reads run synchronously in the constructor, and until they
            // finish the header shows the field defaults declared above.
            CargarConfiguracion();
            ActualizarEstadoCaja();
            ActualizarBadgeEspera();
        }

        public void CargarConfiguracion()
        {
            using var db = new AppDbContext();
            // Only the first configuration row is read, and if the table is empty the default
            // store name stays.
            var config = db.Configuracion.FirstOrDefault();
            if (config != null)
            {
                NombreComercio = config.NombreComercio;
            }
        }

        public void ActualizarEstadoCaja()
        {
            using var db = new AppDbContext();
            // Only the first turn with Estado "ABIERTO" is used, and with none the status falls
            // back to closed.
            var turno = db.TurnosCaja.FirstOrDefault(t => t.Estado == "ABIERTO");
            if (turno != null)
            {
                // The total adds all four payment kinds, including Fiado, so for 1000 + 500 + 0 +
                // 250 the text shows 1,750 (N0 rounds to whole units and uses the current
                // culture's group separator).
                decimal total = turno.TotalVentasEfectivo + turno.TotalVentasTarjeta + turno.TotalVentasQr + turno.TotalVentasFiado;
                CajaEstadoTexto = $"🔓 Caja Abierta: ${total:N0}";
                CajaEstadoColor = "#10B981";
            }
            else
            {
                CajaEstadoTexto = "🔒 Caja Cerrada";
                CajaEstadoColor = "#EF4444";
            }
        }

        public void ActualizarBadgeEspera()
        {
            using var db = new AppDbContext();
            // Counts every waiting sale with no filter, and a count of 0 also hides the badge
            // through TieneVentasEnEspera.
            int count = db.VentasEnEspera.Count();
            TieneVentasEnEspera = count > 0;
            VentasEsperaBadge = $"⏳ En Espera ({count})";
        }

        /// <summary>
        /// The toolkit generates NavegarCommand from this method, and the command passes its
        /// parameter in as the section name.
        /// </summary>
        [RelayCommand]
        public void Navegar(string vista)
        {
            // Lowercasing lets "POS" match "pos". An unknown name still updates ActiveSection but
            // leaves CurrentView unchanged, and a null name throws.
            ActiveSection = vista.ToLower();
            switch (ActiveSection)
            {
                // The POS view is shown without reloading and only refocuses the scanner, while
                // every other section reloads its data before it becomes current.
                case "pos":
                    CurrentView = PosVM;
                    PosVM?.EnfocarScanner();
                    break;
                case "productos":
                    ProductosVM?.CargarProductos();
                    CurrentView = ProductosVM;
                    break;
                case "clientes":
                    ClientesVM?.CargarClientes();
                    CurrentView = ClientesVM;
                    break;
                case "caja":
                    CajaVM?.CargarTurnoActual();
                    CurrentView = CajaVM;
                    break;
                case "reportes":
                    ReportesVM?.CargarReportes();
                    CurrentView = ReportesVM;
                    break;
                case "config":
                    ConfigVM?.CargarConfig();
                    CurrentView = ConfigVM;
                    break;
            }
        }

        [RelayCommand]
        public void ToggleFullscreen()
        {
            // The flag flips even when there is no main window, and in that case no window style
            // is changed.
            IsFullscreen = !IsFullscreen;
            if (Application.Current.MainWindow is Window win)
            {
                if (IsFullscreen)
                {
                    win.WindowStyle = WindowStyle.None;
                    win.WindowState = WindowState.Maximized;
                }
                else
                {
                    // Turning fullscreen off always restores a bordered window in Normal state,
                    // not the state the window had before.
                    win.WindowStyle = WindowStyle.SingleBorderWindow;
                    win.WindowState = WindowState.Normal;
                }
            }
        }
    }
}
