/*
 * Finds a sale by ticket number typed by the user or picked from a grid of recent sales, then
 * opens its detail dialog. The grid is reloaded after a detail dialog returns true, and that
 * outcome is remembered in HuboCambios. The close button returns that flag as the dialog result,
 * so the caller can refresh only when something changed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using CalveLia.Data;
using CalveLia.Models;

namespace CalveLia.Views.Dialogs;

public partial class BuscarTicketDialog : Window
{
    /// <summary>
    /// Set only when a detail dialog returns true, then returned as DialogResult on close.
    /// </summary>
    public bool HuboCambios { get; private set; } = false;

    public BuscarTicketDialog()
    {
        InitializeComponent();
        CargarVentasRecientes();
        Loaded += (s, e) => TxtBuscarTicket.Focus();
    }

    /// <summary>
    /// Load errors are swallowed, leaving the grid empty or showing its previous data.
    /// </summary>
    private void CargarVentasRecientes()
    {
        try
        {
            using var db = new AppDbContext();
            var turno = db.TurnosCaja.FirstOrDefault(t => t.Estado == "ABIERTO");

            var query = db.Ventas.Include(v => v.Cliente).AsQueryable();

            if (turno != null)
            {
                // With an open cash shift, sales are limited to those linked to it or dated at or
                // after its opening; without one, all sales qualify.
                query = query.Where(v => v.TurnoCajaId == turno.Id || v.Fecha >= turno.FechaApertura);
            }

            // Newest first, capped at the 25 most recent.
            var ultimas = query.OrderByDescending(v => v.Fecha).Take(25).ToList();
            GridVentasRecientes.ItemsSource = ultimas;
        }
        catch { }
    }

    private void TxtBuscarTicket_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnBuscar_Click(sender, e);
        }
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        string busqueda = TxtBuscarTicket.Text.Trim();
        if (string.IsNullOrWhiteSpace(busqueda))
        {
            MessageBox.Show("Por favor ingrese el número de ticket a buscar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Extraer solo los dígitos (por si ingresan "#12" o "ticket 12")
        var match = Regex.Match(busqueda, @"\d+");
        // Only the first digit run is used, so "ticket 12-3" searches 12; a run too large for int,
        // such as 99999999999, fails TryParse and is reported as unrecognised.
        if (!match.Success || !int.TryParse(match.Value, out int ticketNro))
        {
            MessageBox.Show("No se pudo reconocer un número válido en '" + busqueda + "'.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            using var db = new AppDbContext();
            // Buscamos por NroTicket o directamente por Id si el número coincide
            var venta = db.Ventas.FirstOrDefault(v => v.NroTicket == ticketNro) ?? db.Ventas.FirstOrDefault(v => v.Id == ticketNro);

            // Null only when neither a ticket number nor a sale Id matches; the ticket number
            // takes priority when both could match.
            if (venta == null)
            {
                MessageBox.Show($"No se encontró ningún comprobante con el número #{ticketNro}.", "Ticket no encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AbrirDetalle(venta.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al buscar ticket: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void GridVentasRecientes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridVentasRecientes.SelectedItem is Venta v)
        {
            AbrirDetalle(v.Id);
        }
    }

    private void BtnVerSeleccionado_Click(object sender, RoutedEventArgs e)
    {
        if (GridVentasRecientes.SelectedItem is Venta v)
        {
            AbrirDetalle(v.Id);
        }
        else
        {
            // With no row selected, the button behaves like a typed search.
            BtnBuscar_Click(sender, e);
        }
    }

    private void AbrirDetalle(int ventaId)
    {
        var dialog = new DetalleVentaDialog(ventaId) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            HuboCambios = true;
            CargarVentasRecientes(); // Recargar la tabla por si hubo cambios en la caja
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        // Returns true if any detail dialog reported changes during this session, otherwise false.
        DialogResult = HuboCambios;
        Close();
    }
}
