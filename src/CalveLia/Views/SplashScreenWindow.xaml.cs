/*
 * Splash window that shows the version and the store name from the first configuration row, then
 * runs a timed progress bar and closes itself with DialogResult true. A DispatcherTimer ticks
 * every 25 ms on the UI thread and adds 2 to the progress on each tick, so 50 ticks reach 100 in
 * about 1.25 seconds. The status text is picked from fixed progress bands and is not tied to any
 * real loading work. Setting DialogResult requires the window to have been opened with ShowDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using CalveLia.Data;
using CalveLia.Models;

namespace CalveLia.Views
{
    public partial class SplashScreenWindow : Window
    {
        /// <summary>
        /// Created in IniciarCarga, which the constructor calls, so it exists before the first
        /// tick.
        /// </summary>
        private DispatcherTimer _timer;
        private int _progress = 0;

        public SplashScreenWindow()
        {
            InitializeComponent();
            TxtVersionLabel.Text = $"v{App.VersionString} Oficial (Win64)";
            CargarNombreComercio();
            IniciarCarga();
        }

        private void CargarNombreComercio()
        {
            try
            {
                using var db = new AppDbContext();
                var conf = db.Configuracion.FirstOrDefault();
                // A blank name keeps the text from the XAML, and a database exception is swallowed
                // with the same result.
                if (conf != null && !string.IsNullOrWhiteSpace(conf.NombreComercio))
                {
                    TxtComercio.Text = conf.NombreComercio.ToUpper();
                }
            }
            catch
            {
                // Ignorar error, mantiene el valor por defecto
            }
        }

        private void IniciarCarga()
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(25)
            };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            _progress += 2;
            ProgBar.Value = _progress;

            // Progress moves in even steps. For example, 24 shows the first message and 26 the
            // second, while 96 and 98 show "Listo." before 100 closes the window.
            if (_progress < 25)
                TxtStatus.Text = "Conectando con base de datos SQLite WAL...";
            else if (_progress < 50)
                TxtStatus.Text = "Verificando firma de hardware y balanza...";
            else if (_progress < 75)
                TxtStatus.Text = "Inicializando mostrador y código de barras...";
            else if (_progress < 95)
                TxtStatus.Text = "Cargando catálogo y precios locales...";
            else
                TxtStatus.Text = "Listo.";

            // The timer is stopped before closing so that no later tick sets DialogResult on a
            // window that has already closed.
            if (_progress >= 100)
            {
                _timer.Stop();
                DialogResult = true;
                Close();
            }
        }
    }
}
