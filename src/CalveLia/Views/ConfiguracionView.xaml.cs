/*
 * Code-behind for the settings view; it only just loads its XAML.
 */
using System.Windows.Controls;

namespace CalveLia.Views
{
    public partial class ConfiguracionView : UserControl
    {
        public ConfiguracionView()
        {
            InitializeComponent();
        }
    }
}
