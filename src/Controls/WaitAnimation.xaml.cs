using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls
{
    /// <summary>
    /// A turning ring of dots shown on the please-wait panel. The dots are painted with
    /// AnimationFill, which the main window sets from the LoadingIndicatorColor setting.
    /// </summary>
    public partial class WaitAnimation : UserControl
    {
        /// <summary>
        /// Identifies the AnimationFill dependency property.
        /// </summary>
        public static readonly DependencyProperty AnimationFillProperty = DependencyProperty.Register(
            "AnimationFill", typeof(Brush), typeof(WaitAnimation), new PropertyMetadata(Brushes.DodgerBlue));

        /// <summary>
        /// Creates the control; the turning starts by itself when the control is loaded.
        /// </summary>
        public WaitAnimation()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the wait animation. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the brush the dots are painted with.
        /// </summary>
        public Brush AnimationFill
        {
            get { return (Brush)this.GetValue(AnimationFillProperty); }
            set { this.SetValue(AnimationFillProperty, value); }
        }
    }
}
