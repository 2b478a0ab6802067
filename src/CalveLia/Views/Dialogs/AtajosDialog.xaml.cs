/*
 * Shows the keyboard shortcuts list and closes on the button, Escape or Enter.
 */
using System.Windows;
using System.Windows.Input;

namespace CalveLia.Views.Dialogs;

public partial class AtajosDialog : Window
{
    public AtajosDialog()
    {
        InitializeComponent();
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled stops the key from reaching other handlers.
        if (e.Key == Key.Escape || e.Key == Key.Enter)
        {
            Close();
            e.Handled = true;
        }
    }
}
