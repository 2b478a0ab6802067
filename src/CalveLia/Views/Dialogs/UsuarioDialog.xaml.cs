/*
 * Creates or edits a user account, depending on whether the constructor receives an existing
 * Usuario. Saving trims the fields, lowercases the username, rejects usernames already taken and
 * then adds or updates the row in one SaveChanges. PINs are stored only through Usuario.HashClave,
 * and an empty PIN is allowed only when editing, where it keeps the stored hashes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;

namespace CalveLia.Views.Dialogs;

public partial class UsuarioDialog : Window
{
    /// <summary>
    /// Null means a new user is being created; otherwise it supplies the Id used for the duplicate
    /// check and for reloading the row.
    /// </summary>
    private readonly Usuario? _usuarioExistente;

    public UsuarioDialog(Usuario? usuario = null)
    {
        InitializeComponent();
        _usuarioExistente = usuario;

        if (_usuarioExistente != null)
        {
            TxtTitulo.Text = "✏️ Modificar Usuario: " + _usuarioExistente.NombreCompleto;
            TxtNombreCompleto.Text = _usuarioExistente.NombreCompleto;
            TxtUsername.Text = _usuarioExistente.Username;
            // When editing, an empty PIN field means "keep the current PIN".
            TxtPin.ToolTip = "Dejar vacío para conservar la contraseña / PIN actual";
            ChkActivo.IsChecked = _usuarioExistente.Activo;

            // Seleccionar Rol correspondiente
            foreach (System.Windows.Controls.ComboBoxItem item in CmbRol.Items)
            {
                // The role is selected by comparing item text with the stored role; if nothing
                // matches, the combo keeps its default selection.
                if (item.Content?.ToString() == _usuarioExistente.Rol)
                {
                    CmbRol.SelectedItem = item;
                    break;
                }
            }
        }
        TxtNombreCompleto.Focus();
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        string nombre = TxtNombreCompleto.Text.Trim();
        // Lowercasing here, together with ToLower in the query, makes the duplicate check
        // case-insensitive: "Ana" and "ana" collide.
        string user = TxtUsername.Text.Trim().ToLowerInvariant();
        string pin = TxtPin.Text.Trim();
        // Falls back to "CAJERO" when no role item is selected.
        string rol = (CmbRol.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "CAJERO";

        if (string.IsNullOrWhiteSpace(nombre))
        {
            MessageBox.Show("Debe ingresar un Nombre Completo.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtNombreCompleto.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(user))
        {
            MessageBox.Show("Debe ingresar un Nombre de Usuario para el login.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtUsername.Focus();
            return;
        }
        // A PIN is required only for new users.
        if (string.IsNullOrWhiteSpace(pin) && _usuarioExistente == null)
        {
            MessageBox.Show("Debe asignar una Contraseña o PIN de acceso.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPin.Focus();
            return;
        }

        try
        {
            using var db = new AppDbContext();
            // For a new user this is 0; when editing, the user's own row is left out so keeping
            // the same username is not a duplicate.
            int idActual = _usuarioExistente?.Id ?? 0;

            // Verificar duplicado
            if (db.Usuarios.Any(u => u.Username.ToLower() == user && u.Id != idActual))
            {
                MessageBox.Show("Ese nombre de usuario ya se encuentra registrado. Elija otro.", "Usuario Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtUsername.Focus();
                return;
            }

            if (_usuarioExistente == null)
            {
                // The same PIN is hashed into both Pin and PasswordHash.
                var nuevo = new Usuario
                {
                    NombreCompleto = nombre,
                    Username = user,
                    Rol = rol,
                    Pin = Usuario.HashClave(pin),
                    PasswordHash = Usuario.HashClave(pin),
                    Activo = ChkActivo.IsChecked ?? false,
                    CreatedAt = DateTime.Now
                };
                db.Usuarios.Add(nuevo);
            }
            else
            {
                // The row is reloaded in this context; if it no longer exists, nothing changes but
                // the dialog still closes with true.
                var bd = db.Usuarios.FirstOrDefault(u => u.Id == _usuarioExistente.Id);
                if (bd != null)
                {
                    bd.NombreCompleto = nombre;
                    bd.Username = user;
                    bd.Rol = rol;
                    // Both hashes are replaced only when a new PIN was typed.
                    if (pin.Length > 0)
                    {
                        bd.Pin = Usuario.HashClave(pin);
                        bd.PasswordHash = Usuario.HashClave(pin);
                    }
                    bd.Activo = ChkActivo.IsChecked ?? false;
                }
            }

            // One save covers both the add and the update branch.
            db.SaveChanges();
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error guardando usuario: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Here Enter saves whatever modifier keys are held.
        if (e.Key == Key.Escape) { BtnCancelar_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Enter) { BtnGuardar_Click(sender, e); e.Handled = true; }
    }
}
