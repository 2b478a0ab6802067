using CalveLia.Data;
using Microsoft.Data.Sqlite;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalveLia.Tests;

// The tests share the app's one SQLite file: each starts from a freshly seeded database.
public static class TestDb
{
    public static void Borrar()
    {
        // Pooled connections keep the file open; clearing them first lets the deletes succeed.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(AppDbContext.AppDataFolder);
        // The WAL and shared-memory files go too, so nothing from the previous database carries
        // over.
        foreach (var sufijo in new[] { "", "-wal", "-shm" })
            File.Delete(AppDbContext.DbPath + sufijo);
    }

    public static void Nueva()
    {
        Borrar();
        AppDbContext.InitializeDatabase();
    }
}
