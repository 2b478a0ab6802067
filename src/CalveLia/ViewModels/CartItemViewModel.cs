/*
 * One line of a sale cart. Subtotal is derived from quantity and unit price, and changing either
 * one also raises change notification for Subtotal.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalveLia.ViewModels
{
    public partial class CartItemViewModel : ObservableObject
    {
        public int? ProductoId { get; set; }
        public string CodigoBarra { get; set; }
        public string Nombre { get; set; } = string.Empty;
        
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Subtotal))]
        private decimal _cantidad = 1;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Subtotal))]
        private decimal _precioUnitario;

        public decimal PrecioCosto { get; set; }
        public string UnidadMedida { get; set; } = "un";
        public bool EsPesable { get; set; }

        /// <summary>
        /// Quantity is decimal so weighed items work: 1.5 × 200 gives 300.
        /// </summary>
        public decimal Subtotal => Cantidad * PrecioUnitario;
    }
}
