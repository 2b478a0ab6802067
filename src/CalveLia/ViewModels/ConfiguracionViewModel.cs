/*
 * Backs the settings screen by loading the store configuration row, installed printers, serial
 * ports, license details and users into bindable properties, and writing the configuration back on
 * save. The constructor loads users, then printers, then the configuration, so the printer list is
 * already filled when saved printer selections are assigned. Each database step opens its own
 * short-lived AppDbContext, so the Usuario objects held in Usuarios are detached from any later
 * context. The test commands build a temporary ConfiguracionComercio from the current, unsaved
 * screen values, so settings can be tried before saving.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;
using CalveLia.Views.Dialogs;

namespace CalveLia.ViewModels
{
    public partial class ConfiguracionViewModel : ObservableObject
    {
        /// <summary>
        /// Each field generates a public notifying property such as NombreComercio; these starting
        /// values remain only when no configuration row exists, because CargarConfig overwrites
        /// them otherwise.
        /// </summary>
        [ObservableProperty] private string _nombreComercio = "Kiosko & Almacén LORVOTRO";
        [ObservableProperty] private string _cuit = "20-12345678-9";
        [ObservableProperty] private string _direccion = "Av. San Martín 450";
        [ObservableProperty] private string _telefono = "11-4455-6677";
        [ObservableProperty] private string _mensajeTicket = "¡Muchas gracias por su compra!";
        [ObservableProperty] private string _anchoTicket = "80mm";
        [ObservableProperty] private string _impresoraTickets = "Default";
        [ObservableProperty] private string _impresoraEtiquetas = "Default";
        [ObservableProperty] private string _formatoEtiqueta = "50x30mm";
        [ObservableProperty] private string _impresoraA4 = "Default";
        [ObservableProperty] private bool _habilitarBalanza;
        [ObservableProperty] private string _puertoBalanza = "COM1";
        /// <summary>
        /// Unlike the port and protocol strings, this int has no fallback on load, so whatever the
        /// stored row holds replaces 9600.
        /// </summary>
        [ObservableProperty] private int _baudRateBalanza = 9600;
        [ObservableProperty] private string _protocoloBalanza = "Systel";
        /// <summary>
        /// Filled by CargarConfig from ScaleService on every load; the protocol and baud-rate
        /// choices below are fixed lists.
        /// </summary>
        public ObservableCollection<string> PuertosDisponibles { get; } = new();
        public ObservableCollection<string> ProtocolosBalanza { get; } = new() { "Systel", "Kretz", "Toledo", "Generic" };
        public ObservableCollection<int> BaudRatesDisponibles { get; } = new() { 9600, 4800, 2400, 19200, 115200 };

        [ObservableProperty] private bool _permitirDecimales = true;
        /// <summary>
        /// Starts at 0 and is loaded and saved separately from PermitirDecimales; nothing in this
        /// class links the two.
        /// </summary>
        [ObservableProperty] private int _cantidadDecimales;
        [ObservableProperty] private bool _autoImprimirTicket = true;

        // Licencia Info
        [ObservableProperty] private string _licenciaTipo = "Sin Licencia";
        [ObservableProperty] private string _licenciaVencimiento = "No disponible";
        [ObservableProperty] private string _licenciaTerminales = "1 PC";
        /// <summary>
        /// These two stay empty if license loading throws before reaching them, since
        /// CargarInfoLicencia swallows every exception.
        /// </summary>
        [ObservableProperty] private string _licenciaHwid = string.Empty;
        [ObservableProperty] private string _licenciaInstId = string.Empty;

        public ObservableCollection<string> ImpresorasDisponibles { get; } = [];
        public ObservableCollection<Usuario> Usuarios { get; } = [];
        /// <summary>
        /// Fallback target for the modify and delete commands when no user is passed as the command
        /// parameter.
        /// </summary>
        [ObservableProperty] private Usuario? _usuarioSeleccionado;

        public ConfiguracionViewModel()
        {
            CargarUsuarios();
            CargarImpresoras();
            CargarConfig();
        }

        /// <summary>
        /// Clearing first keeps repeated calls from listing a printer twice.
        /// </summary>
        public void CargarImpresoras()
        {
            ImpresorasDisponibles.Clear();
            foreach (var impr in PrintService.GetImpresorasInstaladas())
            {
                ImpresorasDisponibles.Add(impr);
            }
        }

        /// <summary>
        /// Only the first row is read, so the table is treated as one settings record; nullable
        /// columns get fallbacks, while NombreComercio, MensajeTicket and AnchoTicket are copied as
        /// stored.
        /// </summary>
        public void CargarConfig()
        {
            using var db = new AppDbContext();
            var cfg = db.Configuracion.FirstOrDefault();
            if (cfg != null)
            {
                NombreComercio = cfg.NombreComercio;
                Cuit = cfg.Cuit ?? "";
                Direccion = cfg.Direccion ?? "";
                Telefono = cfg.Telefono ?? "";
                MensajeTicket = cfg.MensajeTicket;
                AnchoTicket = cfg.AnchoTicket;
                ImpresoraTickets = cfg.ImpresoraTickets ?? "Default";
                ImpresoraEtiquetas = cfg.ImpresoraEtiquetas ?? "Default";
                FormatoEtiqueta = cfg.FormatoEtiqueta ?? "50x30mm";
                ImpresoraA4 = cfg.ImpresoraA4 ?? "Default";
                HabilitarBalanza = cfg.HabilitarBalanza;
                PuertoBalanza = cfg.PuertoBalanza ?? "COM1";
                BaudRateBalanza = cfg.BaudRateBalanza;
                ProtocoloBalanza = cfg.ProtocoloBalanza ?? "Systel";

                PermitirDecimales = cfg.PermitirDecimales;
                CantidadDecimales = cfg.CantidadDecimales;
                AutoImprimirTicket = cfg.AutoImprimirTicket;
            }

            // Ports are refreshed even when no row exists, so a newly connected serial adapter
            // appears after any reload.
            PuertosDisponibles.Clear();
            foreach (var p in ScaleService.GetPuertosDisponibles())
            {
                PuertosDisponibles.Add(p);
            }

            CargarInfoLicencia();
        }

        /// <summary>
        /// Reads the cached license for type, terminal counts and expiry, then the hardware id and
        /// the installation id. Any exception stops it where it is: if LoadOrCreateLicense throws,
        /// type, terminals and hardware id are already updated while the installation id and expiry
        /// keep their earlier values.
        /// </summary>
        public void CargarInfoLicencia()
        {
            try
            {
                var cache = LicenciaService.GetCachedLicense();
                LicenciaTipo = cache.TipoLicencia;
                // For example, 2 active terminals with a limit of 3 shows "2 de 3 PC(s)".
                LicenciaTerminales = $"{cache.TerminalesActivas} de {cache.LimiteTerminales} PC(s)";
                LicenciaHwid = LicenciaService.GetHardwareId();

                var data = LicenciaService.LoadOrCreateLicense();
                LicenciaInstId = data.InstallationId;

                // Ordinal, case-sensitive match: any type containing this text is shown as
                // permanent and its expiry date is ignored.
                if (cache.TipoLicencia.Contains("Vitalicia"))
                {
                    LicenciaVencimiento = "Permanente (Sin Expiración)";
                }
                else
                {
                    // TimeSpan.Days truncates, so 10 days and 5 hours left gives 10; a date
                    // already 3 days past gives -3, which Math.Max turns into 0.
                    var diasRestantes = Math.Max(0, (cache.FechaVencimiento - DateTime.Now).Days);
                    LicenciaVencimiento = $"{cache.FechaVencimiento:dd/MM/yyyy} ({diasRestantes} días restantes)";
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the row on first save, copies every property onto it and persists it, so the
        /// next CargarConfig reads back exactly what the screen held.
        /// </summary>
        [RelayCommand]
        public void GuardarConfig()
        {
            using var db = new AppDbContext();
            var cfg = db.Configuracion.FirstOrDefault();
            if (cfg == null)
            {
                cfg = new ConfiguracionComercio();
                db.Configuracion.Add(cfg);
            }
            cfg.NombreComercio = NombreComercio;
            cfg.Cuit = Cuit;
            cfg.Direccion = Direccion;
            cfg.Telefono = Telefono;
            cfg.MensajeTicket = MensajeTicket;
            cfg.AnchoTicket = AnchoTicket;
            cfg.ImpresoraTickets = ImpresoraTickets;
            cfg.ImpresoraEtiquetas = ImpresoraEtiquetas;
            cfg.FormatoEtiqueta = FormatoEtiqueta;
            cfg.ImpresoraA4 = ImpresoraA4;
            cfg.HabilitarBalanza = HabilitarBalanza;
            cfg.PuertoBalanza = PuertoBalanza;
            cfg.BaudRateBalanza = BaudRateBalanza;
            cfg.ProtocoloBalanza = ProtocoloBalanza;
            cfg.PermitirDecimales = PermitirDecimales;
            cfg.CantidadDecimales = CantidadDecimales;
            cfg.AutoImprimirTicket = AutoImprimirTicket;
            db.SaveChanges();
            // Runs after SaveChanges so the main view model reloads only once the changes are
            // stored; if Instance is null the reload is skipped but the success message still
            // shows.
            MainViewModel.Instance?.CargarConfiguracion();
            MessageBox.Show("✓ Configuración del sistema e impresoras guardada correctamente.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Copies only the ticket-related fields, so the other settings keep
        /// ConfiguracionComercio's defaults for the test; nothing is written to the database.
        /// </summary>
        [RelayCommand]
        public void ProbarImpresion()
        {
            var cfg = new ConfiguracionComercio
            {
                NombreComercio = NombreComercio,
                Cuit = Cuit,
                Direccion = Direccion,
                Telefono = Telefono,
                MensajeTicket = MensajeTicket,
                AnchoTicket = AnchoTicket,
                ImpresoraTickets = ImpresoraTickets
            };
            PrintService.ImprimirTicketPrueba(cfg);
        }

        [RelayCommand]
        public void AbrirAtajos()
        {
            // Setting Owner keeps the modal dialog above the main window; ShowDialog blocks until
            // it closes.
            var dialog = new AtajosDialog { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
        }

        [RelayCommand]
        public void AbrirLicenciaDialog()
        {
            var dlg = new Views.LicenciaDialog { Owner = Application.Current.MainWindow };
            dlg.ShowDialog();
            // Reloads after the dialog closes whatever its result, so an activation done inside it
            // shows at once in the license panel.
            CargarInfoLicencia();
        }

        [RelayCommand]
        public void CopiarHwid()
        {
            Clipboard.SetText(LicenciaHwid);
            MessageBox.Show("Hardware ID copiado al portapapeles.", "Copiado", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [RelayCommand]
        public void CopiarInstId()
        {
            Clipboard.SetText(LicenciaInstId);
            MessageBox.Show("Número de Instalación copiado al portapapeles.", "Copiado", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [RelayCommand]
        public void ContactarSoporte()
        {
            // Carries the hardware id and installation id in the message text, so support receives
            // both without copying them by hand; spaces in the fixed text are already written as
            // %20.
            var url = $"https://wa.me/540000000000?text=Hola,%20deseo%20consultar%20por%20licencia/PCs%20de%20LORVOTRO%20Kiosko.%20HWID:%20{LicenciaHwid}%20InstID:%20{LicenciaInstId}";
            // UseShellExecute must be true for the operating system to open the link with its
            // default handler; without it .NET tries to start the link as a program file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Lists every user with no filter on Activo, so users deactivated by EliminarUsuario stay
        /// in the list.
        /// </summary>
        [RelayCommand]
        public void CargarUsuarios()
        {
            Usuarios.Clear();
            using var db = new AppDbContext();
            foreach (var u in db.Usuarios.ToList())
            {
                Usuarios.Add(u);
            }
        }

        [RelayCommand]
        public void NuevoUsuario()
        {
            // Null asks the dialog for a new user; the list reloads only when the dialog returns
            // true, so a cancel changes nothing.
            var dlg = new UsuarioDialog(null);
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                CargarUsuarios();
                MessageBox.Show("✓ Usuario creado exitosamente.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        public void ModificarUsuario(Usuario? u)
        {
            // A user passed by a row button wins over the grid selection; with neither, a warning
            // is shown.
            var target = u ?? UsuarioSeleccionado;
            if (target == null)
            {
                MessageBox.Show("Seleccione un usuario de la lista para modificar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new UsuarioDialog(target);
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                CargarUsuarios();
                MessageBox.Show("✓ Usuario y contraseña actualizados correctamente.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        public void EliminarUsuario(Usuario? u)
        {
            // With no target this returns silently, unlike ModificarUsuario, which shows a
            // warning.
            var target = u ?? UsuarioSeleccionado;
            if (target == null) return;

            // Lower-casing means "Admin" and "ADMIN" are protected too.
            if (target.Username.ToLower() == "admin")
            {
                MessageBox.Show("No se puede eliminar el usuario administrador principal.", "Acción Bloqueada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Removal is a soft delete: the row stays and only Activo is set to false.
            var res = MessageBox.Show($"¿Desea desactivar al usuario '{target.NombreCompleto}'?", "Confirmar Baja", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                using var db = new AppDbContext();
                // Looks the user up again by Id in a new context because target came from a
                // disposed one; if no row matches nothing is saved, but the list is reloaded
                // either way.
                var existente = db.Usuarios.FirstOrDefault(x => x.Id == target.Id);
                if (existente != null)
                {
                    existente.Activo = false;
                    db.SaveChanges();
                }
                CargarUsuarios();
                MessageBox.Show("✓ Usuario desactivado correctamente.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        public void ProbarImpresionEtiqueta()
        {
            // Only name, printer and label format reach the label test; every other setting keeps
            // its default.
            var cfg = new ConfiguracionComercio
            {
                NombreComercio = NombreComercio,
                ImpresoraEtiquetas = ImpresoraEtiquetas,
                FormatoEtiqueta = FormatoEtiqueta
            };
            PrintService.ImprimirPruebaEtiquetas(cfg);
        }

        [RelayCommand]
        public void ProbarImpresionA4()
        {
            // The A4 test gets name, CUIT, phone and printer; Direccion is not copied.
            var cfg = new ConfiguracionComercio
            {
                NombreComercio = NombreComercio,
                Cuit = Cuit,
                Telefono = Telefono,
                ImpresoraA4 = ImpresoraA4
            };
            PrintService.ImprimirPruebaA4(cfg);
        }

        [RelayCommand]
        public void ProbarBalanza()
        {
            // Sends the unsaved scale settings, including the enable flag, so a port or protocol
            // can be tried before saving.
            var cfg = new ConfiguracionComercio
            {
                HabilitarBalanza = HabilitarBalanza,
                PuertoBalanza = PuertoBalanza,
                BaudRateBalanza = BaudRateBalanza,
                ProtocoloBalanza = ProtocoloBalanza
            };
            ScaleService.ProbarBalanza(cfg);
        }
    }
}
