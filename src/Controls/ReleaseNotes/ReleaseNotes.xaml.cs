using System;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls.ReleaseNotes
{
    /// <summary>
    /// The about window: shows the program's name, version and release date as the main window's
    /// title gives them ("[name] Device Manager V[version] [Beta ][release date]").
    /// </summary>
    public partial class ReleaseNotes : Window
    {
        /// <summary>
        /// The text in the main window's title between the program's name and its version.
        /// </summary>
        private const string VersionMarker = " Device Manager V";

        /// <summary>
        /// Creates the about window and fills it from the main window's title.
        /// </summary>
        public ReleaseNotes()
        {
            InitializeComponent();
            try
            {
                string title = "";
                if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.Title != null)
                {
                    title = Application.Current.MainWindow.Title;
                }

                int markerIndex = title.IndexOf(VersionMarker, StringComparison.Ordinal);
                if (markerIndex < 0)
                {
                    // Not in the expected form: show the title as it is.
                    this.nameTextBlock.Text = title;
                    this.versionLabel.Content = "";
                    this.releaseDateLabel.Content = "";
                    return;
                }

                // "Device Manager" belongs to the name; the version runs to the next space and
                // the rest is the release date, after an optional "Beta".
                this.nameTextBlock.Text = title.Substring(0, markerIndex + VersionMarker.Length - 2);
                string rest = title.Substring(markerIndex + VersionMarker.Length);
                int spaceIndex = rest.IndexOf(' ');
                string version = spaceIndex < 0 ? rest : rest.Substring(0, spaceIndex);
                string releaseDate = spaceIndex < 0 ? "" : rest.Substring(spaceIndex + 1).Trim();
                if (releaseDate.StartsWith("Beta ", StringComparison.Ordinal))
                {
                    version += " Beta";
                    releaseDate = releaseDate.Substring(5).Trim();
                }

                this.versionLabel.Content = version;
                this.releaseDateLabel.Content = releaseDate;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the release notes window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        /// <param name="sender">The Close button.</param>
        /// <param name="e">The event arguments.</param>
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
