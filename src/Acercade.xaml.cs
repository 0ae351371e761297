/*
 * Shows a window whose button handler closes it; InitializeComponent builds its content from the
 * XAML markup.
 */
using System.Windows;

namespace MapView___MeldaZa
{
    public partial class Acercade : Window
    {
        public Acercade()
        {
            InitializeComponent();
        }

        private void btn_cerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
