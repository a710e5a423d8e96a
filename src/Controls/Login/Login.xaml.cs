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
        /// <summary>
        /// Receives the user the security service accepted.
        /// </summary>
        private readonly Action<User> setSessionLoginDetails;

        /// <summary>
        /// Tells the main window that this window was closed without a login.
        /// </summary>
        private readonly Action closeCallback;

        /// <summary>
        /// The address of the security service.
        /// </summary>
        private readonly string securityServiceUrl;

        /// <summary>
        /// Set while an accepted user is handed to the main window, which closes this window;
        /// closeCallback is then not called.
        /// </summary>
        private bool loginAccepted = false;

        /// <summary>
        /// Set once the window has closed, so a late answer from the service is ignored.
        /// </summary>
        private bool isClosed = false;

        /// <summary>
        /// Creates the login window.
        /// </summary>
        /// <param name="setSessionLoginDetails">Receives the accepted user.</param>
        /// <param name="closeCallback">Called when the window closes without a login (Cancel or the window's close button).</param>
        /// <param name="rememberedEmailAddress">The e-mail address used last time, shown in the e-mail box.</param>
        /// <param name="securityServiceUrl">The address of the security service.</param>
        public Login(Action<User> setSessionLoginDetails, Action closeCallback, string rememberedEmailAddress, string securityServiceUrl)
        {
            InitializeComponent();
            try
            {
                this.setSessionLoginDetails = setSessionLoginDetails;
                this.closeCallback = closeCallback;
                this.securityServiceUrl = securityServiceUrl;
                this.emailAddressTextBox.Text = rememberedEmailAddress ?? "";
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the login window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Puts the cursor in the password box when an e-mail address is remembered, else in the e-mail box.
        /// </summary>
        /// <param name="sender">This window.</param>
        /// <param name="e">The event arguments.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(this.emailAddressTextBox.Text))
                {
                    this.emailAddressTextBox.Focus();
                }
                else
                {
                    this.passwordBox.Focus();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the login window loaded event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Checks that both fields are filled in, then sends them to the security service away
        /// from the UI thread and acts on the answer.
        /// </summary>
        /// <param name="sender">The Login button.</param>
        /// <param name="e">The event arguments.</param>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string emailAddress = this.emailAddressTextBox.Text.Trim();
                string password = this.passwordBox.Password;

                if (emailAddress.Length == 0 && password.Length == 0)
                {
                    this.messageTextBlock.Text = "Please enter your e-mail address and password.";
                    return;
                }
                if (emailAddress.Length == 0)
                {
                    this.messageTextBlock.Text = "Please enter your e-mail address.";
                    return;
                }
                if (password.Length == 0)
                {
                    this.messageTextBlock.Text = "Please enter your password.";
                    return;
                }

                this.messageTextBlock.Text = "Logging in...";
                this.loginButton.IsEnabled = false;

                User user = null;
                string url = this.securityServiceUrl;
                LoginOutcome outcome = await Task.Run(() => LoginRequest.Authenticate(url, emailAddress, password, out user));

                if (this.isClosed)
                {
                    // Closed while waiting: the user gave up on this login.
                    return;
                }

                this.loginButton.IsEnabled = true;
                switch (outcome)
                {
                    case LoginOutcome.Accepted:
                        {
                            this.messageTextBlock.Text = "";
                            this.loginAccepted = true;
                            this.setSessionLoginDetails(user);
                            if (!this.isClosed)
                            {
                                // The main window normally closes this window. If it did not,
                                // close it here and report it so the main window drops it.
                                this.loginAccepted = false;
                                this.Close();
                            }
                            break;
                        }
                    case LoginOutcome.Refused:
                        {
                            this.messageTextBlock.Text = "The login was refused. Please check your e-mail address and password and try again.";
                            this.passwordBox.Clear();
                            this.passwordBox.Focus();
                            break;
                        }
                    case LoginOutcome.Unreachable:
                        {
                            this.messageTextBlock.Text = "The login service cannot be reached. Please check your internet connection and try again.";
                            break;
                        }
                    default:
                        {
                            this.messageTextBlock.Text = "The login service could not check your details. Please try again later.";
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the login button click event. Error: " + ex.ToString());
                if (!this.isClosed)
                {
                    this.loginButton.IsEnabled = true;
                    this.messageTextBlock.Text = "An error occured logging in. Please try again.";
                }
            }
        }

        /// <summary>
        /// Closes the window without a login.
        /// </summary>
        /// <param name="sender">The Cancel button.</param>
        /// <param name="e">The event arguments.</param>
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
        /// Tells the main window the window is gone, unless it closed after an accepted login.
        /// </summary>
        /// <param name="sender">This window.</param>
        /// <param name="e">The event arguments.</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (this.isClosed)
                {
                    return;
                }
                this.isClosed = true;

                if (!this.loginAccepted && this.closeCallback != null)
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
