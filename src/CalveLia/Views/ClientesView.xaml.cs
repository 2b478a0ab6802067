/*
 * Code-behind for the customers view; it only loads its XAML markup.
 */
using System.Windows.Controls;
using CalveLia.ViewModels;

namespace CalveLia.Views
{
    public partial class ClientesView : UserControl
    {
        public ClientesView()
        {
            InitializeComponent();
        }
    }
}
