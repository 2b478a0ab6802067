/*
 * Runs the cash-register screen. It takes the first shift whose Estado is "ABIERTO" from the
 * database and shows it as banner text and a color. It lists that shift's movements, newest first,
 * and opens modal dialogs to open or close a shift, record cash in and out, and look up tickets.
 * Whenever a dialog returns true, CargarTurnoActual reloads everything from a fresh AppDbContext.
 * It also lists zip backups from the backup folder and creates manual backups through
 * BackupService. The MVVM toolkit turns each RelayCommand method into a command.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalveLia.Data;
using CalveLia.Models;
using CalveLia.Views.Dialogs;
using Microsoft.EntityFrameworkCore;

namespace CalveLia.ViewModels
{
    public partial class CajaViewModel : ObservableObject
    {
        [ObservableProperty] private TurnoCaja? _turnoActual;
        [ObservableProperty] private bool _hayTurnoAbierto;
        /// <summary>
        /// These defaults match the closed-caja state shown before the first load.
        /// CargarTurnoActual keeps CajaCerrada as the exact inverse of HayTurnoAbierto.
        /// </summary>
        [ObservableProperty] private bool _cajaCerrada = true;
        [ObservableProperty] private string _estadoCajaBanner = "🔒 Caja Cerrada";
        [ObservableProperty] private string _estadoCajaColor = "#EF4444";
        
        /// <summary>
        /// The detail, reprint and return commands act on this movement; when it is null, they fall
        /// back to the ticket search dialog.
        /// </summary>
        [ObservableProperty] private MovimientoCaja? _movimientoSeleccionado;

        public ObservableCollection<MovimientoCaja> Movimientos { get; } = new ObservableCollection<MovimientoCaja>();
        public ObservableCollection<string> BackupsDisponibles { get; } = new ObservableCollection<string>();

        public CajaViewModel()
        {
            // Construction queries the database and reads the backup folder synchronously, so
            // building the view model already needs both to be reachable.
            CargarTurnoActual();
            CargarBackups();
        }

        [RelayCommand]
        public void CargarTurnoActual()
        {
            // Each call gets its own context, disposed when the method ends. TurnoActual and the
            // listed movements are therefore snapshots that later calls re-read rather than track.
            using var db = new AppDbContext();
            // The query has no ordering, so if several shifts were "ABIERTO", which one is picked
            // is unspecified.
            TurnoActual = db.TurnosCaja.FirstOrDefault(t => t.Estado == "ABIERTO");
            HayTurnoAbierto = TurnoActual != null;
            CajaCerrada = !HayTurnoAbierto;

            if (TurnoActual != null)
            {
                // For shift 12 opened at 08:05 by "ana", this gives "🔓 Turno Abierto #12 | Cajero:
                // ana | Iniciado: 08:05 hs".
                EstadoCajaBanner = $"🔓 Turno Abierto #{TurnoActual.Id} | Cajero: {TurnoActual.Usuario} | Iniciado: {TurnoActual.FechaApertura:HH:mm} hs";
                EstadoCajaColor = "#10B981";
            }
            else
            {
                EstadoCajaBanner = "🔒 Caja Cerrada - Abra un nuevo turno para registrar ventas y movimientos";
                EstadoCajaColor = "#EF4444";
            }

            // The list is cleared even when no shift is open, so it empties right after a shift is
            // closed.
            Movimientos.Clear();
            if (TurnoActual != null)
            {
                var mvs = db.MovimientosCaja
                    .Where(m => m.TurnoCajaId == TurnoActual.Id)
                    .OrderByDescending(m => m.Fecha)
                    .ToList();
                foreach (var mov in mvs) Movimientos.Add(mov);
            }

            // Update MainWindow session indicator
            MainViewModel.Instance?.ActualizarEstadoCaja();
        }

        [RelayCommand]
        public void AbrirTurno()
        {
            // The check uses the flag cached by the last reload, not a fresh database query.
            if (HayTurnoAbierto)
            {
                MessageBox.Show("Ya existe un turno abierto actualmente.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Setting Owner ties the modal dialog to the main window.
            var dialog = new AbrirTurnoDialog { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                CargarTurnoActual();
                MessageBox.Show("✓ Turno de caja abierto correctamente. Ya puede comenzar a registrar ventas.", "Caja Abierta", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        public void RegistrarIngreso()
        {
            // The null check on TurnoActual also lets the compiler accept the dereference of .Id
            // below.
            if (!HayTurnoAbierto || TurnoActual == null)
            {
                MessageBox.Show("Debe abrir un turno antes de registrar movimientos.", "Caja Cerrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The literal "INGRESO" tells the shared dialog which kind of movement to record;
            // RegistrarEgreso passes "EGRESO" instead.
            var dialog = new MovimientoCajaDialog(TurnoActual.Id, "INGRESO") { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                CargarTurnoActual();
            }
        }

        [RelayCommand]
        public void RegistrarEgreso()
        {
            if (!HayTurnoAbierto || TurnoActual == null)
            {
                MessageBox.Show("Debe abrir un turno antes de registrar retiros o pagos.", "Caja Cerrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new MovimientoCajaDialog(TurnoActual.Id, "EGRESO") { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                CargarTurnoActual();
            }
        }

        [RelayCommand]
        public void CerrarTurno()
        {
            if (!HayTurnoAbierto || TurnoActual == null)
            {
                MessageBox.Show("No hay ningún turno abierto para cerrar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog receives the shift entity loaded by the last reload, not a copy tracked
            // by a live context.
            var dialog = new CerrarCajaDialog(TurnoActual) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                CargarTurnoActual();
                MessageBox.Show("✓ Cierre de turno y Arqueo Z completados exitosamente.", "Turno Finalizado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        [RelayCommand]
        public void CargarBackups()
        {
            BackupsDisponibles.Clear();
            // If the folder is missing, the list stays empty instead of throwing.
            if (System.IO.Directory.Exists(Services.BackupService.BackupsFolder))
            {
                var files = System.IO.Directory.GetFiles(Services.BackupService.BackupsFolder, "*.zip")
                                               .OrderByDescending(f => System.IO.File.GetCreationTime(f));
                foreach (var file in files)
                {
                    BackupsDisponibles.Add(System.IO.Path.GetFileName(file));
                }
            }
        }

        [RelayCommand]
        public void CrearBackupManual()
        {
            try
            {
                // A null or empty result is reported as "database not found". Exceptions are shown
                // by the catch below.
                string? res = Services.BackupService.CrearBackupComprimido("manual");
                if (!string.IsNullOrEmpty(res))
                {
                    CargarBackups();
                    MessageBox.Show($"✓ Copia de seguridad creada con éxito:\n{res}", "Backup Exitoso", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("No se encontró la base de datos para respaldar.", "Error Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al crear copia:\n{ex.Message}", "Error Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public void BuscarTicket()
        {
            var dialog = new BuscarTicketDialog { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                CargarTurnoActual();
            }
        }

        [RelayCommand]
        public void VerDetalleMovimiento()
        {
            if (MovimientoSeleccionado == null)
            {
                // With no selection, the user goes to ticket search instead.
                BuscarTicket();
                return;
            }
            AbrirComprobanteDeMovimiento(MovimientoSeleccionado);
        }

        [RelayCommand]
        public void ReimprimirMovimiento()
        {
            using var db = new AppDbContext();
            int? ventaId = MovimientoSeleccionado?.VentaId;
            // With no selection, ventaId is null and no sale matches. The call then goes to
            // VerDetalleMovimiento, which opens ticket search. With a selected movement that has
            // no VentaId, the Motivo-based lookup runs instead.
            var venta = db.Ventas.Include(v => v.Items).Include(v => v.Cliente).FirstOrDefault(v => v.Id == ventaId);
            if (venta == null)
            {
                VerDetalleMovimiento();
                return;
            }
            Services.PrintService.ImprimirTicketVenta(venta);
            MessageBox.Show($"✓ Ticket #{venta.NroTicket:D6} enviado a la impresora.", "Reimpresión Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [RelayCommand]
        public void RealizarDevolucion()
        {
            if (MovimientoSeleccionado == null)
            {
                BuscarTicket();
                return;
            }
            // This follows the same path as VerDetalleMovimiento: the selected movement's sale
            // detail dialog, or ticket search when nothing is selected.
            AbrirComprobanteDeMovimiento(MovimientoSeleccionado);
        }

        private void AbrirComprobanteDeMovimiento(MovimientoCaja mov)
        {
            try
            {
                using var db = new AppDbContext();
                Venta? venta = null;
                
                // The linked VentaId is tried first; 0 or negative values are treated as no link.
                if (mov.VentaId.HasValue && mov.VentaId.Value > 0)
                {
                    venta = db.Ventas.FirstOrDefault(v => v.Id == mov.VentaId.Value);
                }
                
                if (venta == null && !string.IsNullOrWhiteSpace(mov.Motivo))
                {
                    // As a fallback, the ticket number is parsed from the movement text. "Pago
                    // Ticket #42" gives 42, which is matched first against NroTicket and then
                    // against Id.
                    var match = System.Text.RegularExpressions.Regex.Match(mov.Motivo, @"Ticket #(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int nro))
                    {
                        venta = db.Ventas.FirstOrDefault(v => v.NroTicket == nro) ?? db.Ventas.FirstOrDefault(v => v.Id == nro);
                    }
                }

                if (venta != null)
                {
                    var dialog = new Views.Dialogs.DetalleVentaDialog(venta.Id) { Owner = System.Windows.Application.Current.MainWindow };
                    if (dialog.ShowDialog() == true)
                    {
                        CargarTurnoActual();
                    }
                }
                else
                {
                    MessageBox.Show($"El movimiento seleccionado '{mov.Tipo}' no tiene un comprobante de venta asociado (es un {mov.Tipo.ToLower()} manual de caja).", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure during lookup or in the dialog is shown to the user instead of
                // escaping the command.
                MessageBox.Show("Error al abrir comprobante: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
