using System;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls.ReleaseNotes
{
    /// <summary>
    /// The about window: the program's name, version and release date, as the main window's title
    /// gives them.
    /// </summary>
    public partial class ReleaseNotes : Window
    {
        /// <summary>
        /// Shows the main window's title.
        /// </summary>
        public ReleaseNotes()
        {
            InitializeComponent();
            try
            {
                this.titleTextBlock.Text = Application.Current.MainWindow.Title;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the release notes window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the release notes close button click event. Error: " + ex.ToString());
            }
        }
    }
}
