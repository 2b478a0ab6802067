/*
 * License dialog shown when validation fails, either at startup or from the login screen. It
 * offers a trial, activation by serial, a purchase link or exit, and sets DialogResult true only
 * when a trial starts or a serial validates.
 */
using System;
using System.Diagnostics;
using System.Windows;
using CalveLia.Services;

namespace CalveLia.Views
{
    public partial class LicenciaDialog : Window
    {
        private readonly string _hwId;
        private readonly string _instId;

        /// <summary>
        /// Reads the hardware ID and installation ID once, keeps them for every button, and shows
        /// them to the user.
        /// </summary>
        public LicenciaDialog()
        {
            InitializeComponent();
            _hwId = LicenciaService.GetHardwareId();
            var data = LicenciaService.LoadOrCreateLicense();
            _instId = data.InstallationId;

            TxtHardwareId.Text = _hwId;
            TxtInstallationId.Text = _instId;
        }

        private void BtnTrial_Click(object sender, RoutedEventArgs e)
        {
            // When IniciarTrial returns false, nothing is shown here and the dialog stays open.
            if (LicenciaService.IniciarTrial(_hwId))
            {
                MessageBox.Show("✓ ¡Periodo de prueba de 15 días iniciado exitosamente!",
                    "Prueba Activada", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
        }

        private void BtnComprar_Click(object sender, RoutedEventArgs e)
        {
            // Both IDs are embedded in the message text of a prebuilt chat link.
            string url = $"https://wa.me/5400000000000?text=Hola,%20deseo%20comprar%20una%20licencia%20de%20LORVOTRO%20Kiosko.%20HWID:%20{_hwId}%20InstID:%20{_instId}";
            // UseShellExecute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {
            string serial = TxtSerial.Text.Trim();
            if (string.IsNullOrWhiteSpace(serial))
            {
                TxtError.Text = "Por favor ingrese la clave serial de activación.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            // The serial is checked against the same hardware and installation IDs shown in the
            // dialog.
            if (LicenciaService.ValidarLicencia(_hwId, _instId, serial))
            {
                // A new LicenseData with only these two fields set is saved.
                var data = new LicenseData { InstallationId = _instId, LicenseSerial = serial };
                LicenciaService.SaveLicense(data);
                MessageBox.Show("✓ ¡Licencia activada con éxito!",
                    "Activación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                // On failure the reason comes from the service's last error message.
                TxtError.Text = LicenciaService.UltimoMensajeError;
                TxtError.Visibility = Visibility.Visible;
            }
        }

        private void BtnSalir_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
