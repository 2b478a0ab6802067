/*
 * Loads active clients from the database into an observable list, narrowed by optional text and
 * debt filters and sorted by name, then recomputes the total outstanding debt. The constructor
 * runs the load once, and later calls replace the list contents.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using Microsoft.EntityFrameworkCore;

namespace CalveLia.ViewModels;

public partial class ClientesViewModel : ObservableObject
{
    public ObservableCollection<Cliente> Clientes { get; } = new();

    [ObservableProperty]
    private string _filtroTexto = string.Empty;

    [ObservableProperty]
    private bool _soloConDeuda;

    [ObservableProperty]
    private decimal _totalDeudaEnCalle;

    public ClientesViewModel()
    {
        CargarClientes();
    }

    [RelayCommand]
    public void CargarClientes()
    {
        using var db = new AppDbContext();
        
        // Only active clients with an Id above 1 are listed.
        var query = db.Clientes.Where(c => c.Activo && c.Id > 1);

        if (!string.IsNullOrWhiteSpace(FiltroTexto))
        {
            // The filter is lowercased once so name and alias match case-insensitively, while the
            // phone is matched as typed.
            var txt = FiltroTexto.ToLower();
            query = query.Where(c => 
                c.Nombre.ToLower().Contains(txt) || 
                (c.Alias != null && c.Alias.ToLower().Contains(txt)) ||
                (c.Telefono != null && c.Telefono.Contains(txt)));
        }

        if (SoloConDeuda)
        {
            query = query.Where(c => c.SaldoDeudor > 0);
        }

        Clientes.Clear();
        var resultado = query.OrderBy(c => c.Nombre).ToList();
        foreach (var c in resultado)
        {
            Clientes.Add(c);
        }

        // The total sums every active client and ignores the text, debt and Id filters above.
        TotalDeudaEnCalle = db.Clientes.Where(c => c.Activo).Sum(c => c.SaldoDeudor);
    }
}
