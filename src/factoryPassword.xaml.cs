/*
 * Asks for a factory password in a dialog and exposes it through EnteredPassword once OK is
 * pressed.
 */
namespace PCAN
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for FactoryPassword.xaml
    /// </summary>
    public partial class FactoryPassword : Window
    {
        public string EnteredPassword { get; private set; }

        public FactoryPassword()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.EnteredPassword = passwordBox.Password; 
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true; EnteredPassword is set first so it is ready.
            this.DialogResult = true; 
        }
    }
}
