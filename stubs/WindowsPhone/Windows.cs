// Stand-in for Silverlight's System.Windows core types on Windows Phone 7: the element tree,
// Application, Deployment, resources, DataTemplate and MessageBox. Plain: no layout, no drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public enum Visibility { Visible, Collapsed }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
    }

    public class DependencyObject
    {
        public Dispatcher Dispatcher => Deployment.Current.Dispatcher;
    }

    /// <summary>Names a CLR property of an element; animations set it by that name.</summary>
    public class DependencyProperty
    {
        internal DependencyProperty(string name) { Name = name; }
        internal string Name { get; }
    }

    public class PropertyPath
    {
        public PropertyPath(object parameter) { Property = parameter as DependencyProperty; }
        internal DependencyProperty Property { get; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler MouseLeave;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

        internal void RaiseMouseLeftButtonDown(object source) => MouseLeftButtonDown?.Invoke(this, new MouseButtonEventArgs { OriginalSource = source });
        internal void RaiseMouseLeftButtonUp(object source) => MouseLeftButtonUp?.Invoke(this, new MouseButtonEventArgs { OriginalSource = source });
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty HeightProperty = new DependencyProperty("Height");

        private object dataContext;
        private bool dataContextSet;
        private FrameworkElement parent;
        private ResourceDictionary resources;
        internal List<Data.BindingExpression> Bindings;
        internal FrameworkElement AttachedMenu;

        public FrameworkElement()
        {
            Width = double.NaN;
            Height = double.NaN;
        }

        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// With no layout pass, the actual size is just the set Width or Height, or 0 when unset;
        /// in Silverlight it is the size that layout gave the element.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public Thickness Margin { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event EventHandler LayoutUpdated;

        public FrameworkElement Parent
        {
            get { return parent; }
            internal set
            {
                parent = value;
                OnDataContextChanged();
            }
        }

        public object DataContext
        {
            get { return dataContextSet ? dataContext : parent?.DataContext; }
            set
            {
                dataContext = value;
                dataContextSet = true;
                OnDataContextChanged();
            }
        }

        /// <summary>Own resources; a key not found here is looked up in the app's, then in the phone's theme.</summary>
        public ResourceDictionary Resources
        {
            get { return resources ??= new ResourceDictionary(true); }
            set { resources = value; }
        }

        public object FindName(string name)
        {
            return Descendants(this).FirstOrDefault(e => e.Name == name);
        }

        /// <summary>
        /// Always returns true and moves no focus; in Silverlight the call can fail and return
        /// false.
        /// </summary>
        public bool Focus() => true;

        internal virtual IEnumerable<FrameworkElement> LogicalChildren => Enumerable.Empty<FrameworkElement>();

        internal static IEnumerable<FrameworkElement> Descendants(FrameworkElement element)
        {
            yield return element;
            foreach (FrameworkElement child in element.LogicalChildren)
            {
                foreach (FrameworkElement e in Descendants(child))
                {
                    yield return e;
                }
            }
        }

        internal void OnDataContextChanged()
        {
            if (Bindings != null)
            {
                foreach (var binding in Bindings.ToList())
                {
                    binding.Refresh();
                }
            }
            foreach (FrameworkElement child in LogicalChildren.Append(AttachedMenu).Where(c => c != null).ToList())
            {
                if (!child.dataContextSet)
                {
                    child.OnDataContextChanged();
                }
            }
        }

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            // LayoutUpdated fires once, straight after Loaded, with no layout pass; in Silverlight
            // it fires after every layout pass.
            LayoutUpdated?.Invoke(this, EventArgs.Empty);
            foreach (FrameworkElement child in LogicalChildren.ToList())
            {
                child.RaiseLoaded();
            }
        }

        internal void RaiseUnloaded()
        {
            foreach (FrameworkElement child in LogicalChildren.ToList())
            {
                child.RaiseUnloaded();
            }
            Unloaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        /// <summary>
        /// Only two theme keys, and their values are strings; the phone's theme holds many more
        /// resources, and these two are Color values there.
        /// </summary>
        private static readonly Dictionary<object, object> Theme = new Dictionary<object, object>
        {
            { "PhoneForegroundColor", "#FFFFFFFF" },
            { "PhoneBackgroundColor", "#FF000000" },
        };

        private readonly bool elementResources;

        public ResourceDictionary() { }

        internal ResourceDictionary(bool elementResources) { this.elementResources = elementResources; }

        public new object this[object key]
        {
            get
            {
                object value;
                if (TryGetValue(key, out value))
                    return value;
                if (elementResources && Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return Theme.TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }

    /// <summary>Keeps its XAML; LoadContent builds a new tree from it for each item.</summary>
    public class DataTemplate
    {
        internal XElement Content;
        internal XamlLoader Loader;

        public DependencyObject LoadContent() => Loader.Create(Content) as DependencyObject;
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Content
    {
        /// <summary>
        /// Fixed at 800 by 480 here; the real host reports the size of the display.
        /// </summary>
        public double ActualHeight => 800;
        public double ActualWidth => 480;
    }

    public class SilverlightHost
    {
        public Content Content { get; } = new Content();
    }

    public class Application
    {
        private static bool webPrefixRegistered;

        public Application()
        {
            Current = this;
            RegisterBufferedWebRequests();
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public SilverlightHost Host { get; } = new SilverlightHost();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            using (Stream stream = GetResourceStream(resourceLocator).Stream)
            {
                new XamlLoader(component).Apply(component, XDocument.Load(stream).Root);
            }
        }

        /// <summary>"/Assembly;component/Path" names a resource of that assembly.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string uri = uriResource.OriginalString.TrimStart('/');
            int separator = uri.IndexOf(";component/", StringComparison.Ordinal);
            string assemblyName = uri.Substring(0, separator);
            string path = uri.Substring(separator + ";component/".Length);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assemblyName);
            Stream stream = assembly.GetManifestResourceStream(path);
            return stream == null ? null : new StreamResourceInfo(stream);
        }

        /// <summary>Returns whether a handler marked the exception handled.</summary>
        internal bool OnUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        // The phone reads whole responses before handing them on; the code reads stream.Length.
        private static void RegisterBufferedWebRequests()
        {
            if (webPrefixRegistered)
                return;
            webPrefixRegistered = true;
            var creator = new BufferedWebRequestCreator();
            WebRequest.RegisterPrefix("http://", creator);
            WebRequest.RegisterPrefix("https://", creator);
        }

        private class BufferedWebRequestCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                HttpWebRequest request = WebRequest.CreateHttp(uri);
                request.AllowReadStreamBuffering = true;
                return request;
            }
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    /// <summary>Prints caption and text; OKCancel reads the user's answer, a line "ok" or "cancel", from standard input.</summary>
    public static class MessageBox
    {
        /// <summary>
        /// Writes to the console and never shows a dialog, unlike the phone's modal message box.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("[" + caption + "] " + messageBoxText);
            if (button == MessageBoxButton.OK)
                return MessageBoxResult.OK;
            Console.WriteLine("(ok / cancel)");
            string answer = Console.In.ReadLine();
            return answer != null && answer.Trim().Equals("ok", StringComparison.OrdinalIgnoreCase) ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
    }
}

namespace System.Windows.Ink
{
    // Declares the namespace that the app's files import; nothing in it is used.
    internal static class NamespaceDeclaration { }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}
