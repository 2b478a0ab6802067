using System;
using System.IO;
using System.IO.Compression;
using CalveLia.Data;

namespace CalveLia.Services
{
    public static class BackupService
    {
        // Carpeta de backups comprimidos
        public static readonly string BackupsFolder = Path.Combine(AppDbContext.AppDataFolder, "Backups");

        /// <summary>
        /// This returns only the zip file name, or an empty string when the database file does not
        /// exist. motivo goes into the name unchanged.
        /// </summary>
        public static string CrearBackupComprimido(string motivo = "cierre_caja")
        {
            // 1. Asegurar que la carpeta exista
            Directory.CreateDirectory(BackupsFolder);

            // 2. Obtener ruta de la base de datos del sistema
            string dbPath = AppDbContext.DbPath;
            if (!File.Exists(dbPath))
            {
                return string.Empty;
            }

            // The name has one-second resolution. A second backup with the same motivo in the same
            // second hits an existing file, and ZipArchiveMode.Create throws on it.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string fileName = $"backup_kiosko_{motivo}_{timestamp}.zip";
            string destZipPath = Path.Combine(BackupsFolder, fileName);

            // 3. Comprimir la base de datos (incluyendo archivo WAL si existe por concurrencia)
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Pools are cleared first so pooled connections let go of the files. The -wal file is
            // copied too because committed changes may still be held there.
            using (ZipArchive zip = ZipFile.Open(destZipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(dbPath, "calvelia.db", CompressionLevel.Optimal);
                
                string walPath = dbPath + "-wal";
                if (File.Exists(walPath))
                {
                    zip.CreateEntryFromFile(walPath, "calvelia.db-wal", CompressionLevel.Optimal);
                }
            }

            // 4. Retention: Eliminar backups antiguos (mantener solo los últimos 30)
            try
            {
                var directory = new DirectoryInfo(BackupsFolder);
                var backupFiles = directory.GetFiles("*.zip");
                // Files are sorted newest first by creation time, and everything past the 30th is
                // deleted. This includes any *.zip in the folder, not just ones made here.
                foreach (FileInfo file in backupFiles.OrderByDescending(f => f.CreationTime).Skip(30))
                {
                    file.Delete();
                }
            }
            catch
            {
                // Ignorar error de limpieza para no afectar el cierre de caja
            }

            return fileName;
        }
    }
}
