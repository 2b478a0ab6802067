/*
 * Lists sales parked "en espera", newest first, and lets the user restore one into the
 * point-of-sale view model or discard it. Restoring deserializes the stored cart JSON, replaces
 * the current ticket items, copies discount and client, recalculates totals and then deletes the
 * parked row. Both paths refresh the main window's waiting badge through MainViewModel.Instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.ViewModels;

namespace CalveLia.Views.Dialogs;

public partial class VentasEsperaDialog : Window
{
    /// <summary>
    /// The live point-of-sale view model that a restored sale is written into.
    /// </summary>
    private readonly PosViewModel _posVm;

    public VentasEsperaDialog(PosViewModel posVm)
    {
        InitializeComponent();
        _posVm = posVm;
        CargarLista();
    }

    private void CargarLista()
    {
        using var db = new AppDbContext();
        // The list is materialized before the context is disposed, so the rows shown are detached
        // copies.
        LstEspera.ItemsSource = db.VentasEnEspera.OrderByDescending(v => v.Fecha).ToList();
    }

    private void BtnRecuperar_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its VentaEnEspera as DataContext, which identifies the sale to
        // act on.
        if (sender is Button btn && btn.DataContext is VentaEnEspera ventaEspera)
        {
            // Reinyectar items en POS
            var itemsDeserializados = JsonSerializer.Deserialize<List<CartItemViewModel>>(ventaEspera.ItemsJson);
            // If the JSON deserializes to null, nothing happens.
            if (itemsDeserializados != null)
            {
                // Confirmation is asked only when the current ticket already has items.
                if (_posVm.Items.Count > 0 && MessageBox.Show("El ticket actual tiene productos que se perderán. ¿Desea reemplazarlo por la venta en espera?", "Recuperar Venta", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                _posVm.Items.Clear();
                foreach (var itm in itemsDeserializados)
                {
                    _posVm.Items.Add(itm);
                }

                _posVm.Descuento = ventaEspera.Descuento;
                // The client is looked up by Id in the loaded client list; if not found, the
                // current selection is kept.
                _posVm.ClienteSeleccionado = _posVm.Clientes.FirstOrDefault(c => c.Id == ventaEspera.ClienteId) ?? _posVm.ClienteSeleccionado;
                // Totals are recomputed only after items and discount are both in place.
                _posVm.ActualizarTotales();

                // Eliminar de ventas en espera
                using var db = new AppDbContext();
                // The parked row is deleted only after its items are in the ticket, so the sale
                // lives in exactly one place.
                var ventaEnBd = db.VentasEnEspera.Find(ventaEspera.Id);
                if (ventaEnBd != null)
                {
                    db.VentasEnEspera.Remove(ventaEnBd);
                    db.SaveChanges();
                }

                MainViewModel.Instance?.ActualizarBadgeEspera();
                MessageBox.Show("Venta recuperada al mostrador.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
        }
    }

    private void BtnEliminar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is VentaEnEspera ventaEspera)
        {
            if (MessageBox.Show("¿Desea descartar esta venta en espera?", "Descartar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                using var db = new AppDbContext();
                var ventaEnBd = db.VentasEnEspera.Find(ventaEspera.Id);
                if (ventaEnBd != null)
                {
                    db.VentasEnEspera.Remove(ventaEnBd);
                    db.SaveChanges();
                }
                // Reloads the list so the discarded row disappears while the dialog stays open.
                CargarLista();
                MainViewModel.Instance?.ActualizarBadgeEspera();
            }
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
