// Stand-in for the ImageTools library (GIF decoding for Silverlight): AnimatedImage keeps the source
// it is bound to; nothing is downloaded or decoded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ImageTools
{
    public class ExtendedImage
    {
        public Uri UriSource { get; set; }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder { }

    public static class Decoders
    {
        private static readonly List<IImageDecoder> decoders = new List<IImageDecoder>();

        public static IList<IImageDecoder> GetAvailableDecoders() => decoders.AsReadOnly();

        public static void AddDecoder<TDecoder>() where TDecoder : IImageDecoder, new() => decoders.Add(new TDecoder());
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : ImageTools.IO.IImageDecoder { }
}

namespace ImageTools.Controls
{
    public class AnimatedImage : FrameworkElement
    {
        public ExtendedImage Source { get; set; }
        public event EventHandler<UnhandledExceptionEventArgs> LoadingFailed;
    }

    /// <summary>Turns a Uri into the ExtendedImage that AnimatedImage shows.</summary>
    public class ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Uri uri = value as Uri;
            return uri == null ? null : new ExtendedImage { UriSource = uri };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
