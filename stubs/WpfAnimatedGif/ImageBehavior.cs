// Stand-in written for the device manager: replaces the WpfAnimatedGif library, which is not available here.
// It offers only the two attached properties the program uses (AnimatedSource and RepeatBehavior). The GIF's
// frames are decoded with GifBitmapDecoder and played as an ObjectAnimationUsingKeyFrames on Image.SourceProperty.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    /// <summary>
    /// Attached properties that show an animated GIF in an Image control.
    /// </summary>
    public static class ImageBehavior
    {
        /// <summary>The GIF to animate; setting it decodes the frames and starts playing them.</summary>
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, OnAnimatedSourceChanged));

        /// <summary>How often the frames repeat; a count of 0 (the default) plays them once.</summary>
        public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached(
            "RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(default(RepeatBehavior), Play));

        /// <summary>The frame animation of an image, kept so a new repeat value can restart it.</summary>
        private static readonly DependencyProperty AnimationProperty = DependencyProperty.RegisterAttached(
            "Animation", typeof(ObjectAnimationUsingKeyFrames), typeof(ImageBehavior), new PropertyMetadata(null));

        /// <summary>Gets the animated source of an image.</summary>
        public static ImageSource GetAnimatedSource(Image image)
        {
            try
            {
                return (ImageSource)image.GetValue(AnimatedSourceProperty);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured reading the animated source. Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>Sets the animated source of an image.</summary>
        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            try
            {
                image.SetValue(AnimatedSourceProperty, value);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured setting the animated source. Error: " + ex.ToString());
            }
        }

        /// <summary>Gets the repeat behavior of an image's animation.</summary>
        public static RepeatBehavior GetRepeatBehavior(Image image)
        {
            try
            {
                return (RepeatBehavior)image.GetValue(RepeatBehaviorProperty);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured reading the repeat behavior. Error: " + ex.ToString());
                return default(RepeatBehavior);
            }
        }

        /// <summary>Sets the repeat behavior of an image's animation.</summary>
        public static void SetRepeatBehavior(Image image, RepeatBehavior value)
        {
            try
            {
                image.SetValue(RepeatBehaviorProperty, value);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured setting the repeat behavior. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Shows the new source and plays its frames; a GIF with one frame is shown as a still image.
        /// </summary>
        private static void OnAnimatedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                Image image = (Image)d;
                image.BeginAnimation(Image.SourceProperty, null);
                image.ClearValue(AnimationProperty);
                image.Source = (ImageSource)e.NewValue;
                BitmapImage bitmap = e.NewValue as BitmapImage;
                if (bitmap == null)
                {
                    return;
                }
                GifBitmapDecoder decoder;
                if (bitmap.UriSource != null && bitmap.UriSource.Scheme == "pack")
                {
                    decoder = new GifBitmapDecoder(Application.GetResourceStream(bitmap.UriSource).Stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                else if (bitmap.UriSource != null)
                {
                    decoder = new GifBitmapDecoder(bitmap.UriSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                else
                {
                    bitmap.StreamSource.Position = 0;
                    decoder = new GifBitmapDecoder(bitmap.StreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                if (decoder.Frames.Count < 2)
                {
                    return;
                }
                ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
                TimeSpan time = TimeSpan.Zero;
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                    // The GIF delay is in hundredths of a second; a frame without one plays for 100 ms.
                    int delay = Convert.ToInt32(((BitmapMetadata)frame.Metadata).GetQuery("/grctlext/Delay") ?? 0) * 10;
                    time += TimeSpan.FromMilliseconds(delay > 0 ? delay : 100);
                }
                animation.Duration = new Duration(time);
                animation.Freeze();
                image.SetValue(AnimationProperty, animation);
                Play(image, new DependencyPropertyChangedEventArgs());
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured animating the image, it is shown as a still image. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Starts (or restarts) the image's frame animation with its repeat value; a zero count plays it once.
        /// Called when the frames or the repeat value change.
        /// </summary>
        private static void Play(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                Image image = (Image)d;
                ObjectAnimationUsingKeyFrames animation = (ObjectAnimationUsingKeyFrames)image.GetValue(AnimationProperty);
                if (animation == null)
                {
                    return;
                }
                ObjectAnimationUsingKeyFrames run = animation.Clone();
                RepeatBehavior repeat = GetRepeatBehavior(image);
                run.RepeatBehavior = (repeat.HasCount && repeat.Count <= 0) ? new RepeatBehavior(1) : repeat;
                image.BeginAnimation(Image.SourceProperty, run);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured starting the animation. Error: " + ex.ToString());
            }
        }
    }
}
