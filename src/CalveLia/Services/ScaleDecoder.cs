namespace CalveLia.Services
{
    /// <summary>
    /// A non-scale barcode returns EsBalanza false, and the other fields keep their defaults.
    /// </summary>
    public class ScaleDecodeResult
    {
        public bool EsBalanza { get; set; }
        public string CodigoPlu { get; set; } = string.Empty;
        public decimal ValorNumerico { get; set; }
        public decimal CantidadKg { get; set; } = 1m;       // Cantidad normalizada en kilogramos para el carrito
        public decimal? PrecioTotalSugerido { get; set; }  // Monto total sugerido (si aplica)
    }

    public static class ScaleDecoder
    {
        public static ScaleDecodeResult Decodificar(string barcode)
        {
            // Only 13-character codes are considered, and the last character is never read.
            if (string.IsNullOrWhiteSpace(barcode) || barcode.Length != 13)
                return new ScaleDecodeResult { EsBalanza = false };

            string prefix = barcode.Substring(0, 2);
            
            // Prefijos estándar de balanzas internas para alimentos y fiambres
            if (prefix != "20" && prefix != "02")
                return new ScaleDecodeResult { EsBalanza = false };

            string plu = barcode.Substring(2, 5); // Posiciones 3 a 7 en el EAN-13
            // Eliminar ceros a la izquierda del PLU para buscarlo en la base de datos
            string pluLimpio = int.TryParse(plu, out int pluNumero) ? pluNumero.ToString() : plu;

            // Valor numérico convertible en posiciones 8 a 12 del EAN-13
            if (!decimal.TryParse(barcode.Substring(7, 5), out decimal rawValue))
                return new ScaleDecodeResult { EsBalanza = false };

            // The same five digits are read both as a price with two decimals and as kilograms
            // with three. Example: "2000123045678" gives PLU "123" and raw 4567, so valor is 45.67
            // and CantidadKg is 4.567.
            decimal valor = rawValue / 100m;
            decimal kgResultante = rawValue / 1000m;

            return new ScaleDecodeResult
            {
                EsBalanza = true,
                CodigoPlu = pluLimpio,
                ValorNumerico = valor,
                CantidadKg = kgResultante,
                PrecioTotalSugerido = valor
            };
        }
    }
}
