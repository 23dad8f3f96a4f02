// Stand-in for the Windows Phone 7 SDK (Microsoft.Phone.Controls, .Shell, .Tasks, .Info), the phone
// toolkit, System.Device.Location and IsolatedStorageSettings (kept in a file of the app's isolated
// storage): the members the code and XAML use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UserControl
    {
        public NavigationService NavigationService { get; internal set; }
        public IApplicationBar ApplicationBar { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
    }

    /// <summary>Makes the page whose XAML is at the path (its x:Class) and calls the page overrides,
    /// Unloaded and Loaded as the phone does; keeps the back stack.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<(PhoneApplicationPage Page, Uri Uri)> backStack = new Stack<(PhoneApplicationPage, Uri)>();
        private Uri currentUri;

        public bool CanGoBack => backStack.Count > 0;

        /// <summary>
        /// All of the navigation happens before Navigate returns: OnNavigatingFrom, creating the
        /// page, OnNavigatedFrom, Unloaded, OnNavigatedTo and Loaded; on the phone, Navigate only
        /// starts it and the rest follows later.
        /// </summary>
        public bool Navigate(Uri source)
        {
            var leaving = Content as PhoneApplicationPage;
            if (leaving != null)
            {
                var navigating = new NavigatingCancelEventArgs(source);
                leaving.OnNavigatingFrom(navigating);
                if (navigating.Cancel)
                    return false;
            }
            PhoneApplicationPage page = CreatePage(source);
            page.NavigationService = new NavigationService(this);
            if (leaving != null)
                backStack.Push((leaving, currentUri));
            Show(leaving, page, source);
            return true;
        }

        public void GoBack()
        {
            var leaving = Content as PhoneApplicationPage;
            var back = backStack.Peek();
            var navigating = new NavigatingCancelEventArgs(back.Uri);
            leaving.OnNavigatingFrom(navigating);
            if (navigating.Cancel)
                return;
            backStack.Pop();
            Show(leaving, back.Page, back.Uri);
        }

        /// <summary>Back on the first page: the page is left and the app closes.</summary>
        internal void Leave()
        {
            var leaving = Content as PhoneApplicationPage;
            if (leaving == null)
                return;
            leaving.OnNavigatingFrom(new NavigatingCancelEventArgs(null));
            leaving.OnNavigatedFrom(new NavigationEventArgs(null, null));
            leaving.RaiseUnloaded();
            Content = null;
        }

        private void Show(PhoneApplicationPage leaving, PhoneApplicationPage page, Uri uri)
        {
            if (leaving != null)
            {
                leaving.OnNavigatedFrom(new NavigationEventArgs(page, uri));
                leaving.RaiseUnloaded();
            }
            currentUri = uri;
            Content = page;
            page.OnNavigatedTo(new NavigationEventArgs(page, uri));
            page.RaiseLoaded();
        }

        private static PhoneApplicationPage CreatePage(Uri source)
        {
            Assembly assembly = Application.Current.GetType().Assembly;
            string path = source.OriginalString.TrimStart('/').Split('?')[0];
            using (var stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    throw new InvalidOperationException("No XAML page at " + source);
                string className = (string)XDocument.Load(stream).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
                return (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType(className));
            }
        }
    }

    public class Pivot : ItemsControl
    {
        public object Title { get; set; }
        /// <summary>
        /// Setting SelectedIndex raises nothing here, while the phone's Pivot raises
        /// SelectionChanged; PhoneScreen reads it only to pick the item it shows.
        /// </summary>
        public int SelectedIndex { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>Records what it is asked to show and raises LoadCompleted; downloads and renders nothing.</summary>
    public class WebBrowser : Control
    {
        public Uri Source { get; private set; }
        public string Html { get; private set; }
        public bool IsScriptEnabled { get; set; }
        public event LoadCompletedEventHandler LoadCompleted;

        public void Navigate(Uri uri)
        {
            Source = uri;
            Html = null;
            RaiseLoadCompleted();
        }

        public void NavigateToString(string html)
        {
            Source = null;
            Html = html;
            RaiseLoadCompleted();
        }

        private void RaiseLoadCompleted()
        {
            Uri uri = Source;
            Dispatcher.BeginInvoke(() => LoadCompleted?.Invoke(this, new NavigationEventArgs(null, uri)));
        }
    }

    // Phone toolkit

    public class WrapPanel : Panel { }

    public class ContextMenu : ItemsControl { }

    public class MenuItem : FrameworkElement
    {
        public object Header { get; set; }
        public event RoutedEventHandler Click;

        internal void RaiseClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
    }

    public static class ContextMenuService
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, ContextMenu> menus = new();

        public static ContextMenu GetContextMenu(DependencyObject element) => menus.TryGetValue(element, out var menu) ? menu : null;

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            menus.AddOrUpdate(element, value);
            value.Parent = element as FrameworkElement;
            ((FrameworkElement)element).AttachedMenu = value;
        }
    }

    public class DragCompletedGestureEventArgs : EventArgs { }

    public class GestureListener
    {
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
    }

    public static class GestureService
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, GestureListener> listeners = new();

        /// <summary>
        /// The listener is only kept: nothing here ever raises DragCompleted, while the toolkit
        /// raises it when a drag on the element ends.
        /// </summary>
        public static void SetGestureListener(DependencyObject obj, GestureListener value) => listeners.AddOrUpdate(obj, value);
    }
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        System.Collections.IList Buttons { get; }
    }

    [System.Windows.Markup.ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        public System.Collections.IList Buttons { get; } = new List<object>();
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
    }

    public class ApplicationBarIconButton
    {
        public Uri IconUri { get; set; }
        public string Text { get; set; }
        public event EventHandler Click;

        internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    /// <summary>The app's lifetime events; the host raises them.</summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; private set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());
        internal void RaiseClosing() => Closing?.Invoke(this, new ClosingEventArgs());
        internal void RaiseDeactivated() => Deactivated?.Invoke(this, new DeactivatedEventArgs());
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>Show() prints what the phone would open.</summary>
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show() => Console.WriteLine("[e-mail] To: " + To + "\n[e-mail] Subject: " + Subject + "\n[e-mail] Body: " + Body);
    }

    public class MarketplaceReviewTask
    {
        public void Show() => Console.WriteLine("[marketplace] review this application");
    }

    public enum MarketplaceContentType { Applications, Music }

    public class MarketplaceSearchTask
    {
        public MarketplaceContentType ContentType { get; set; }
        public string SearchTerms { get; set; }

        public void Show() => Console.WriteLine("[marketplace] search " + ContentType + ": " + SearchTerms);
    }

    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show() => Console.WriteLine("[web browser] " + URL);
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>The stand-in device's values.</summary>
    public static class DeviceExtendedProperties
    {
        /// <summary>
        /// These are fixed values of no real device; on a phone, GetValue reports the device's own
        /// values.
        /// </summary>
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>
        {
            { "DeviceManufacturer", "StandIn" },
            { "DeviceName", "StandInPhone" },
            { "DeviceFirmwareVersion", "7.0" },
            { "DeviceHardwareVersion", "1.0" },
        };

        public static object GetValue(string propertyName) => values[propertyName];
    }
}

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }
    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }
    public enum GeoPositionPermission { Unknown, Granted, Denied }

    public class GeoCoordinate
    {
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
    }

    public class GeoPosition<T>
    {
        public T Location { get; set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatus Status { get; set; }
    }

    /// <summary>A device without position: Start raises nothing.</summary>
    public class GeoCoordinateWatcher
    {
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy) { }

        public double MovementThreshold { get; set; }
        /// <summary>
        /// Permission is always Denied here, whatever the phone's settings would allow.
        /// </summary>
        public GeoPositionPermission Permission => GeoPositionPermission.Denied;
        public GeoPosition<GeoCoordinate> Position { get; } = new GeoPosition<GeoCoordinate> { Location = new GeoCoordinate() };
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Start raises no StatusChanged here, so its handlers never run and Position stays at NaN;
        /// on a phone, Start reports Initializing and then Ready, NoData or Disabled.
        /// </summary>
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>The app's settings, kept between starts as on the phone: Save() writes every entry (its key,
    /// its value's type and the value through XmlSerializer) to one file in the app's isolated storage;
    /// the first use of ApplicationSettings reads that file, and with no file it is empty.</summary>
    public class IsolatedStorageSettings : Dictionary<string, object>
    {
        private const string FileName = "__ApplicationSettings.xml";
        private static IsolatedStorageSettings applicationSettings;

        public static IsolatedStorageSettings ApplicationSettings => applicationSettings ??= Load();

        public bool Contains(string key) => ContainsKey(key);

        public bool TryGetValue<T>(string key, out T value)
        {
            if (base.TryGetValue(key, out object o) && o is T t)
            {
                value = t;
                return true;
            }
            value = default(T);
            return false;
        }

        public void Save()
        {
            var root = new XElement("Settings");
            foreach (var entry in this)
            {
                var value = new XDocument();
                using (var writer = value.CreateWriter())
                    new XmlSerializer(entry.Value.GetType()).Serialize(writer, entry.Value);
                root.Add(new XElement("Entry", new XAttribute("Key", entry.Key),
                    new XAttribute("Type", entry.Value.GetType().AssemblyQualifiedName), value.Root));
            }
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.CreateFile(FileName))
                root.Save(stream);
        }

        private static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                    return settings;
                using (var stream = store.OpenFile(FileName, System.IO.FileMode.Open))
                    foreach (var entry in XElement.Load(stream).Elements("Entry"))
                    {
                        var serializer = new XmlSerializer(Type.GetType((string)entry.Attribute("Type"), true));
                        settings[(string)entry.Attribute("Key")] = serializer.Deserialize(entry.Elements().First().CreateReader());
                    }
            }
            return settings;
        }
    }
}
