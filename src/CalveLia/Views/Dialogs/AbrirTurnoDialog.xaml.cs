/*
 * Opens a new TurnoCaja row from a modal dialog. The user field shows the main view model's
 * UsuarioActualTexto, or "Cajero" when no main view model instance exists. On a valid amount the
 * dialog saves a row with state "ABIERTO" and the local time, exposes it through TurnoCajaCreado
 * and returns true. Cancel returns false, and Enter and Escape are routed to the same two handlers
 * as the buttons.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.ViewModels;

namespace CalveLia.Views.Dialogs
{
    public partial class AbrirTurnoDialog : Window
    {
        /// <summary>
        /// Set only after SaveChanges succeeds, so it stays null when the dialog is cancelled or
        /// saving throws.
        /// </summary>
        public TurnoCaja? TurnoCajaCreado { get; private set; }

        public AbrirTurnoDialog()
        {
            InitializeComponent();
            TxtUsuario.Text = MainViewModel.Instance?.UsuarioActualTexto ?? "Cajero";

            TxtMontoInicial.Focus();
            TxtMontoInicial.SelectAll();
        }

        private void BtnAbrir_Click(object sender, RoutedEventArgs e)
        {
            // Parses with the current culture and rejects both unparsable text and negative
            // amounts; zero passes.
            if (!decimal.TryParse(TxtMontoInicial.Text, out decimal monto) || monto < 0)
            {
                MessageBox.Show("Por favor ingrese un monto inicial válido.", "Monto Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtMontoInicial.Focus();
                return;
            }

            try
            {
                using var db = new AppDbContext();
                var turno = new TurnoCaja
                {
                    Usuario = TxtUsuario.Text.Trim(),
                    FechaApertura = DateTime.Now,
                    MontoInicial = monto,
                    Estado = "ABIERTO"
                };

                db.TurnosCaja.Add(turno);
                db.SaveChanges();

                // Assigned before DialogResult so that a caller reading it after ShowDialog
                // returns true finds the saved entity.
                TurnoCajaCreado = turno;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error abriendo turno: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
            else if (e.Key == Key.Enter)
            {
                // Enter always tries to submit; when validation or saving fails, the dialog stays
                // open for another attempt.
                BtnAbrir_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
