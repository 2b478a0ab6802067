/*
 * Runs startup as a chain of modal gates, each of which can end the process with Shutdown. The
 * gates are crash-logging hooks, a single-instance check, local database setup, license
 * validation, an optional update offer, the splash screen and then login. Only after a user logs
 * in is the main window created and made the owner of shutdown. All three exception hooks share
 * LogCrash.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using CalveLia.Data;
using CalveLia.Services;
using CalveLia.Views;
using CalveLia.Views.Dialogs;

namespace CalveLia
{
    public partial class App : Application
    {
        public const string VersionString = "1.4.5";
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced, and owned, for the life of
        /// the process.
        /// </summary>
        private static Mutex? _mutex = null;

        /// <summary>
        /// Async void because it awaits the update check; the dialogs after that await run once it
        /// resumes on the UI thread.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Capturador universal de excepciones del UI thread (no cierra la app)
            DispatcherUnhandledException += (s, args) =>
            {
                // Marking the exception handled keeps the dispatcher running, so the user sees a
                // warning instead of the app closing.
                args.Handled = true;
                LogCrash(args.Exception);
                MessageBox.Show($"Ocurrió un error inesperado:\n{args.Exception.Message}\n\nEl detalle se registró en crash_log.txt.",
                    "Aviso de CalveLia", MessageBoxButton.OK, MessageBoxImage.Warning);
            };

            // Captura de excepciones en tareas en background y dominio de aplicación
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is typed object, so a thrown object that is not an Exception is
                // skipped; this hook only logs.
                if (args.ExceptionObject is Exception ex) LogCrash(ex);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                // Marking it observed stops the runtime from later escalating the faulted task as
                // unhandled.
                args.SetObserved();
                LogCrash(args.Exception);
            };

            // With initiallyOwned true, createdNew is false when another process already holds a
            // mutex of this name, meaning a second copy was launched.
            _mutex = new Mutex(true, "CalveLiaSingleInstanceMutex", out bool createdNew);
            if (!createdNew)
            {
                MessageBox.Show("CalveLia ya se encuentra en ejecución.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Forzar modo de cierre para evitar conflictos durante el flujo de inicio secuencial
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            base.OnStartup(e);

            // 1. Inicializar Base de Datos Local SQLite
            try
            {
                // Must succeed before LoginWindow, which queries the Usuarios table.
                AppDbContext.InitializeDatabase();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inicializando base de datos local: {ex.Message}", "Error Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            // 2. Validación de Licencia (bloqueante)
            string hwId = LicenciaService.GetHardwareId();
            var licData = LicenciaService.LoadOrCreateLicense();
            bool licenciaValida = LicenciaService.ValidarLicencia(hwId, licData.InstallationId, licData.LicenseSerial);

            if (!licenciaValida)
            {
                var licenciaDlg = new LicenciaDialog();
                bool? dlgResult = licenciaDlg.ShowDialog();

                // Only an explicit true from the dialog, meaning a trial was started or a serial
                // activated, lets startup continue.
                if (dlgResult != true)
                {
                    Shutdown();
                    return;
                }
            }

            // 3. Verificación Proactiva de Actualizaciones (al arrancar)
            try
            {
                // Any failure in the check falls into the empty catch below, so an unreachable
                // update server never blocks startup.
                var updateInfo = await CalveLia.Services.UpdateService.VerificarActualizacionAsync();
                // For example, server 1.5.0 against local 1.4.5 prompts, 1.4.5 against 1.4.5 does
                // not, and an unparseable version skips the offer.
                if (updateInfo != null && Version.TryParse(updateInfo.Version, out System.Version? serverVer) && Version.TryParse(VersionString, out System.Version? localVer) && serverVer > localVer)
                {
                    var res = MessageBox.Show($"¡Nueva versión {updateInfo.Version} disponible!\n\nNovedades / Mejoras:\n{updateInfo.ObtenerNotas()}\n\n¿Desea actualizar automáticamente ahora?",
                        "Actualización de CalveLia", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    
                    if (res == MessageBoxResult.Yes)
                    {
                        var win = new CalveLia.Views.Dialogs.ActualizacionDialog(updateInfo);
                        win.ShowDialog();
                        Shutdown();
                        return;
                    }
                }
            }
            catch { }

            // 4. Mostrar Splash Screen
            SplashScreenWindow splash = new SplashScreenWindow();
            bool? splashResult = splash.ShowDialog();

            if (splashResult != true)
            {
                Shutdown();
                return;
            }

            // 5. Mostrar Login (Iniciamos oculto)
            LoginWindow login = new LoginWindow();
            bool? loginResult = login.ShowDialog();

            // A true result with no chosen user is still treated as a cancelled login.
            if (loginResult != true || login.UsuarioSeleccionado == null)
            {
                Shutdown();
                return;
            }

            MainWindow main = new MainWindow(login.UsuarioSeleccionado);
            this.MainWindow = main;
            // Closing the main window now ends the app, replacing the explicit mode used while the
            // dialogs opened and closed.
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }

        /// <summary>
        /// Appends a timestamped ex.ToString(), which includes the stack trace. Any IO error is
        /// swallowed so logging inside a handler cannot throw again.
        /// </summary>
        private static void LogCrash(Exception ex)
        {
            try
            {
                string folder = AppDbContext.AppDataFolder;
                Directory.CreateDirectory(folder);
                string log = Path.Combine(folder, "crash_log.txt");
                File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
            }
            catch { }
        }
    }
}
