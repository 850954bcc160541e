/*
 * Window that shows a message text passed in at construction, with a close button that shuts it
 * through the application dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    /// <summary>
    /// Логика взаимодействия для WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand,
                (s, e) => { }
        );

        public WaitWindow(string message)
        {
            this.InitializeComponent();
            txtHeader.Text = message;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Invoking on the application dispatcher makes the close run on the UI thread that
            // owns the window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.Close();
            });
        }
    }
}
