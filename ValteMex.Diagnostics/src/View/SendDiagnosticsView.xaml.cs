/*
 * Window that binds a new SendDiagnostics view model, built from an initial path. Once loaded, it
 * centres itself over the application's main window. On a button click it pushes the name, email,
 * confirmation and case id text boxes into the view model.
 */
using ValteMex.Diagnostics.Validation;
using ValteMex.Diagnostics.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace ValteMex.Diagnostics.View
{
    public partial class SendDiagnosticsView
    {
        public SendDiagnosticsView(string initialPath)
        {
            InitializeComponent();
            DataContext = new ViewModel.SendDiagnostics(initialPath, null);
        }

        /// <summary>
        /// The parameterless form passes an empty path.
        /// </summary>
        public SendDiagnosticsView()
            : this(string.Empty)
        {
        }

        private void SendDiagnosticsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow;
            // For example, a main window with Left 100 and Width 800, and this window at
            // ActualWidth 400, gives Left = 100 + (800 − 400)/2 = 300.
            Left = mainWindow.Left + (mainWindow.Width - ActualWidth)/2;
            Top = mainWindow.Top + (mainWindow.Height - ActualHeight)/2;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // UpdateSource writes the current text into the bound property; ?. skips a box that
            // has no binding.
            UserNameTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            UserEmailAddressTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            var emailAddressValidator = new EmailAddressValidator();
            // The confirmation box is written back only when the email box passes
            // EmailAddressValidator.
            if (emailAddressValidator.Validate(UserEmailAddressTextBox.GetBindingExpression(TextBox.TextProperty), null) ==
                ValidationResult.ValidResult)
                ConfirmEmailAddressTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            NetSuiteCaseIdTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }
}
