/*
 * Loads a sales report for a date range from the database and fills the summary totals,
 * payment-method totals, per-product rows, per-day rows and a low-stock product list that the view
 * binds to. The constructor and the three filter commands all end in CargarReportes, which
 * rebuilds every collection and total from scratch. Reprinting, A4 printing and CSV export work
 * from what the last load left in HistorialVentas and the totals. Each load or reprint opens and
 * disposes its own AppDbContext.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CalveLia.ViewModels
{
    public partial class ReportesViewModel : ObservableObject
    {
        // Filtros
        [ObservableProperty] private DateTime _fechaDesde = DateTime.Today.AddDays(-7);
        /// <summary>
        /// Together with the seven-days-back start, the default range covers eight calendar days,
        /// because the end date is stretched to the end of its day when querying.
        /// </summary>
        [ObservableProperty] private DateTime _fechaHasta = DateTime.Today;

        // KPIs
        [ObservableProperty] private decimal _totalVentas;
        /// <summary>
        /// Sum of the stored GananciaTotal of each valid sale, not recomputed from item prices.
        /// </summary>
        [ObservableProperty] private decimal _totalGanancia;
        [ObservableProperty] private int _totalTickets;
        /// <summary>
        /// TotalVentas divided by TotalTickets, or 0 when there are no valid tickets; for example,
        /// 3 tickets totaling 4500 give 1500.
        /// </summary>
        [ObservableProperty] private decimal _ticketPromedio;

        // Medios de Pago
        [ObservableProperty] private decimal _ventasEfectivo;
        [ObservableProperty] private decimal _ventasTarjeta;
        [ObservableProperty] private decimal _ventasQr;
        /// <summary>
        /// Fed by sales whose MetodoPago is "CUENTA_CORRIENTE". A sale with any other method string
        /// still counts in TotalVentas but in none of these four totals.
        /// </summary>
        [ObservableProperty] private decimal _ventasFiado;

        // Colecciones
        public ObservableCollection<Venta> HistorialVentas { get; } = new();
        public ObservableCollection<ReporteItemFila> TopProductos { get; } = new();
        public ObservableCollection<ReporteItemFila> VentasPorDia { get; } = new();
        public ObservableCollection<Producto> ProductosStockBajo { get; } = new();

        // Selección
        [ObservableProperty] private Venta? _ventaSeleccionada;

        /// <summary>
        /// The report is queried as soon as the view model is built, and a failure surfaces as a
        /// message box.
        /// </summary>
        public ReportesViewModel()
        {
            CargarReportes();
        }

        [RelayCommand]
        public void FiltrarHoy()
        {
            FechaDesde = DateTime.Today;
            FechaHasta = DateTime.Today;
            CargarReportes();
        }

        [RelayCommand]
        public void FiltrarSemana()
        {
            FechaDesde = DateTime.Today.AddDays(-7);
            FechaHasta = DateTime.Today;
            CargarReportes();
        }

        [RelayCommand]
        public void FiltrarMes()
        {
            // The first day of the current month, so the range runs from that day through today.
            FechaDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            FechaHasta = DateTime.Today;
            CargarReportes();
        }

        [RelayCommand]
        public void CargarReportes()
        {
            try
            {
                DateTime desde = FechaDesde.Date;
                // Moves the end to the last tick of FechaHasta's day so that sales at any hour
                // that day match. If FechaHasta is the 10th, the bound is the 10th at
                // 23:59:59.9999999. A start date later than the end date matches no sales.
                DateTime hasta = FechaHasta.Date.AddDays(1).AddTicks(-1);

                using var db = new AppDbContext();

                // Consultar ventas del periodo
                var ventas = db.Ventas
                    .Include(v => v.Items)
                    .Include(v => v.Cliente)
                    .Where(v => v.Fecha >= desde && v.Fecha <= hasta)
                    .OrderByDescending(v => v.Fecha)
                    .ToList();

                // The collections are cleared and refilled in place, so bindings keep the same
                // instances.
                HistorialVentas.Clear();
                foreach (var v in ventas) HistorialVentas.Add(v);

                // Calcular KPIs (excluyendo ventas anuladas o devueltas)
                var ventasValidas = ventas.Where(v => v.Estado != "DEVUELTA" && v.Estado != "CANCELADA").ToList();
                // These totals and every aggregate below use only sales whose Estado is neither
                // DEVUELTA nor CANCELADA.
                TotalVentas = ventasValidas.Sum(v => v.Total);
                TotalGanancia = ventasValidas.Sum(v => v.GananciaTotal);
                TotalTickets = ventasValidas.Count;
                TicketPromedio = TotalTickets > 0 ? TotalVentas / TotalTickets : 0;

                // Medios de Pago
                VentasEfectivo = ventasValidas.Where(v => v.MetodoPago == "EFECTIVO").Sum(v => v.Total);
                VentasTarjeta = ventasValidas.Where(v => v.MetodoPago == "TARJETA").Sum(v => v.Total);
                VentasQr = ventasValidas.Where(v => v.MetodoPago == "QR").Sum(v => v.Total);
                VentasFiado = ventasValidas.Where(v => v.MetodoPago == "CUENTA_CORRIENTE").Sum(v => v.Total);

                // Top 20 Productos más vendidos (por cantidad)
                TopProductos.Clear();
                // Items are grouped by Nombre, so distinct products sharing a name merge into one
                // row. Ganancia is derived per item as (PrecioUnitario - PrecioCosto) * Cantidad.
                // Rows are ranked by units sold and cut to 20.
                var topList = ventasValidas.SelectMany(v => v.Items)
                    .GroupBy(it => it.Nombre)
                    .Select(g => new ReporteItemFila
                    {
                        Concepto = g.Key,
                        Cantidad = g.Sum(x => x.Cantidad),
                        MontoTotal = g.Sum(x => x.Subtotal),
                        Ganancia = g.Sum(x => (x.PrecioUnitario - x.PrecioCosto) * x.Cantidad)
                    })
                    .OrderByDescending(x => x.Cantidad)
                    .Take(20)
                    .ToList();
                foreach (var t in topList) TopProductos.Add(t);

                // Ventas por día
                VentasPorDia.Clear();
                // One row per calendar day that has valid sales, latest first. Days without sales
                // get no row, and Cantidad here is the ticket count, not units.
                var diasList = ventasValidas
                    .GroupBy(v => v.Fecha.Date)
                    .OrderByDescending(g => g.Key)
                    .Select(g => new ReporteItemFila
                    {
                        Concepto = g.Key.ToString("dd/MM/yyyy (ddd)"),
                        Cantidad = g.Count(),
                        MontoTotal = g.Sum(x => x.Total),
                        Ganancia = g.Sum(x => x.GananciaTotal)
                    })
                    .ToList();
                foreach (var d in diasList) VentasPorDia.Add(d);

                // Productos con stock crítico o agotado
                ProductosStockBajo.Clear();
                // Only the Activo filter runs in the query. The stock comparison, ordering and
                // 30-row cut happen in memory, and this list ignores the date range.
                var stockBajoList = db.Productos
                    .Where(p => p.Activo)
                    .ToList()
                    .Where(p => p.StockActual <= p.StockMinimo)
                    .OrderBy(p => p.StockActual)
                    .Take(30)
                    .ToList();
                foreach (var p in stockBajoList) ProductosStockBajo.Add(p);
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining steps, so collections already cleared may be
                // left empty or partly filled.
                MessageBox.Show($"Error al cargar reportes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public void ReimprimirTicket(Venta venta)
        {
            if (venta == null) return;
            try
            {
                using var db = new AppDbContext();
                // The sale is reloaded by Id with its Items from a fresh context before printing.
                var ventaFull = db.Ventas.Include(v => v.Items).FirstOrDefault(x => x.Id == venta.Id);
                if (ventaFull != null)
                {
                    PrintService.ImprimirTicketVenta(ventaFull, null);
                    // Shown only when the sale was found; a missing Id ends silently.
                    MessageBox.Show($"✓ Ticket #{ventaFull.NroTicket} enviado a la impresora térmica.", "Reimpresión", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reimprimiendo: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public void ImprimirReporteA4()
        {
            // Receives the raw filter dates and the full history, including cancelled and returned
            // sales, alongside totals that exclude them.
            PrintService.ImprimirReporteVentasA4(
                FechaDesde, FechaHasta, HistorialVentas.ToList(), TotalVentas, TotalGanancia, TotalTickets, null
            );
        }

        [RelayCommand]
        public void ExportarCsv()
        {
            // The export is refused when the last load produced no sales.
            if (HistorialVentas.Count == 0)
            {
                MessageBox.Show("No hay datos en el rango seleccionado para exportar.", "CalveLia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = $"Reporte_Ventas_{FechaDesde:yyyyMMdd}_al_{FechaHasta:yyyyMMdd}.csv",
                Filter = "Archivo CSV (*.csv)|*.csv"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("NroTicket;Fecha;Hora;Cliente;MedioPago;Total;Ganancia;Usuario");
                    foreach (var v in HistorialVentas)
                    {
                        var clienteNombre = v.Cliente?.Nombre ?? "Consumidor Final";
                        // One semicolon-separated line per history sale, cancelled ones included.
                        // A sale without a Cliente is written as "Consumidor Final".
                        sb.AppendLine($"{v.NroTicket};{v.Fecha:dd/MM/yyyy};{v.Fecha:HH:mm};{clienteNombre};{v.MetodoPago};{v.Total};{v.GananciaTotal};{v.Usuario}");
                    }
                    // Replaces the chosen file with the whole report in UTF-8.
                    File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show($"✓ Reporte exportado exitosamente:\n{dialog.FileName}", "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al exportar: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
