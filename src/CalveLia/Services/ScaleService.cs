/*
 * Works with a serial scale: it lists port names and reads one weight. A read opens the configured
 * port, sends a request chosen by protocol, collects bytes until a terminator arrives after some
 * text, and parses the first number found. Settings come from the given config or, when that is
 * null, from PrintService.ObtenerConfig. ProbarBalanza performs that read and reports the outcome
 * in a message box. Any failure along the way, including a timeout or a closed port, yields null.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using CalveLia.Models;

namespace CalveLia.Services
{
    public static class ScaleService
    {
        public static string[] GetPuertosDisponibles()
        {
            return SerialPort.GetPortNames();
        }

        // Lee una vez el peso (en Kg) de la balanza serie; null si no respondió un peso válido
        public static decimal? LeerPesoDeBalanza(ConfiguracionComercio? cfg)
        {
            // A null argument is replaced with the stored configuration before any port setting is
            // read.
            cfg ??= PrintService.ObtenerConfig();
            try
            {
                // One-second timeouts make a silent scale throw on read, and the catch turns that
                // into null instead of blocking.
                using var port = new SerialPort(cfg.PuertoBalanza ?? "COM1", cfg.BaudRateBalanza)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000
                };
                port.Open();
                // Stale bytes are dropped before the request so the reply is not mixed with
                // earlier output.
                port.DiscardInBuffer();
                port.Write(ComandoSolicitud(cfg.ProtocoloBalanza));

                var respuesta = new StringBuilder();
                while (true)
                {
                    int b = port.ReadByte();
                    // Terminators that arrive before any text are skipped, so a leading CR or LF
                    // does not end the read with an empty reply.
                    if (b == '\r' || b == '\n' || b == 0x03)
                    {
                        if (respuesta.Length > 0) break;
                    }
                    else
                    {
                        respuesta.Append((char)b);
                    }
                }

                // The first run of digits with an optional decimal part is taken. For example, the
                // reply "  0,735 kg" matches "0,735", the comma becomes a dot, and the value is
                // parsed as 0.735.
                var match = Regex.Match(respuesta.ToString(), @"\d+([.,]\d+)?");
                if (!match.Success) return null;
                // Parsing with the invariant culture keeps the result independent of the machine's
                // locale.
                return decimal.Parse(match.Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        public static void ProbarBalanza(ConfiguracionComercio? cfg)
        {
            var peso = LeerPesoDeBalanza(cfg);
            if (peso.HasValue)
            {
                MessageBox.Show($"✓ Balanza conectada. Peso leído: {peso.Value:0.000} Kg", "Prueba de Balanza", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("No se pudo leer un peso de la balanza. Verifique puerto, velocidad y protocolo.", "Prueba de Balanza", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Pedido de peso de cada protocolo
        private static string ComandoSolicitud(string? protocolo)
        {
            // Kretz, Toledo and Generic each have their own request; any other value, null
            // included, sends "P".
            return protocolo switch
            {
                "Kretz" => "\x05",
                "Toledo" => "P\r",
                "Generic" => "W\r\n",
                _ => "P"
            };
        }
    }
}
