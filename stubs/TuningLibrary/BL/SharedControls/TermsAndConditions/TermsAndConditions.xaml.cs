// Stand-in written for the device manager: replaces the maker's TuningLibrary (not available).
using System;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;

namespace TuningLibrary.BL.SharedControls.TermsAndConditions
{
    /// <summary>
    /// Shows the brand's terms and conditions with Accept and Decline. Accept calls the accept
    /// callback; Decline, or closing the window any other way, calls the decline callback.
    /// Exactly one of the two is called, once.
    /// </summary>
    public partial class TermsAndConditions : Window
    {
        private readonly Action accept;
        private readonly Action decline;
        private bool answered;

        /// <summary>
        /// Creates the window and fills it with the terms text of the given brand.
        /// </summary>
        /// <param name="accept">Called when the user accepts.</param>
        /// <param name="decline">Called when the user declines or closes the window.</param>
        /// <param name="customerCode">The brand whose terms are shown.</param>
        public TermsAndConditions(Action accept, Action decline, short customerCode)
        {
            try
            {
                this.accept = accept;
                this.decline = decline;
                this.InitializeComponent();
                this.termsTextBox.Text = new TuningLibrary.BL.Entities.Branding.Branding(customerCode).TermsAndConditions;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the terms and conditions window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the window and calls the accept callback (the decline callback is not called).
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.answered = true;
                this.Close();
                this.accept();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured accepting the terms and conditions. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the window; the decline callback is then called from Window_Closed.
        /// </summary>
        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured declining the terms and conditions. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Calls the decline callback when the window closes without the terms being accepted.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (!this.answered)
                {
                    this.decline();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured closing the terms and conditions window. Error: " + ex.ToString());
            }
        }
    }
}
