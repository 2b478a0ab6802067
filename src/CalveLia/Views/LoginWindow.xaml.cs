/*
 * Login window that lists active users and accepts a password for the selected one. On success it
 * exposes that user through UsuarioSeleccionado with DialogResult true, which App uses to build
 * the main window. It also shows a license badge from the cached license, and refreshes the badge
 * after the license dialog closes.
 */
using System.Windows;
using System.Linq;
using CalveLia.Data;
using Microsoft.EntityFrameworkCore;
using CalveLia.Models;
using CalveLia.Services;

namespace CalveLia.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Stays null unless a login succeeds, so callers check it alongside DialogResult.
        /// </summary>
        public Usuario? UsuarioSeleccionado { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            TxtVersionLabel.Text = $"v{App.VersionString} Oficial";
            CargarUsuarios();
            CargarInfoLicencia();
        }

        /// <summary>
        /// The badge checks "Vitalicia" first, then trial, then any other type. Remaining days are
        /// floored at zero: an expiry 3.5 days ahead shows 3, and a past date shows 0. Any error
        /// leaves the badge unchanged.
        /// </summary>
        private void CargarInfoLicencia()
        {
            try
            {
                var lic = LicenciaService.GetCachedLicense();
                if (lic.TipoLicencia.Contains("Vitalicia"))
                {
                    TxtLicenciaBadge.Text = "🛡️ Licencia Vitalicia Activa • 1 PC";
                }
                else if (lic.TipoLicencia.Contains("Prueba") || lic.Estado.Contains("Trial"))
                {
                    int diasPrueba = System.Math.Max(0, (lic.FechaVencimiento - System.DateTime.Now).Days);
                    TxtLicenciaBadge.Text = $"⏳ Modo Prueba (Trial): {diasPrueba} días restantes";
                }
                else
                {
                    int days = System.Math.Max(0, (lic.FechaVencimiento - System.DateTime.Now).Days);
                    TxtLicenciaBadge.Text = $"🛡️ {lic.TipoLicencia} • Vence: {lic.FechaVencimiento:dd/MM/yyyy} ({days} d)";
                }
            }
            catch { }
        }

        /// <summary>
        /// Loads only users with Activo set and preselects the first one. Focus moves to the
        /// password box even when loading fails.
        /// </summary>
        private void CargarUsuarios()
        {
            try
            {
                using var context = new AppDbContext();
                var usuarios = context.Usuarios.Where(u => u.Activo).ToList();
                CmbUsuarios.ItemsSource = usuarios;
                if (usuarios.Any()) CmbUsuarios.SelectedIndex = 0;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error al cargar usuarios: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            TxtPassword.Focus();
        }

        /// <summary>
        /// Enter reuses the button handler, so both paths apply the same check.
        /// </summary>
        private void TxtPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                BtnIngresar_Click(sender, e);
            }
        }

        private void BtnIngresar_Click(object sender, RoutedEventArgs e)
        {
            // With no user selected, the click is ignored.
            if (!(CmbUsuarios.SelectedItem is Usuario usr)) return;

            var inputPass = TxtPassword.Password.Trim();
            // The trimmed input is accepted if it matches either the user's PIN or their password
            // hash.
            if (Usuario.VerificarClave(inputPass, usr.Pin) || Usuario.VerificarClave(inputPass, usr.PasswordHash))
            {
                UsuarioSeleccionado = usr;
                DialogResult = true;
                Close();
            }
            else
            {
                TxtError.Text = "PIN o Contraseña incorrecta.";
                // Selecting the wrong entry lets the user retype it without clearing the box.
                TxtPassword.SelectAll();
                TxtPassword.Focus();
            }
        }

        private void BtnLicencia_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LicenciaDialog();
            dlg.ShowDialog();
            // The badge is reloaded whatever the dialog's result, since a trial or activation may
            // have changed the cached license.
            CargarInfoLicencia();
        }

        private void BtnSalir_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
