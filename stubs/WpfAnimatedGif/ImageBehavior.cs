// Stand-in written for the device manager: replaces the WpfAnimatedGif library, which is not available here.
// It offers only the two attached properties the program uses (AnimatedSource and RepeatBehavior). The GIF's
// frames are decoded with GifBitmapDecoder, laid onto a full-size canvas at their offsets, and played as an
// ObjectAnimationUsingKeyFrames on Image.SourceProperty.
using System;
using System.Diagnostics;
using System.IO;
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
            "RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(default(RepeatBehavior), OnRepeatBehaviorChanged));

        /// <summary>The decoded frame animation of an image, kept so a new repeat value can restart it.</summary>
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
                Log("An error occured reading the animated source. Error: " + ex.ToString());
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
                Log("An error occured setting the animated source. Error: " + ex.ToString());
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
                Log("An error occured reading the repeat behavior. Error: " + ex.ToString());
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
                Log("An error occured setting the repeat behavior. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Decodes the new source and plays its frames; a source with one frame, or one that cannot be
        /// decoded, is shown as a still image.
        /// </summary>
        private static void OnAnimatedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Image image = d as Image;
            try
            {
                if (image == null)
                {
                    return;
                }
                image.BeginAnimation(Image.SourceProperty, null);
                image.ClearValue(AnimationProperty);
                ImageSource source = (ImageSource)e.NewValue;
                image.Source = source;
                ObjectAnimationUsingKeyFrames animation = source == null ? null : BuildAnimation(source);
                if (animation != null)
                {
                    image.SetValue(AnimationProperty, animation);
                    Play(image);
                }
            }
            catch (Exception ex)
            {
                Log("An error occured animating the image, it is shown as a still image. Error: " + ex.ToString());
            }
        }

        /// <summary>Restarts the image's animation with the new repeat value.</summary>
        private static void OnRepeatBehaviorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                Play(d as Image);
            }
            catch (Exception ex)
            {
                Log("An error occured changing the repeat behavior. Error: " + ex.ToString());
            }
        }

        /// <summary>Starts (or restarts) the stored frame animation with the image's repeat value; a zero count plays it once.</summary>
        private static void Play(Image image)
        {
            try
            {
                ObjectAnimationUsingKeyFrames animation = image == null ? null : (ObjectAnimationUsingKeyFrames)image.GetValue(AnimationProperty);
                if (animation != null)
                {
                    // The stored animation is frozen; each run is a copy with the current repeat value.
                    ObjectAnimationUsingKeyFrames run = animation.Clone();
                    RepeatBehavior repeat = GetRepeatBehavior(image);
                    run.RepeatBehavior = (repeat.HasCount && repeat.Count <= 0) ? new RepeatBehavior(1) : repeat;
                    image.BeginAnimation(Image.SourceProperty, run);
                }
            }
            catch (Exception ex)
            {
                Log("An error occured starting the animation. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Decodes a GIF into a frozen frame animation, or returns null when it has fewer than two frames.
        /// </summary>
        private static ObjectAnimationUsingKeyFrames BuildAnimation(ImageSource source)
        {
            Stream resource = null;
            try
            {
                BitmapImage bitmap = source as BitmapImage;
                GifBitmapDecoder decoder = null;
                Uri uri = bitmap == null ? null : bitmap.UriSource;
                if (uri != null && uri.IsAbsoluteUri && uri.Scheme == "pack")
                {
                    // The stream stays open until the frames are drawn; it is closed in the finally block.
                    resource = Application.GetResourceStream(uri).Stream;
                    decoder = new GifBitmapDecoder(resource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                else if (uri != null && uri.IsAbsoluteUri)
                {
                    decoder = new GifBitmapDecoder(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                else if (bitmap != null && bitmap.StreamSource != null)
                {
                    if (bitmap.StreamSource.CanSeek)
                    {
                        bitmap.StreamSource.Position = 0;
                    }
                    decoder = new GifBitmapDecoder(bitmap.StreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                }
                if (decoder == null || decoder.Frames.Count < 2)
                {
                    return null;
                }

                ImageMetadata screen = null;
                try
                {
                    screen = decoder.Metadata;
                }
                catch (NotSupportedException)
                {
                    // No file-level metadata: the first frame gives the size.
                }
                int width = ReadNumber(screen, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
                int height = ReadNumber(screen, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
                Rect full = new Rect(0, 0, width, height);
                ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
                BitmapSource previous = null;
                Rect cleared = Rect.Empty;
                TimeSpan time = TimeSpan.Zero;
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    // A GIF frame may cover only part of the picture: it is drawn at its offset over the
                    // picture before it, less the area a "restore to background" (disposal 2) frame cleared.
                    ImageMetadata metadata = frame.Metadata;
                    Rect area = new Rect(ReadNumber(metadata, "/imgdesc/Left", 0), ReadNumber(metadata, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight);
                    DrawingVisual visual = new DrawingVisual();
                    using (DrawingContext context = visual.RenderOpen())
                    {
                        if (previous != null)
                        {
                            context.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(cleared.IsEmpty ? new Rect() : cleared)));
                            context.DrawImage(previous, full);
                            context.Pop();
                        }
                        context.DrawImage(frame, area);
                    }
                    RenderTargetBitmap shown = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    shown.Render(visual);
                    shown.Freeze();
                    animation.KeyFrames.Add(new DiscreteObjectKeyFrame(shown, KeyTime.FromTimeSpan(time)));
                    // The delay is in hundredths of a second; none (or under 20 ms) plays at 100 ms.
                    int delay = ReadNumber(metadata, "/grctlext/Delay", 0) * 10;
                    time += TimeSpan.FromMilliseconds(delay >= 20 ? delay : 100);
                    cleared = ReadNumber(metadata, "/grctlext/Disposal", 0) == 2 ? area : Rect.Empty;
                    previous = shown;
                }
                animation.Duration = new Duration(time);
                animation.Freeze();
                return animation;
            }
            catch (Exception ex)
            {
                Log("An error occured decoding the GIF frames. Error: " + ex.ToString());
                return null;
            }
            finally
            {
                if (resource != null)
                {
                    resource.Dispose();
                }
            }
        }

        /// <summary>Reads a whole number from GIF metadata, or gives the fallback when it is absent.</summary>
        private static int ReadNumber(ImageMetadata metadata, string query, int fallback)
        {
            try
            {
                BitmapMetadata bitmapMetadata = metadata as BitmapMetadata;
                object value = bitmapMetadata != null && bitmapMetadata.ContainsQuery(query) ? bitmapMetadata.GetQuery(query) : null;
                return value != null ? Convert.ToInt32(value) : fallback;
            }
            catch (Exception ex)
            {
                Log("An error occured reading the GIF metadata " + query + ". Error: " + ex.ToString());
                return fallback;
            }
        }

        /// <summary>Writes an error to the trace listeners; this library has no other log.</summary>
        private static void Log(string message)
        {
            try
            {
                Trace.TraceError(message);
            }
            catch
            {
                // Logging must never throw.
            }
        }
    }
}
