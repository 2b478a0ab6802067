/*
 * Closes an open cash shift by comparing counted cash with the expected amount. The summary
 * figures come from the TurnoCaja passed in, while confirmation reloads the shift by Id in a new
 * context and saves the close time, real cash, difference and CERRADO state. After saving, a
 * compressed backup is made and, if requested, the cash count is printed with the shift's
 * movements. Enter confirms and Escape cancels.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CalveLia.Data;
using CalveLia.Models;

namespace CalveLia.Views.Dialogs;

public partial class CerrarCajaDialog : Window
{
    private readonly TurnoCaja _turno;
    /// <summary>
    /// Expected cash is captured once from the shift and used for both the live badge and the saved
    /// difference.
    /// </summary>
    private decimal _esperado;

    public CerrarCajaDialog(TurnoCaja turno)
    {
        InitializeComponent();
        _turno = turno;
        _esperado = _turno.MontoEsperadoEfectivo;

        TxtFondoInicial.Text = $"${_turno.MontoInicial:N0}";
        TxtVentasEfectivo.Text = $"${_turno.TotalVentasEfectivo:N0}";
        // Card and QR sales are shown together as one total.
        TxtVentasTarjeta.Text = $"${(_turno.TotalVentasTarjeta + _turno.TotalVentasQr):N0}";
        TxtVentasFiado.Text = $"${_turno.TotalVentasFiado:N0}";
        TxtIngresos.Text = $"${_turno.TotalIngresos:N0}";
        TxtEgresos.Text = $"-${_turno.TotalEgresos:N0}";
        TxtEfectivoEsperado.Text = $"${_esperado:N0}";

        // Prefilled without thousands separators so decimal.TryParse accepts it, and selected so
        // typing replaces it.
        TxtEfectivoReal.Text = _esperado.ToString("0");
        TxtEfectivoReal.SelectAll();

        Loaded += (s, e) => TxtEfectivoReal.Focus();
    }

    private void TxtEfectivoReal_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Unparsable text leaves the badge as it was. Example: expected 50000 and counted 48500
        // give -1500, shown as a red "Faltante" badge.
        if (decimal.TryParse(TxtEfectivoReal.Text, out decimal real))
        {
            decimal diff = real - _esperado;
            if (diff == 0)
            {
                TxtDiferenciaBadge.Text = "$0 (Exacto)";
                TxtDiferenciaBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153));
            }
            else if (diff > 0)
            {
                TxtDiferenciaBadge.Text = $"+${diff:N0} (Sobrante)";
                TxtDiferenciaBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
            }
            else
            {
                TxtDiferenciaBadge.Text = $"-${Math.Abs(diff):N0} (Faltante)";
                TxtDiferenciaBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
        }
    }

    private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(TxtEfectivoReal.Text, out decimal real))
        {
            MessageBox.Show("Ingrese el efectivo real contado en caja.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtEfectivoReal.Focus();
            return;
        }
        // Positive means surplus and negative means shortage, matching the badge.
        decimal diff = real - _esperado;

        try
        {
            using var db = new AppDbContext();
            var tDb = db.TurnosCaja.Find(_turno.Id);
            if (tDb != null)
            {
                tDb.FechaCierre = DateTime.Now;
                tDb.MontoRealEfectivo = real;
                tDb.Diferencia = diff;
                tDb.Estado = "CERRADO";
                db.SaveChanges();
                // Runs after SaveChanges, so the backup includes the closed shift.
                CalveLia.Services.BackupService.CrearBackupComprimido();

                if (ChkImprimirArqueo.IsChecked == true)
                {
                    var movs = db.MovimientosCaja.Where(m => m.TurnoCajaId == tDb.Id).ToList();
                    // A default configuration is used for printing when none is stored.
                    var config = db.Configuracion.FirstOrDefault() ?? new ConfiguracionComercio();
                    CalveLia.Services.PrintService.ImprimirArqueoCaja(tDb, movs, config);
                }
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al cerrar caja: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
            // Enter goes through the same validation as the confirm button, so invalid input keeps
            // the dialog open.
            BtnConfirmar_Click(sender, e);
            e.Handled = true;
        }
    }
}
