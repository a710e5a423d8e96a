using System;
using System.Threading.Tasks;
using System.Windows;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls.Login
{
    /// <summary>
    /// The login window: asks for an e-mail address and a password and checks them with the
    /// security service. An accepted user goes to the main window, which then closes this window.
    /// </summary>
    public partial class Login : Window
    {
        private readonly Action<User> setSessionLoginDetails;
        private readonly Action closeCallback;
        private readonly string securityServiceUrl;
        private bool loginAccepted = false;

        /// <summary>
        /// Creates the login window with the remembered e-mail address filled in.
        /// </summary>
        public Login(Action<User> setSessionLoginDetails, Action closeCallback, string rememberedEmailAddress, string securityServiceUrl)
        {
            InitializeComponent();
            try
            {
                this.setSessionLoginDetails = setSessionLoginDetails;
                this.closeCallback = closeCallback;
                this.securityServiceUrl = securityServiceUrl;
                this.emailAddressTextBox.Text = rememberedEmailAddress;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the login window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sends the e-mail address and password to the security service, when both are given, and
        /// hands an accepted user to the main window; a refusal or an unreachable service is told
        /// here and the window stays open.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string emailAddress = this.emailAddressTextBox.Text.Trim();
                string password = this.passwordBox.Password;
                if (emailAddress.Length == 0 || password.Length == 0)
                {
                    this.messageTextBlock.Text = "Please enter your e-mail address and password.";
                    return;
                }

                this.messageTextBlock.Text = "Logging in...";
                this.loginButton.IsEnabled = false;
                User user = null;
                string url = this.securityServiceUrl;
                LoginOutcome outcome = await Task.Run(() => LoginRequest.Authenticate(url, emailAddress, password, out user));
                this.loginButton.IsEnabled = true;

                if (outcome == LoginOutcome.Accepted)
                {
                    this.loginAccepted = true;
                    this.setSessionLoginDetails(user);
                }
                else if (outcome == LoginOutcome.Refused)
                {
                    this.messageTextBlock.Text = "The login was refused. Please check your e-mail address and password and try again.";
                }
                else
                {
                    this.messageTextBlock.Text = "The login service cannot be reached. Please check your internet connection and try again.";
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the login button click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the window without a login.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the login cancel button click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Tells the main window that the window closed without a login.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (!this.loginAccepted)
                {
                    this.closeCallback();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the login window closed event. Error: " + ex.ToString());
            }
        }
    }
}
