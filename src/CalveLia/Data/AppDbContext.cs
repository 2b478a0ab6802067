/*
 * Sets up the Entity Framework Core context for a SQLite file kept in the user's roaming
 * application-data folder, and prepares that database at startup. InitializeDatabase must run
 * before the rest of the app uses the data. It creates the schema if the file is new, turns on WAL
 * journaling, and adds any columns that older database files lack through EnsureColumn. It then
 * converts stored plain-text passwords and PINs to hashes and seeds demo rows into each table that
 * is empty. The column additions must come before seeding, because the seeded settings and
 * products write to columns that those additions create.
 */
using CalveLia.Models;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace CalveLia.Data;

/// <summary>
/// Contexto de base de datos SQLite para CalveLia.
/// Guarda la base en %APPDATA%\CalveLia para nunca perder datos en actualizaciones silenciosas.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Computed once when the type is first used; every context instance and DbPath build on this
    /// per-user folder.
    /// </summary>
    public static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalveLia");

    public static readonly string DbPath = Path.Combine(AppDataFolder, "calvelia.db");

    /// <summary>
    /// EjecutarMigracionesSeguras names tables with literal strings that match these property
    /// names. EF Core names tables after DbSet properties unless configured otherwise, so renaming
    /// a property means updating those strings too.
    /// </summary>
    public DbSet<Categoria> Categorias { get; set; }
    public DbSet<Producto> Productos { get; set; }
    public DbSet<Cliente> Clientes { get; set; }
    public DbSet<MovimientoCuentaCorriente> MovimientosCuentaCorriente { get; set; }
    public DbSet<TurnoCaja> TurnosCaja { get; set; }
    public DbSet<MovimientoCaja> MovimientosCaja { get; set; }
    public DbSet<Venta> Ventas { get; set; }
    public DbSet<VentaItem> VentasItems { get; set; }
    public DbSet<VentaEnEspera> VentasEnEspera { get; set; }
    public DbSet<Usuario> Usuarios { get; set; }
    public DbSet<ConfiguracionComercio> Configuracion { get; set; }

    /// <summary>
    /// This runs for every new context. The folder is created first because SQLite cannot open a
    /// file in a directory that does not exist. CreateDirectory does nothing if the folder is
    /// already there.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        Directory.CreateDirectory(AppDataFolder);
        optionsBuilder.UseSqlite($"Data Source={DbPath}");
    }

    /// <summary>
    /// These indexes are not unique, so duplicate barcodes or ticket numbers are still accepted.
    /// They are created only with a new schema, because EnsureColumn adds columns but never
    /// indexes.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Índices para búsquedas instantáneas por código de barra o nombre
        modelBuilder.Entity<Producto>().HasIndex(p => p.CodigoBarra);
        modelBuilder.Entity<Producto>().HasIndex(p => p.CodigoInterno);
        modelBuilder.Entity<Cliente>().HasIndex(c => c.Nombre);
        modelBuilder.Entity<Venta>().HasIndex(v => v.NroTicket);
        modelBuilder.Entity<TurnoCaja>().HasIndex(t => t.Estado);
    }

    /// <summary>
    /// Inicializa la base de datos, aplica migraciones seguras agregando columnas nuevas,
    /// y siembra datos iniciales si está vacía.
    /// </summary>
    public static void InitializeDatabase()
    {
        Directory.CreateDirectory(AppDataFolder);

        using var db = new AppDbContext();
        // EnsureCreated builds the schema only when the database does not exist yet. On an
        // existing file it leaves the tables as they are, which is why the missing columns are
        // added separately afterwards.
        db.Database.EnsureCreated();

        // Habilitar WAL mode para escritura rápida y concurrencia
        try
        {
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode = WAL;");
            db.Database.ExecuteSqlRaw("PRAGMA synchronous = NORMAL;");
        }
        catch { /* Ignorar si ya está configurado */ }

        // Aplicar actualizaciones de esquema SQLite sin perder datos
        EjecutarMigracionesSeguras(db);

        // Claves y PIN que versiones anteriores guardaron en texto plano pasan a hash
        foreach (var u in db.Usuarios.ToList())
        {
            // Only non-empty values that lack Usuario.PrefijoHash are hashed, so running this on
            // every startup never hashes a value twice. Empty passwords and null or empty PINs are
            // left as they are.
            if (u.PasswordHash.Length > 0 && !u.PasswordHash.StartsWith(Usuario.PrefijoHash)) u.PasswordHash = Usuario.HashClave(u.PasswordHash);
            if (!string.IsNullOrEmpty(u.Pin) && !u.Pin.StartsWith(Usuario.PrefijoHash)) u.Pin = Usuario.HashClave(u.Pin);
        }
        // One save writes every converted user; when nothing changed it writes nothing.
        db.SaveChanges();

        // =========================================================================
        // SEED DATA: DATOS INICIALES DE DEMOSTRACIÓN
        // =========================================================================

        // 1. Configuración del comercio por defecto
        if (!db.Configuracion.Any())
        {
            // Each seed block checks only its own table. A table that is later emptied is seeded
            // again on the next startup, so deleting every client brings back the three sample
            // clients.
            db.Configuracion.Add(new ConfiguracionComercio
            {
                NombreComercio = "Kiosko & Almacén LORVOTRO",
                Cuit = "20-12345678-9",
                Direccion = "Av. San Martín 450",
                Telefono = "11-4455-6677",
                MensajeTicket = "¡Muchas gracias por su compra!",
                AnchoTicket = "80mm",
                ImpresoraTickets = "Default",
                PermitirDecimales = true,
                CantidadDecimales = 0,
                AutoImprimirTicket = true
            });
            db.SaveChanges();
        }

        // 2. Usuarios por defecto (Admin y Cajero)
        if (!db.Usuarios.Any())
        {
            // The seeded credentials are passed through Usuario.HashClave before they are stored,
            // so they never reach the database as plain text.
            db.Usuarios.AddRange(
                new Usuario { Username = "admin", PasswordHash = Usuario.HashClave("admin123"), NombreCompleto = "Administrador / Dueño", Rol = "ADMIN", Pin = Usuario.HashClave("1234"), Activo = true },
                new Usuario { Username = "cajero", PasswordHash = Usuario.HashClave("cajero123"), NombreCompleto = "Cajero Turno Mañana", Rol = "CAJERO", Pin = Usuario.HashClave("0000"), Activo = true }
            );
            db.SaveChanges();
        }

        // 3. Clientes de ejemplo
        if (!db.Clientes.Any())
        {
            // The first client has a zero credit limit and zero balance. Another starts with a
            // balance of 12500 against a 30000 limit, so the demo shows an account that already
            // owes money.
            db.Clientes.AddRange(
                new Cliente { Nombre = "Consumidor Final (Mostrador)", Alias = "Mostrador", LimiteCredito = 0, SaldoDeudor = 0 },
                new Cliente { Nombre = "Carlos Gómez (Vecino)", Alias = "Carlos", Telefono = "11-9876-5432", Direccion = "Paso 142", LimiteCredito = 50000, SaldoDeudor = 0, Notas = "Cliente de confianza" },
                new Cliente { Nombre = "María Belén (Kiosco Vecinal)", Alias = "Mari", Telefono = "11-2345-6789", Direccion = "Rivadavia 880", LimiteCredito = 30000, SaldoDeudor = 12500, Notas = "Fiados quincenales" }
            );
            db.SaveChanges();
        }

        // 4. Categorías y Productos de ejemplo para demostración completa
        if (!db.Categorias.Any())
        {
            var catGolosinas = new Categoria { Nombre = "Golosinas & Chocolates", Icono = "🍬" };
            var catBebidas = new Categoria { Nombre = "Bebidas & Aguas", Icono = "🥤" };
            var catCigarrillos = new Categoria { Nombre = "Cigarrillos & Tabacos", Icono = "🚬" };
            var catSnacks = new Categoria { Nombre = "Snacks & Galletitas", Icono = "🍿" };
            var catLacteos = new Categoria { Nombre = "Lácteos & Fiambrería", Icono = "🧀" };
            var catAlmacen = new Categoria { Nombre = "Almacén General", Icono = "🥫" };
            var catPesables = new Categoria { Nombre = "Pesables / Verdulería", Icono = "⚖️" };

            db.Categorias.AddRange(catGolosinas, catBebidas, catCigarrillos, catSnacks, catLacteos, catAlmacen, catPesables);
            // Categories must be saved before the products are built. EF Core fills each
            // category's generated Id only on save, and without this save every CategoriaId below
            // would be 0.
            db.SaveChanges();

            // The weighed products keep fractional stock such as 15.5 with unit "kg", while the
            // other products use whole quantities.
            db.Productos.AddRange(
                // GOLOSINAS
                new Producto { CodigoBarra = "7790895000430", CodigoInterno = "101", Nombre = "Alfajor Guaymallén Triple Chocolate", CategoriaId = catGolosinas.Id, PrecioCosto = 450, PrecioVenta = 850, PrecioMayorista = 700, StockActual = 48, StockMinimo = 12, BotonRapido = true, ColorBoton = "#D97706" },
                new Producto { CodigoBarra = "7790895000447", CodigoInterno = "102", Nombre = "Alfajor Havanna 70% Cacao", CategoriaId = catGolosinas.Id, PrecioCosto = 1200, PrecioVenta = 2300, PrecioMayorista = 1900, StockActual = 24, StockMinimo = 6, BotonRapido = true, ColorBoton = "#B45309" },
                
                // BEBIDAS
                new Producto { CodigoBarra = "7790895000997", CodigoInterno = "201", Nombre = "Coca Cola 500ml Original", CategoriaId = catBebidas.Id, PrecioCosto = 1100, PrecioVenta = 2000, PrecioMayorista = 1700, StockActual = 36, StockMinimo = 10, BotonRapido = true, ColorBoton = "#DC2626" },
                new Producto { CodigoBarra = "7790895000881", CodigoInterno = "202", Nombre = "Agua Mineral Villavicencio 500ml", CategoriaId = catBebidas.Id, PrecioCosto = 600, PrecioVenta = 1200, PrecioMayorista = 1000, StockActual = 30, StockMinimo = 8, BotonRapido = true, ColorBoton = "#0284C7" },
                
                // CIGARRILLOS
                new Producto { CodigoBarra = "7790895000774", CodigoInterno = "301", Nombre = "Marlboro Box 20", CategoriaId = catCigarrillos.Id, PrecioCosto = 3200, PrecioVenta = 3800, PrecioMayorista = 3600, StockActual = 50, StockMinimo = 15, BotonRapido = true, ColorBoton = "#991B1B" },
                
                // SNACKS
                new Producto { CodigoBarra = "7790895000667", CodigoInterno = "401", Nombre = "Papas Lays Clásicas 85g", CategoriaId = catSnacks.Id, PrecioCosto = 1300, PrecioVenta = 2400, PrecioMayorista = 2000, StockActual = 20, StockMinimo = 5, BotonRapido = true, ColorBoton = "#EAB308" },
                
                // PRODUCTOS PESABLES
                new Producto { CodigoBarra = "2000000000018", CodigoInterno = "501", Nombre = "Caramelos Sugus Confitados (x Kg)", CategoriaId = catPesables.Id, PrecioCosto = 4000, PrecioVenta = 8000, PrecioMayorista = 7000, StockActual = 15.5m, StockMinimo = 3, EsPesable = true, UnidadMedida = "kg", BotonRapido = true, ColorBoton = "#7C3AED" },
                new Producto { CodigoBarra = "2000000000025", CodigoInterno = "502", Nombre = "Papas / Maní Suelto (x Kg)", CategoriaId = catPesables.Id, PrecioCosto = 3000, PrecioVenta = 6000, PrecioMayorista = 5000, StockActual = 22.0m, StockMinimo = 5, EsPesable = true, UnidadMedida = "kg", BotonRapido = true, ColorBoton = "#D97706" }
            );
            db.SaveChanges();
        }
    }

    /// <summary>
    /// Agrega columnas a las tablas existentes en caso de que la base de datos ya exista.
    /// Esto previene perder datos en actualizaciones.
    /// </summary>
    private static void EjecutarMigracionesSeguras(AppDbContext db)
    {
        // Columnas nuevas en ConfiguracionComercio
        EnsureColumn(db, "Configuracion", "ImpresoraTickets", "TEXT DEFAULT 'Default'");
        // Each EnsureColumn call does nothing if its column already exists, so the whole list runs
        // safely on every startup and the calls can go in any order. A new mapped property also
        // needs a line here, or older database files will lack its column.
        EnsureColumn(db, "Configuracion", "ImpresoraEtiquetas", "TEXT DEFAULT 'Default'");
        EnsureColumn(db, "Configuracion", "FormatoEtiqueta", "TEXT DEFAULT '50x30mm'");
        EnsureColumn(db, "Configuracion", "ImpresoraA4", "TEXT DEFAULT 'Default'");
        EnsureColumn(db, "Configuracion", "HabilitarBalanza", "INTEGER DEFAULT 0");
        EnsureColumn(db, "Configuracion", "PuertoBalanza", "TEXT DEFAULT 'COM1'");
        EnsureColumn(db, "Configuracion", "BaudRateBalanza", "INTEGER DEFAULT 9600");
        EnsureColumn(db, "Configuracion", "ProtocoloBalanza", "TEXT DEFAULT 'Systel'");
        EnsureColumn(db, "Configuracion", "AtajosTecladoJson", "TEXT DEFAULT '{}'");
        EnsureColumn(db, "Configuracion", "AutoImprimirTicket", "INTEGER DEFAULT 1");
        EnsureColumn(db, "Configuracion", "AnchoTicket", "TEXT DEFAULT '80mm'");
        EnsureColumn(db, "Configuracion", "PermitirDecimales", "INTEGER DEFAULT 1");
        EnsureColumn(db, "Configuracion", "CantidadDecimales", "INTEGER DEFAULT 0");

        // Columnas nuevas en Productos
        EnsureColumn(db, "Productos", "CodigoInterno", "TEXT NULL");
        EnsureColumn(db, "Productos", "EsPesable", "INTEGER DEFAULT 0");
        EnsureColumn(db, "Productos", "UnidadMedida", "TEXT DEFAULT 'un'");
        EnsureColumn(db, "Productos", "BotonRapido", "INTEGER DEFAULT 0");
        EnsureColumn(db, "Productos", "ColorBoton", "TEXT DEFAULT '#F57C00'");
        EnsureColumn(db, "Productos", "PrecioMayorista", "REAL DEFAULT 0");
        EnsureColumn(db, "Productos", "StockMinimo", "REAL DEFAULT 5");
        EnsureColumn(db, "Productos", "FechaVencimiento", "TEXT NULL");
        EnsureColumn(db, "Productos", "Lote", "TEXT NULL");

        // Columnas nuevas en Caja y Ventas
        EnsureColumn(db, "TurnosCaja", "TotalIngresos", "REAL DEFAULT 0");
        EnsureColumn(db, "TurnosCaja", "TotalEgresos", "REAL DEFAULT 0");
        EnsureColumn(db, "TurnosCaja", "MontoRealEfectivo", "REAL NULL");
        EnsureColumn(db, "TurnosCaja", "Diferencia", "REAL NULL");
        EnsureColumn(db, "TurnosCaja", "Observaciones", "TEXT NULL");

        // When a column is added, rows that already exist take its DEFAULT. Movements and sales
        // saved before this column existed therefore read back TurnoCajaId 0.
        EnsureColumn(db, "MovimientosCaja", "TurnoCajaId", "INTEGER DEFAULT 0");
        EnsureColumn(db, "MovimientosCaja", "CategoriaGasto", "TEXT DEFAULT 'RETIRO_PROVEEDOR'");
        EnsureColumn(db, "MovimientosCaja", "VentaId", "INTEGER NULL");

        EnsureColumn(db, "Ventas", "TurnoCajaId", "INTEGER DEFAULT 0");
        EnsureColumn(db, "Ventas", "MontoRecibido", "REAL DEFAULT 0");
        EnsureColumn(db, "Ventas", "Vuelto", "REAL DEFAULT 0");
        EnsureColumn(db, "Ventas", "GananciaTotal", "REAL DEFAULT 0");
        EnsureColumn(db, "Ventas", "MontoEfectivo", "REAL DEFAULT 0");
        EnsureColumn(db, "Ventas", "MontoTarjeta", "REAL DEFAULT 0");
        EnsureColumn(db, "Ventas", "MontoQr", "REAL DEFAULT 0");
        EnsureColumn(db, "Ventas", "MontoFiado", "REAL DEFAULT 0");
    }

    private static void EnsureColumn(AppDbContext db, string table, string column, string typeDefinition)
    {
        try
        {
            using var connection = db.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            // Identifiers go inside double quotes, and any embedded quote is doubled, so Ventas
            // becomes "Ventas". typeDefinition is added unquoted and must be a valid SQLite column
            // definition.
            var quotedTable = "\"" + table.Replace("\"", "\"\"") + "\"";
            var quotedColumn = "\"" + column.Replace("\"", "\"\"") + "\"";

            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({quotedTable});";
            
            bool exists = false;
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The match ignores case because SQLite column names are case-insensitive. An
                    // existing column named lote counts as Lote, and adding it again would fail.
                    if (string.Equals(reader["name"]?.ToString(), column, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                using var alterCmd = connection.CreateCommand();
                // SQLite appends the new column at the end of the table. Its default must be a
                // constant, and it cannot be NOT NULL without a default, which is why every
                // definition passed here is either nullable or has a literal DEFAULT.
                alterCmd.CommandText = $"ALTER TABLE {quotedTable} ADD COLUMN {quotedColumn} {typeDefinition};";
                alterCmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // The message names the table and column and keeps the SQLite error as the inner
            // exception, so a failed startup shows which column could not be added.
            throw new InvalidOperationException($"No se pudo agregar la columna {column} a la tabla {table}: {ex.Message}", ex);
        }
    }
}
