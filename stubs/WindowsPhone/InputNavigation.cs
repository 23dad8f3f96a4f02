// Stand-in for System.Windows.Input and System.Windows.Navigation on Windows Phone 7: the event
// arguments and delegates the code uses, and the page navigation service of the frame.
using System;

namespace System.Windows.Input
{
    /// <summary>
    /// Only None and Enter exist here; the real Key enum covers the whole keyboard.
    /// </summary>
    public enum Key { None, Enter }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
    }

    public class MouseEventArgs : RoutedEventArgs { }

    public class MouseButtonEventArgs : MouseEventArgs { }

    public class ManipulationDeltaEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; }
        public Uri Uri { get; }
    }

    public class NavigatingCancelEventArgs : EventArgs
    {
        public NavigatingCancelEventArgs(Uri uri) { Uri = uri; }

        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }

        public bool Navigate(Uri source) => frame.Navigate(source);
        public void GoBack() => frame.GoBack();
    }
}
