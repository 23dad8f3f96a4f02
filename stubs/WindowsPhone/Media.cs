// Stand-in for System.Windows.Media.Animation and System.Windows.Media.Imaging on Windows Phone 7:
// a Storyboard sets its animations' end values at once (no timing); a BitmapImage keeps its source
// and decodes nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline element, DependencyObject value) => element.Target = value;

        public static void SetTargetProperty(Timeline element, PropertyPath path) => element.TargetProperty = path;

        public void Begin()
        {
            foreach (var animation in Children)
            {
                if (animation is DoubleAnimation d && d.To.HasValue && d.Target != null && d.TargetProperty?.Property != null)
                    d.Target.GetType().GetProperty(d.TargetProperty.Property.Name)?.SetValue(d.Target, d.To.Value);
            }
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : DependencyObject
    {
        public int PixelHeight { get; protected set; }
        public int PixelWidth { get; protected set; }
        internal Stream Source;

        /// <summary>
        /// Keeps the stream undecoded, so PixelWidth and PixelHeight stay 0; Silverlight decodes
        /// the image and sets them.
        /// </summary>
        public void SetSource(Stream streamSource) => Source = streamSource;
    }

    public class BitmapImage : BitmapSource { }
}
