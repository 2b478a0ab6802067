/*
 * Builds and prints the store's paper output: fixed-width text tickets for sales, returns,
 * cash-register closings and a test ticket, plus drawn product labels and a paged A4 sales report.
 * Ticket methods first load the store configuration when none is passed, then lay out a list of
 * text lines whose width comes from the configured ticket width, and finally hand that list to one
 * shared routine that draws it in a monospaced font on a single page. Labels and the A4 report
 * draw directly with GDI+ in their own page handlers. Each printer target uses the system default
 * printer when its configured name is blank or "Default". Printing failures are shown in a message
 * box and are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using CalveLia.Models;
using CalveLia.Data;
using FontStyle = System.Drawing.FontStyle;

namespace CalveLia.Services
{
    public static class PrintService
    {
        /// <summary>
        /// Compile-time constant built from App.VersionString; it is printed at the foot of every
        /// ticket and every A4 page, and CentrarTexto cuts it to 32 or 42 characters on tickets.
        /// </summary>
        private const string SuiteVersionFooter = "LORVOTRO Suite v" + App.VersionString + " - www.kiosko-suite.example";

        /// <summary>
        /// Returns the printer names offered for selection, led by the "Default" entry that the
        /// print methods treat as "use the system default printer".
        /// </summary>
        public static List<string> GetImpresorasInstaladas()
        {
            // "Default" is added before enumeration, so the list is never empty even when no
            // printer is installed.
            var list = new List<string> { "Default" };
            // Any failure while enumerating is swallowed, and the names gathered up to that point
            // are still returned.
            try
            {
                foreach (var printer in PrinterSettings.InstalledPrinters)
                {
                    list.Add(printer.ToString());
                }
            }
            catch { }
            return list;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // IMPRESIÓN DE TICKETS TÉRMICOS VÍA GDI
        // ═══════════════════════════════════════════════════════════════════════
        public static void ImprimirTicketVenta(Venta venta, ConfiguracionComercio? config = null)
        {
            // With no config passed, settings are read from the database through ObtenerConfig,
            // which falls back to a default ConfiguracionComercio rather than throwing.
            config ??= ObtenerConfig();
            var lineas = GenerarLineasTicketVenta(venta, config);
            EnviarADocumentoImpresion(lineas, config.ImpresoraTickets, config.AnchoTicket);
        }

        public static void ImprimirTicketDevolucion(Venta venta, ConfiguracionComercio? config = null)
        {
            // The return slip goes to the same ticket printer and width as a sale ticket.
            config ??= ObtenerConfig();
            var lineas = GenerarLineasTicketDevolucion(venta, config);
            EnviarADocumentoImpresion(lineas, config.ImpresoraTickets, config.AnchoTicket);
        }

        public static void ImprimirArqueoCaja(TurnoCaja turno, List<MovimientoCaja> movs, ConfiguracionComercio? config = null)
        {
            config ??= ObtenerConfig();
            // The turn totals printed come from the turno object itself; movs is handed to the
            // layout method but the layout does not read it.
            var lineas = GenerarLineasArqueo(turno, movs, config);
            EnviarADocumentoImpresion(lineas, config.ImpresoraTickets, config.AnchoTicket);
        }

        public static void ImprimirTicketPrueba(ConfiguracionComercio? config = null)
        {
            config ??= ObtenerConfig();
            // 32 columns for "58mm", 42 for any other width value.
            int width = GetColumnWidth(config.AnchoTicket);
            var lineas = new List<string>
            {
                CentrarTexto(config.NombreComercio.ToUpperInvariant(), config.AnchoTicket),
                CentrarTexto(!string.IsNullOrWhiteSpace(config.Cuit) ? "CUIT: " + config.Cuit : "RESPONSABLE MONOTRIBUTO / EXENTO", config.AnchoTicket),
                CentrarTexto(!string.IsNullOrWhiteSpace(config.Telefono) ? "TEL: " + config.Telefono : "", config.AnchoTicket),
                CentrarTexto(config.Direccion ?? "", config.AnchoTicket),
                new string('=', width),
                CentrarTexto("*** TICKET DE PRUEBA ***", config.AnchoTicket),
                CentrarTexto("CALVELIA - IMPRESIÓN TÉRMICA OK", config.AnchoTicket),
                new string('-', width),
                AlinearDerecha($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}", width),
                AlinearDerecha("Impresora: " + config.ImpresoraTickets, width),
                AlinearDerecha("Ancho Térmico: " + config.AnchoTicket, width),
                new string('=', width),
                CentrarTexto("¡Configuración Correcta!", config.AnchoTicket),
                "",
                CentrarTexto(config.MensajeTicket, config.AnchoTicket),
                "",
                CentrarTexto(SuiteVersionFooter, config.AnchoTicket),
                "",
                ""
            };
            // Header lines with no data (for example an empty phone) arrive here as empty strings,
            // so they print as blank lines instead of being left out.
            EnviarADocumentoImpresion(lineas, config.ImpresoraTickets, config.AnchoTicket);
        }

        /// <summary>
        /// Draws one product label on the labels printer, printing the requested number of copies
        /// of that one page.
        /// </summary>
        public static void ImprimirEtiquetaProducto(Producto prod, int copias = 1, ConfiguracionComercio? config = null)
        {
            config ??= ObtenerConfig();
            // A null target leaves PrintDocument on the system default printer.
            string targetPrinter = string.IsNullOrWhiteSpace(config.ImpresoraEtiquetas) || config.ImpresoraEtiquetas == "Default" ? null : config.ImpresoraEtiquetas;

            try
            {
                var pd = new PrintDocument();
                if (targetPrinter != null) pd.PrinterSettings.PrinterName = targetPrinter;
                // Copy counts of zero or below are raised to 1, so copias = 0 still prints one
                // label.
                pd.PrinterSettings.Copies = (short)Math.Max(1, copias);

                pd.PrintPage += (s, ev) =>
                {
                    var g = ev.Graphics;
                    if (g == null) return;
                    // Fonts are created for each page and disposed when the handler returns.
                    using var fontComercio = new Font("Arial", 7.5f, FontStyle.Bold);
                    using var fontNombre = new Font("Arial", 8.5f, FontStyle.Bold);
                    using var fontPrecio = new Font("Arial", 14f, FontStyle.Bold);
                    using var fontBarCode = new Font("Lucida Console", 8f, FontStyle.Regular);
                    using var fontVersion = new Font("Arial", 6f, FontStyle.Italic);
                    using var fontBarras = new Font("Arial", 9.5f, FontStyle.Bold);

                    // Label coordinates are in the page's default units; the frame is 185 by 105
                    // and all text is placed inside it.
                    g.DrawRectangle(Pens.Black, 2, 2, 185, 105);
                    g.DrawString(config.NombreComercio.ToUpperInvariant(), fontComercio, Brushes.DarkSlateGray, 6, 6);
                    g.DrawLine(Pens.LightGray, 6, 18, 180, 18);

                    // Names longer than 28 characters are cut to their first 28 so they fit on one
                    // line of the label.
                    string resumen = prod.Nombre.Length > 28 ? prod.Nombre.Substring(0, 28) : prod.Nombre;
                    g.DrawString(resumen, fontNombre, Brushes.Black, 6, 22);

                    // Prices use N0 with the current culture, so decimals are rounded away;
                    // weighed products get a "/Kg" suffix.
                    string precioStr = prod.EsPesable ? $"${prod.PrecioVenta:N0} /Kg" : $"${prod.PrecioVenta:N0}";
                    g.DrawString(precioStr, fontPrecio, Brushes.Black, 6, 38);

                    g.DrawString("||| || |||| ||| ||||", fontBarras, Brushes.Black, 6, 62);
                    // Shows the barcode when present, otherwise "PLU: " plus the internal code,
                    // otherwise "ID #" plus the database id.
                    string codigo = !string.IsNullOrWhiteSpace(prod.CodigoBarra) ? prod.CodigoBarra : (!string.IsNullOrWhiteSpace(prod.CodigoInterno) ? "PLU: " + prod.CodigoInterno : $"ID #{prod.Id}");
                    g.DrawString(codigo, fontBarCode, Brushes.Black, 6, 78);
                    g.DrawString("CALVELIA", fontVersion, Brushes.Gray, 115, 92);

                    // A label is always a single page.
                    ev.HasMorePages = false;
                };

                pd.Print();
            }
            catch (Exception ex)
            {
                // Any failure while printing is reported as an error dialog and is not rethrown.
                MessageBox.Show("Error al imprimir etiqueta: " + ex.Message, "Impresión de Etiquetas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static void ImprimirPruebaEtiquetas(ConfiguracionComercio? config = null)
        {
            // Builds an in-memory sample product that is never saved; its 24-character name stays
            // under the 28-character cut, so the label shows it whole.
            var p = new Producto { Nombre = "Coca Cola 500ml Original", PrecioVenta = 2000, CodigoBarra = "7790895000997", CodigoInterno = "201" };
            ImprimirEtiquetaProducto(p, 1, config);
        }

        // ═══════════════════════════════════════════════════════════════════════
        // REPORTES EJECUTIVOS A4 (GDI+ NATIVO - ALTA FIDELIDAD)
        // ═══════════════════════════════════════════════════════════════════════
        public static void ImprimirReporteVentasA4(DateTime desde, DateTime hasta, List<Venta> ventas, decimal total, decimal ganancia, int totalTickets, ConfiguracionComercio? config = null)
        {
            config ??= ObtenerConfig();
            // Same blank or "Default" rule as labels, applied to the A4 printer setting.
            string targetPrinter = string.IsNullOrWhiteSpace(config.ImpresoraA4) || config.ImpresoraA4 == "Default" ? null : config.ImpresoraA4;

            try
            {
                var pd = new PrintDocument();
                if (targetPrinter != null) pd.PrinterSettings.PrinterName = targetPrinter;
                // These counters live outside the handler so they carry across PrintPage calls:
                // impresas is how many sales have already been drawn, pagina is the page number in
                // the footer.
                int impresas = 0, pagina = 0;

                pd.PrintPage += (s, ev) =>
                {
                    var g = ev.Graphics;
                    if (g == null) return;

                    // Each page starts with the full header again, so every page is
                    // self-contained.
                    int y = 40;
                    pagina++;
                    using var fontTitulo = new Font("Arial", 16f, FontStyle.Bold);
                    using var fontSubtit = new Font("Arial", 10f, FontStyle.Bold);
                    using var fontTexto = new Font("Arial", 9f, FontStyle.Regular);
                    using var fontItalica = new Font("Arial", 9f, FontStyle.Italic);
                    using var fontNegrita = new Font("Arial", 9f, FontStyle.Bold);
                    using var fondoTotales = new SolidBrush(Color.FromArgb(240, 244, 248));
                    using var fondoCabecera = new SolidBrush(Color.FromArgb(30, 41, 59));

                    g.DrawString(config.NombreComercio.ToUpperInvariant(), fontTitulo, Brushes.Black, 40, y);
                    y += 24;
                    g.DrawString($"REPORTE EJECUTIVO DE VENTAS ({desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy})", fontSubtit, Brushes.DarkBlue, 40, y);
                    y += 18;
                    g.DrawString($"Generado el: {DateTime.Now:dd/MM/yyyy HH:mm:ss} | CUIT: {config.Cuit} | Tel: {config.Telefono}", fontItalica, Brushes.Gray, 40, y);
                    y += 26;

                    // Cajon de Totales Ampliado
                    g.FillRectangle(fondoTotales, 40, y, 720, 52);
                    g.DrawRectangle(Pens.LightGray, 40, y, 720, 52);
                    // Ticket Promedio is total / totalTickets, or 0 when there are no tickets;
                    // with 15800 over 3 tickets it prints 5267 after N0 rounding.
                    g.DrawString($"Total Facturado: ${total:N0}    |    Ganancia Estimada: ${ganancia:N0}    |    Tickets: {totalTickets}    |    Ticket Promedio: ${(totalTickets > 0 ? total / totalTickets : 0):N0}", fontSubtit, Brushes.DarkSlateGray, 52, y + 18);
                    y += 70;

                    // Cabecera de Columnas de la Tabla
                    g.FillRectangle(fondoCabecera, 40, y, 720, 24);
                    g.DrawString("Ticket", fontSubtit, Brushes.White, 45, y + 4);
                    g.DrawString("Fecha / Hora", fontSubtit, Brushes.White, 120, y + 4);
                    g.DrawString("Cliente", fontSubtit, Brushes.White, 250, y + 4);
                    g.DrawString("Medio Pago", fontSubtit, Brushes.White, 410, y + 4);
                    g.DrawString("Total ($)", fontSubtit, Brushes.White, 540, y + 4);
                    g.DrawString("Estado", fontSubtit, Brushes.White, 650, y + 4);
                    // After the header, totals box and column bar, the first row lands at y = 206.
                    y += 28;

                    // Detalle Filas
                    foreach (var v in ventas.Skip(impresas).Take(35))
                    {
                        // Counted before drawing so the total stays correct even when the y check
                        // below stops the loop after this row.
                        impresas++;
                        string clName = v.Cliente?.Nombre ?? "Consumidor Final";
                        // Client names longer than 22 characters are cut so they stay inside the
                        // Cliente column, which starts 160 units before Medio Pago.
                        if (clName.Length > 22) clName = clName.Substring(0, 22);

                        g.DrawString($"#{v.NroTicket:D6}", fontTexto, Brushes.Black, 45, y);
                        g.DrawString($"{v.Fecha:dd/MM/yyyy HH:mm}", fontTexto, Brushes.Black, 120, y);
                        g.DrawString(clName, fontTexto, Brushes.Black, 250, y);
                        g.DrawString(v.MetodoPago, fontTexto, Brushes.Black, 410, y);
                        g.DrawString($"${v.Total:N0}", fontNegrita, Brushes.DarkGreen, 540, y);
                        // Only the exact state "DEVUELTA" is drawn in red; any other state uses
                        // the neutral color.
                        g.DrawString(v.Estado, fontTexto, v.Estado == "DEVUELTA" ? Brushes.Red : Brushes.DarkSlateGray, 650, y);
                        y += 20;
                        // Stops rows before they reach the footer line drawn at y = 1030.
                        if (y > 1020) break;
                    }

                    g.DrawLine(Pens.Gray, 40, 1030, 760, 1030);
                    g.DrawString(SuiteVersionFooter + $" • Documento Oficial de Resumen • Página {pagina}", fontItalica, Brushes.Gray, 40, 1040);

                    // Requests another page while sales remain; an empty list yields one page with
                    // headers and totals but no rows.
                    ev.HasMorePages = impresas < ventas.Count;
                };

                pd.Print();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir reporte A4: " + ex.Message, "Impresión A4", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static void ImprimirPruebaA4(ConfiguracionComercio? config = null)
        {
            // In-memory sample sales used only to exercise the A4 layout.
            var ventas = new List<Venta>
            {
                new Venta { NroTicket = 1001, Fecha = DateTime.Now.AddHours(-3), MetodoPago = "EFECTIVO", Total = 4500, GananciaTotal = 2100, Estado = "COMPLETADA" },
                new Venta { NroTicket = 1002, Fecha = DateTime.Now.AddHours(-2), MetodoPago = "TARJETA", Total = 8200, GananciaTotal = 3900, Estado = "COMPLETADA" },
                new Venta { NroTicket = 1003, Fecha = DateTime.Now.AddHours(-1), MetodoPago = "QR", Total = 3100, GananciaTotal = 1400, Estado = "COMPLETADA" }
            };
            // The totals passed match the sample rows: 4500 + 8200 + 3100 = 15800 billed and 2100
            // + 3900 + 1400 = 7400 profit, over 3 tickets.
            ImprimirReporteVentasA4(DateTime.Today, DateTime.Today, ventas, 15800m, 7400m, 3, config);
        }

        // ─── Helpers ───────────────────────────────────────────────────────────
        internal static ConfiguracionComercio ObtenerConfig()
        {
            try
            {
                using var db = new AppDbContext();
                return db.Configuracion.FirstOrDefault() ?? new ConfiguracionComercio();
            }
            catch { return new ConfiguracionComercio(); }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // MOTOR DE DIBUJO GDI+
        // ═══════════════════════════════════════════════════════════════════════
        private static void EnviarADocumentoImpresion(List<string> lineas, string nombreImpresora, string anchoTicket)
        {
            try
            {
                var pd = new PrintDocument();

                if (!string.IsNullOrWhiteSpace(nombreImpresora) && nombreImpresora != "Default")
                {
                    pd.PrinterSettings.PrinterName = nombreImpresora;
                }

                pd.PrintPage += (s, ev) =>
                {
                    var g = ev.Graphics;
                    if (g == null) return;

                    // Fuente monoespaciada para enmarcar columnas perfectas
                    using var fuente = new Font("Lucida Console", 8.5f, FontStyle.Regular);
                    float y = 10;
                    // Line spacing is the font height for this Graphics plus 2 units of gap.
                    float lineHeight = fuente.GetHeight(g) + 2;

                    // Every line is drawn in order on the same page, empty strings included, so
                    // they show up as vertical spacing.
                    foreach (var linea in lineas)
                    {
                        g.DrawString(linea, fuente, Brushes.Black, 5, y);
                        y += lineHeight;
                    }

                    // Tickets never request a second page; all lines are drawn on this one.
                    ev.HasMorePages = false;
                };

                pd.Print();
            }
            catch (Exception ex)
            {
                // Exceptions thrown by Print are caught and shown as a warning naming the printer.
                MessageBox.Show($"No se pudo enviar la impresión a '{nombreImpresora}':\n" + ex.Message, "Aviso de Impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // MAQUETADOR DE TICKETS
        // ═══════════════════════════════════════════════════════════════════════
        private static List<string> GenerarLineasTicketVenta(Venta venta, ConfiguracionComercio config)
        {
            int width = GetColumnWidth(config.AnchoTicket);
            var lineas = new List<string>();

            lineas.Add(CentrarTexto(config.NombreComercio.ToUpperInvariant(), config.AnchoTicket));
            // Unlike the test and closing tickets, empty header fields are left out here rather
            // than printed as blank lines.
            if (!string.IsNullOrWhiteSpace(config.Cuit))
                lineas.Add(CentrarTexto("CUIT: " + config.Cuit, config.AnchoTicket));
            if (!string.IsNullOrWhiteSpace(config.Direccion))
                lineas.Add(CentrarTexto(config.Direccion, config.AnchoTicket));
            if (!string.IsNullOrWhiteSpace(config.Telefono))
                lineas.Add(CentrarTexto("Tel: " + config.Telefono, config.AnchoTicket));

            lineas.Add(new string('=', width));
            lineas.Add(AlinearDerecha($"TICKET NRO: #{venta.NroTicket:D6}", width));
            lineas.Add(AlinearDerecha($"FECHA: {venta.Fecha:dd/MM/yyyy HH:mm}", width));

            string clName = venta.Cliente?.Nombre ?? "Consumidor Final";
            // The client name is trimmed, and AlinearDerecha cuts the whole line to the column
            // width if it is too long.
            lineas.Add(AlinearDerecha("CLIENTE: " + clName.Trim(), width));
            lineas.Add(AlinearDerecha("CAJERO: " + venta.Usuario, width));

            lineas.Add(new string('-', width));
            lineas.Add(AlinearColumnas("CANT/DETALLE", "TOTAL", width));
            lineas.Add(new string('-', width));

            foreach (var item in venta.Items)
            {
                // Item names are cut to width − 12 characters: 20 on a 58mm ticket, 30 otherwise.
                string nombre = item.Nombre.Length > width - 12 ? item.Nombre.Substring(0, width - 12) : item.Nombre;
                // Quantities print with up to two decimals, so 1.5 kg shows as "1.5 x ..." and 2
                // shows as "2 x ...".
                lineas.Add($"{item.Cantidad:0.##} x {nombre}");
                string unit = $"  @ ${item.PrecioUnitario:N0}";
                string sub = $"${item.Subtotal:N0}";
                lineas.Add(AlinearColumnas(unit, sub, width));
            }

            lineas.Add(new string('-', width));

            // The subtotal and discount lines are added only when a discount was applied;
            // otherwise only TOTAL is shown.
            if (venta.Descuento > 0)
            {
                lineas.Add(AlinearColumnas("SUBTOTAL:", $"${venta.Subtotal:N0}", width));
                lineas.Add(AlinearColumnas("DESCUENTO:", $"-${venta.Descuento:N0}", width));
            }

            lineas.Add(AlinearColumnas("TOTAL:", $"${venta.Total:N0}", width));
            lineas.Add(new string('=', width));

            lineas.Add(AlinearColumnas("FORMA DE PAGO:", venta.MetodoPago, width));
            // Paid-with and change lines appear only for the exact method "EFECTIVO" with a
            // received amount above zero.
            if (venta.MetodoPago == "EFECTIVO" && venta.MontoRecibido > 0)
            {
                lineas.Add(AlinearColumnas("PAGÓ CON:", $"${venta.MontoRecibido:N0}", width));
                lineas.Add(AlinearColumnas("SU VUELTO:", $"${venta.Vuelto:N0}", width));
            }

            lineas.Add("");
            // A blank configured message falls back to a fixed thank-you text.
            string mensaje = !string.IsNullOrWhiteSpace(config.MensajeTicket) ? config.MensajeTicket : "¡Muchas gracias por su compra!";
            lineas.Add(CentrarTexto(mensaje, config.AnchoTicket));

            // Política de cambios
            lineas.Add("");
            lineas.Add(CentrarTexto("POLÍTICAS DE CAMBIO:", config.AnchoTicket));
            lineas.Add(CentrarTexto("Cambios dentro de los 30 días", config.AnchoTicket));
            lineas.Add(CentrarTexto("con este ticket y producto sin uso.", config.AnchoTicket));
            lineas.Add("");
            lineas.Add(CentrarTexto(SuiteVersionFooter, config.AnchoTicket));
            lineas.Add("");
            lineas.Add("");

            return lineas;
        }

        /// <summary>
        /// Lays out a return slip for a sale; it has the same item block as the sale ticket but a
        /// return title and refund totals, and no address line.
        /// </summary>
        private static List<string> GenerarLineasTicketDevolucion(Venta venta, ConfiguracionComercio config)
        {
            int width = GetColumnWidth(config.AnchoTicket);
            var lineas = new List<string>();

            lineas.Add(CentrarTexto(config.NombreComercio.ToUpperInvariant(), config.AnchoTicket));
            if (!string.IsNullOrWhiteSpace(config.Cuit))
                lineas.Add(CentrarTexto("CUIT: " + config.Cuit, config.AnchoTicket));
            if (!string.IsNullOrWhiteSpace(config.Telefono))
                lineas.Add(CentrarTexto("Tel: " + config.Telefono, config.AnchoTicket));

            lineas.Add(new string('=', width));
            lineas.Add(CentrarTexto("*** COMPROBANTE DE DEVOLUCIÓN ***", config.AnchoTicket));
            lineas.Add(new string('-', width));

            lineas.Add(AlinearDerecha($"REF. TICKET: #{venta.NroTicket:D6}", width));
            // The slip is dated at printing time, while the referenced ticket number identifies
            // the original sale.
            lineas.Add(AlinearDerecha($"FECHA EMISIÓN: {DateTime.Now:dd/MM/yyyy HH:mm}", width));
            string clName = venta.Cliente?.Nombre ?? "Consumidor Final";
            lineas.Add(AlinearDerecha("CLIENTE: " + clName.Trim(), width));
            lineas.Add(AlinearDerecha("CAJERO: " + venta.Usuario, width));

            lineas.Add(new string('-', width));
            lineas.Add(AlinearColumnas("ARTÍCULOS REINTEGRADOS", "MONTO", width));
            lineas.Add(new string('-', width));

            foreach (var item in venta.Items)
            {
                string nombre = item.Nombre.Length > width - 12 ? item.Nombre.Substring(0, width - 12) : item.Nombre;
                lineas.Add($"{item.Cantidad:0.##} x {nombre}");
                string unit = $"  @ ${item.PrecioUnitario:N0}";
                string sub = $"${item.Subtotal:N0}";
                lineas.Add(AlinearColumnas(unit, sub, width));
            }

            lineas.Add(new string('-', width));
            lineas.Add(AlinearColumnas("TOTAL REINTEGRADO:", $"${venta.Total:N0}", width));
            lineas.Add(AlinearColumnas("FORMA DE REINTEGRO:", venta.MetodoPago, width));
            lineas.Add(new string('=', width));
            lineas.Add("");
            lineas.Add(CentrarTexto("Mercadería reintegrada a stock", config.AnchoTicket));
            lineas.Add(CentrarTexto("Comprobante oficial de anulación", config.AnchoTicket));
            lineas.Add("");
            lineas.Add(CentrarTexto(SuiteVersionFooter, config.AnchoTicket));
            lineas.Add("");
            lineas.Add("");

            return lineas;
        }

        /// <summary>
        /// Lays out the cash-register closing for a turn from the totals already stored on
        /// TurnoCaja.
        /// </summary>
        private static List<string> GenerarLineasArqueo(TurnoCaja turno, List<MovimientoCaja> movs, ConfiguracionComercio config)
        {
            int width = GetColumnWidth(config.AnchoTicket);
            var lineas = new List<string> { CentrarTexto(config.NombreComercio.ToUpperInvariant(), config.AnchoTicket) };
            // Missing CUIT or phone gives an empty string, so a blank line is kept in its place.
            lineas.Add(CentrarTexto(!string.IsNullOrWhiteSpace(config.Cuit) ? "CUIT: " + config.Cuit : "", config.AnchoTicket));
            lineas.Add(CentrarTexto(!string.IsNullOrWhiteSpace(config.Telefono) ? "Tel: " + config.Telefono : "", config.AnchoTicket));
            lineas.Add(new string('=', width));

            lineas.Add(CentrarTexto("*** CIERRE DE CAJA / ARQUEO Z ***", config.AnchoTicket));
            lineas.Add(new string('-', width));

            lineas.Add(AlinearDerecha($"TURNO NRO: #{turno.Id}", width));
            lineas.Add(AlinearDerecha("CAJERO: " + turno.Usuario, width));
            lineas.Add(AlinearDerecha($"APERTURA: {turno.FechaApertura:dd/MM/yyyy HH:mm}", width));
            // The closing time printed is the current time, not a value read from the turn.
            lineas.Add(AlinearDerecha($"CIERRE:   {DateTime.Now:dd/MM/yyyy HH:mm}", width));
            lineas.Add(new string('-', width));

            lineas.Add(AlinearColumnas("FONDO INICIAL:", $"${turno.MontoInicial:N0}", width));
            lineas.Add(AlinearColumnas("(+) VTAS EFECTIVO:", $"${turno.TotalVentasEfectivo:N0}", width));
            lineas.Add(AlinearColumnas("(+) VTAS TARJETA:", $"${turno.TotalVentasTarjeta:N0}", width));
            lineas.Add(AlinearColumnas("(+) VTAS QR:", $"${turno.TotalVentasQr:N0}", width));
            lineas.Add(AlinearColumnas("(+) VTAS FIADO:", $"${turno.TotalVentasFiado:N0}", width));
            lineas.Add(new string('-', width));
            // Total sales is the sum of the four payment-method totals; manual income and expenses
            // are listed apart and are not added into it.
            lineas.Add(AlinearColumnas("TOTAL VENTAS:", $"${(turno.TotalVentasEfectivo + turno.TotalVentasTarjeta + turno.TotalVentasQr + turno.TotalVentasFiado):N0}", width));
            lineas.Add(new string('-', width));
            lineas.Add(AlinearColumnas("(+) INGRESOS MANUALES:", $"${turno.TotalIngresos:N0}", width));
            lineas.Add(AlinearColumnas("(-) EGRESOS / GASTOS:", $"${turno.TotalEgresos:N0}", width));
            lineas.Add(new string('-', width));

            lineas.Add(AlinearColumnas("EFECTIVO ESPERADO:", $"${turno.MontoEsperadoEfectivo:N0}", width));
            // With no counted cash recorded, the expected amount is printed in its place.
            lineas.Add(AlinearColumnas("EFECTIVO REAL:", $"${(turno.MontoRealEfectivo ?? turno.MontoEsperadoEfectivo):N0}", width));
            // A null difference prints as $0.
            lineas.Add(AlinearColumnas("DIFERENCIA:", $"${(turno.Diferencia ?? 0):N0}", width));
            lineas.Add(new string('=', width));

            lineas.Add("");
            lineas.Add(CentrarTexto("FIRMA RESPONSABLE: ________________", config.AnchoTicket));
            lineas.Add("");
            lineas.Add(CentrarTexto(SuiteVersionFooter, config.AnchoTicket));
            lineas.Add("");
            lineas.Add("");

            return lineas;
        }

        // ─── Helpers de Layout Físico ─────────────────────────────────────────
        private static int GetColumnWidth(string ancho)
        {
            return ancho == "58mm" ? 32 : 42;
        }

        /// <summary>
        /// Centers text inside the column count for the given width label; blank input returns an
        /// empty string, and too-long input is cut to the width.
        /// </summary>
        private static string CentrarTexto(string texto, string ancho)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            int width = GetColumnWidth(ancho);
            if (texto.Length >= width) return texto.Substring(0, width);
            // Any odd leftover space goes on the right: with 32 columns and a 5-character text, 13
            // spaces go on the left and 14 on the right.
            int padding = (width - texto.Length) / 2;
            return texto.PadLeft(padding + texto.Length).PadRight(width);
        }

        /// <summary>
        /// Right-aligns text within width by padding on the left, so "FECHA: ..." ends at the last
        /// column; blank input gives "" and longer text is cut from the end.
        /// </summary>
        private static string AlinearDerecha(string texto, int width)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            if (texto.Length >= width) return texto.Substring(0, width);
            return texto.PadLeft(width);
        }

        /// <summary>
        /// Puts col1 at the left and col2 flush right within width; for example, with 32 columns,
        /// "TOTAL:" and "$1,500" get 20 spaces between them.
        /// </summary>
        private static string AlinearColumnas(string col1, string col2, int width)
        {
            int spaces = width - col1.Length - col2.Length;
            // When the two parts don't fit, a single space joins them and the line runs past width
            // rather than being cut.
            if (spaces <= 0) return col1 + " " + col2;
            return col1 + new string(' ', spaces) + col2;
        }
    }
}
