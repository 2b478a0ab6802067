namespace CalveLia.ViewModels
{
    /// <summary>
    /// Fila de desglose de un reporte.
    /// </summary>
    public class ReporteItemFila
    {
        /// <summary>
        /// Starts empty rather than null, so consumers need no null check.
        /// </summary>
        public string Concepto { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public decimal MontoTotal { get; set; }
        public decimal Ganancia { get; set; }
    }
}
