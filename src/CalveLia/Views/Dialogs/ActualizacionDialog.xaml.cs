/*
 * Downloads an update package as a ZIP with progress shown, extracts it to a temp folder, and
 * hands the install to a batch script that replaces the running application's files. Loading the
 * window starts the download, and the cancel button stops it through a shared cancellation token.
 * On success, the method writes a batch file, launches it, and shuts the application down so the
 * script can kill the process, copy the new files over the install folder, and restart the
 * executable. Errors show a message unless the user cancelled, in which case the dialog closes
 * silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalveLia.Services;

namespace CalveLia.Views.Dialogs;

public partial class ActualizacionDialog : Window
{
    private readonly UpdateInfo _updateInfo;
    /// <summary>
    /// Shared between the download and BtnCancelar_Click: cancelling makes the pending read or
    /// write throw, and the Loaded handler then sees IsCancellationRequested and skips the error
    /// box.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public ActualizacionDialog(UpdateInfo updateInfo)
    {
        InitializeComponent();
        _updateInfo = updateInfo;
        Loaded += ActualizacionDialog_Loaded;
    }

    private async void ActualizacionDialog_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any failure, including a non-success HTTP status or an extraction error, surfaces
            // here as an exception.
            await IniciarDescargaAsync();
        }
        catch (Exception ex)
        {
            if (!_cts.IsCancellationRequested)
            {
                MessageBox.Show("Error al descargar la actualización:\n" + ex.Message, "Error de Actualización", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
                Close();
            }
        }
    }

    private async Task IniciarDescargaAsync()
    {
        string url = _updateInfo.ObtenerUrlDescarga();
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("No se encontró una URL de descarga válida.");

        // Fixed temp names are reused on every run, so leftovers from an earlier attempt are
        // removed first; ZipFile.ExtractToDirectory throws if target files already exist.
        string tempZipPath = Path.Combine(Path.GetTempPath(), "CalveLia_Update.zip");
        string tempExtractPath = Path.Combine(Path.GetTempPath(), "CalveLia_Update");

        if (File.Exists(tempZipPath))
            File.Delete(tempZipPath);

        if (Directory.Exists(tempExtractPath))
            Directory.Delete(tempExtractPath, true);

        using var handler = new HttpClientHandler();
        using var client = new HttpClient(handler);

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed in 8
        // KB chunks and progress can be reported while it downloads.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
        response.EnsureSuccessStatusCode();

        // A missing Content-Length gives -1, and progress updates are then skipped entirely; a
        // length of 0 is skipped the same way.
        long totalBytes = response.Content.Headers.ContentLength ?? -1L;
        using var contentStream = await response.Content.ReadAsStreamAsync(_cts.Token);
        using var fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        long totalRead = 0;
        int read;

        while ((read = await contentStream.ReadAsync(buffer, _cts.Token)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), _cts.Token);
            totalRead += read;

            if (totalBytes > 0)
            {
                // Example: 2,621,440 of 10,485,760 bytes gives 25, shown as "25%" and
                // "Descargando: 2.50 MB de 10.00 MB".
                double percentage = ((double)totalRead / totalBytes) * 100;
                double totalMb = totalBytes / 1024.0 / 1024.0;
                double readMb = totalRead / 1024.0 / 1024.0;

                // Actualizar UI en el hilo principal
                Dispatcher.Invoke(() =>
                {
                    ProgBar.Value = percentage;
                    TxtPorcentaje.Text = $"{(int)percentage}%";
                    TxtProgreso.Text = $"Descargando: {readMb:F2} MB de {totalMb:F2} MB";
                });
            }
        }

        await fileStream.FlushAsync();
        // The stream is closed explicitly here, not at method end, so the ZIP is released before
        // extraction opens it.
        fileStream.Close();

        // Descarga terminada, procedemos a extraer
        Dispatcher.Invoke(() => TxtProgreso.Text = "Extrayendo archivos...");

        ZipFile.ExtractToDirectory(tempZipPath, tempExtractPath);

        // Eliminar el zip temporal de descarga
        File.Delete(tempZipPath);

        // Instalar y reiniciar
        Dispatcher.Invoke(() => TxtProgreso.Text = "Instalando y reiniciando sistema...");

        GenerarEIniciarBatch(tempExtractPath);

        DialogResult = true;
        Close();
    }

    private void GenerarEIniciarBatch(string extractPath)
    {
        // The trailing backslash is trimmed because the batch lines append their own "\\" after
        // appDir.
        string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        // Falls back to CalveLia.exe in the base directory when the main module's file name is
        // unavailable.
        string exePath = Process.GetCurrentProcess().MainModule?.FileName
                         ?? Path.Combine(appDir, "CalveLia.exe");
        string exeName = Path.GetFileName(exePath);
        string batPath = Path.Combine(Path.GetTempPath(), "update_calvelia.bat");

        // The script force-kills the process by image name, waits about two seconds using ping,
        // copies every extracted file into the app folder, removes the extract folder, restarts
        // the executable and deletes itself via %~f0. The first redirect with > restarts
        // update_log.txt, and later lines append with >>.
        File.WriteAllLines(batPath, new[] {
            "@echo off",
            "title Actualizador de CalveLia",
            "echo Esperando a que el sistema se cierre...", 
            $"taskkill /f /im \"{exeName}\" > \"{appDir}\\update_log.txt\" 2>&1",
            "ping 127.0.0.1 -n 3 >nul",
            "echo Instalando nueva version...",
            $"xcopy /y /s /e /i \"{extractPath}\\*.*\" \"{appDir}\\\" >> \"{appDir}\\update_log.txt\" 2>&1",
            $"rmdir /s /q \"{extractPath}\" >> \"{appDir}\\update_log.txt\" 2>&1",
            "echo Iniciando el sistema actualizado...",
            $"start \"\" \"{exePath}\"",
            "del \"%~f0\""
        });

        // Ejecutar el batch
        try 
        {
            // "runas" asks for elevation through UAC; if that start throws, for example when the
            // prompt is declined, the catch launches the same script without elevation.
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal,
                Verb = "runas" // Pedir ejecución elevada con UAC explícitamente
            });
        }
        catch 
        {
            // Fallback en caso de bloqueo de UAC: ejecutarlo de forma estándar
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal
            });
        }
        
        // Cerrar toda la aplicación rápidamente para liberar los archivos .exe, .dll, .pdb
        Application.Current.Shutdown();
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes right away; the download task ends on its own when the token cancels
        // it.
        _cts.Cancel();
        DialogResult = false;
        Close();
    }
}
