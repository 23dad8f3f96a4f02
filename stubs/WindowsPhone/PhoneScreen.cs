// Host side of the phone stand-in (no phone API): starts an app as the phone does, touches it as a
// user does (tap by shown text, hold a list item, type, Enter, Back) and shows the page as text.
// The start command (stubs/PhoneHost) and the tests both use it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    public class PhoneScreen
    {
        private ContextMenu openMenu;
        private readonly FrameworkElement shown;

        private PhoneScreen(Application app, FrameworkElement shown = null)
        {
            App = app;
            Frame = app.RootVisual as PhoneApplicationFrame;
            this.shown = shown;
        }

        public Application App { get; }
        public PhoneApplicationFrame Frame { get; }
        public PhoneApplicationPage Page => Frame?.Content as PhoneApplicationPage;

        /// <summary>What the screen shows: the current page, or a control shown by itself.</summary>
        public FrameworkElement Root => shown ?? Page;
        public bool Closed { get; private set; }

        /// <summary>Creates the app, raises Launching and navigates to the start page of Properties/WMAppManifest.xml.</summary>
        public static PhoneScreen Launch(Func<Application> createApp)
        {
            var screen = new PhoneScreen(createApp());
            PhoneApplicationService.Current?.RaiseLaunching();
            using (var manifest = screen.App.GetType().Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"))
            {
                string startPage = XDocument.Load(manifest).Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
                screen.Run(() => screen.Frame.Navigate(new Uri("/" + startPage, UriKind.Relative)));
            }
            return screen;
        }

        /// <summary>Shows a control by itself, as a library's host app would, and raises its Loaded.</summary>
        public static PhoneScreen Show(FrameworkElement control)
        {
            var screen = new PhoneScreen(Application.Current ?? new Application(), control);
            screen.Run(control.RaiseLoaded);
            return screen;
        }

        /// <summary>Runs the dispatcher for that long.</summary>
        public void Wait(double seconds) => Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(seconds));

        /// <summary>Runs the dispatcher until the condition holds (checked between actions) or the time is up.</summary>
        public bool WaitUntil(Func<bool> condition, double seconds)
        {
            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(seconds), condition);
            return condition();
        }

        public void Tap(string text)
        {
            if (openMenu != null)
            {
                var menu = openMenu;
                openMenu = null;
                var item = menu.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Header, text));
                if (item != null)
                {
                    Run(item.RaiseClick);
                    return;
                }
            }
            foreach (var pivot in Visible(Root).OfType<Pivot>())
            {
                var header = pivot.Items.OfType<PivotItem>().FirstOrDefault(p => Equals(p.Header, text));
                if (header != null)
                {
                    // Choosing a pivot header only sets SelectedIndex, so no selection event is
                    // raised, unlike tapping a header on the phone.
                    pivot.SelectedIndex = pivot.Items.IndexOf(header);
                    return;
                }
            }
            FrameworkElement target = FindShown(text, exact: true) ?? FindShown(text, exact: false);
            if (target != null)
            {
                Run(() => TapElement(target));
                return;
            }
            var button = (Page?.ApplicationBar?.Buttons.OfType<ApplicationBarIconButton>() ?? Enumerable.Empty<ApplicationBarIconButton>())
                .FirstOrDefault(b => b.Text == text);
            if (button == null)
                throw new InvalidOperationException("Nothing on the page shows \"" + text + "\"");
            Run(button.RaiseClick);
        }

        /// <summary>Taps the spot where the control is: the topmost element there gets the touch.</summary>
        public void Tap(FrameworkElement control)
        {
            FrameworkElement target = Visible(control).Last();
            Run(() => TapElement(target));
        }

        /// <summary>Holds a list item to open its context menu.</summary>
        public void Hold(string text)
        {
            FrameworkElement element = FindShown(text, exact: true) ?? FindShown(text, exact: false);
            for (; element != null; element = element.Parent)
            {
                openMenu = ContextMenuService.GetContextMenu(element);
                if (openMenu != null)
                    return;
            }
            throw new InvalidOperationException("Nothing on the page that shows \"" + text + "\" has a context menu");
        }

        /// <summary>
        /// The text is set in one step, and no key events are raised, unlike typing on the phone's
        /// keyboard.
        /// </summary>
        public void Type(string name, string text) => TextBoxNamed(name).Text = text;

        public void Enter(string name)
        {
            var textBox = TextBoxNamed(name);
            Run(() => textBox.RaiseKeyDown(Key.Enter));
        }

        /// <summary>Back closes an open menu, goes back a page, or on the first page closes the app.</summary>
        public void Back()
        {
            if (openMenu != null)
                openMenu = null;
            else if (Frame.CanGoBack)
                Run(Frame.GoBack);
            else
                Close();
        }

        /// <summary>The user leaves the app (Start button): its page is left and Deactivated is raised;
        /// the stand-in does not bring it back.</summary>
        public void Deactivate()
        {
            Closed = true;
            Run(Frame.Leave);
            Run(() => PhoneApplicationService.Current?.RaiseDeactivated());
        }

        /// <summary>The app closes: its page is left and Closing is raised.</summary>
        public void Close()
        {
            if (Closed)
                return;
            Closed = true;
            Run(Frame.Leave);
            Run(() => PhoneApplicationService.Current?.RaiseClosing());
        }

        /// <summary>The page as text: texts of visible elements, the selected pivot item only, a web browser's
        /// address, an image's source, the ad in view, the open menu and the application bar.</summary>
        public string Text
        {
            get
            {
                if (Root == null)
                    return "(the app is closed)";
                var sb = new StringBuilder("== " + Root.GetType().Name + " ==\n");
                Write(Root, sb);
                if (openMenu != null)
                    sb.AppendLine("-- menu: " + string.Join(" ", openMenu.Items.OfType<MenuItem>().Select(m => "[" + m.Header + "]")));
                var buttons = Page?.ApplicationBar?.Buttons.OfType<ApplicationBarIconButton>().ToList();
                if (buttons != null && buttons.Count > 0)
                    sb.AppendLine("-- app bar: " + string.Join(" ", buttons.Select(b => "[" + b.Text + "]")));
                return sb.ToString();
            }
        }

        private void Run(Action action) => Deployment.Current.Dispatcher.Execute(action);

        private TextBox TextBoxNamed(string name)
        {
            return Root.FindName(name) as TextBox ?? throw new InvalidOperationException("No text box named " + name);
        }

        private static void TapElement(FrameworkElement target)
        {
            var path = new List<FrameworkElement>();
            for (FrameworkElement e = target; e != null; e = e.Parent)
                path.Add(e);
            path.ForEach(e => e.RaiseMouseLeftButtonDown(target));
            path.ForEach(e => e.RaiseMouseLeftButtonUp(target));
            if (target is ButtonBase button)
            {
                button.RaiseClick();
                return;
            }
            var container = path.FirstOrDefault(e => e.Parent is ListBox);
            if (container != null)
                ((ListBox)container.Parent).SelectedItem = container.DataContext;
        }

        private FrameworkElement FindShown(string text, bool exact)
        {
            return Visible(Root).FirstOrDefault(e =>
            {
                string shown = e is TextBlock t ? t.Text : e is ButtonBase b && b.IsEnabled ? b.Content as string : null;
                return shown != null && (exact ? shown.Trim() == text : shown.Contains(text));
            });
        }

        private static IEnumerable<FrameworkElement> Visible(FrameworkElement element)
        {
            if (element == null || element.Visibility == Visibility.Collapsed)
                yield break;
            yield return element;
            IEnumerable<FrameworkElement> children = element is Pivot pivot
                ? pivot.Items.OfType<FrameworkElement>().Skip(pivot.SelectedIndex).Take(1)
                : element.LogicalChildren;
            foreach (FrameworkElement child in children.ToList())
                foreach (FrameworkElement e in Visible(child))
                    yield return e;
        }

        private static void Write(FrameworkElement element, StringBuilder sb)
        {
            foreach (FrameworkElement e in Visible(element))
            {
                if (e.Parent is ListBox)
                {
                    sb.AppendLine(string.Join("  ", Visible(e).Select(Shown).Where(s => s != null)));
                    continue;
                }
                if (IsInsideListItem(e))
                    continue;
                string shown = Shown(e);
                if (e is Pivot pivot)
                    shown = pivot.Title + "\n" + string.Join(" | ", pivot.Items.OfType<PivotItem>().Select((p, i) => i == pivot.SelectedIndex ? "<" + p.Header + ">" : p.Header));
                if (shown != null)
                    sb.AppendLine(shown);
            }
        }

        private static bool IsInsideListItem(FrameworkElement e)
        {
            for (FrameworkElement p = e; p != null; p = p.Parent)
                if (p.Parent is ListBox && p != e)
                    return true;
            return false;
        }

        private static string Shown(FrameworkElement e)
        {
            switch (e)
            {
                case TextBlock t:
                    return string.IsNullOrEmpty(t.Text) ? null : t.Foreground == null ? t.Text : t.Text + " (" + t.Foreground + ")";
                case TextBox box:
                    return "[" + box.Name + ": " + box.Text + "]";
                case ButtonBase b:
                    return "[" + b.Content + "]" + (b.IsEnabled ? "" : " (disabled)");
                case ProgressBar bar:
                    return bar.IsIndeterminate ? "[progress ...]" : null;
                case WebBrowser web:
                    return web.Source != null ? "[web: " + web.Source + "]"
                        : web.Html != null ? "[web page: " + Regex.Replace(web.Html, @"\s+", " ").Trim() + "]" : null;
                case ImageTools.Controls.AnimatedImage image:
                    return "[image: " + image.Source?.UriSource + "]";
                case Microsoft.Advertising.Mobile.UI.AdControl ms:
                    return "[ad: Microsoft Advertising " + ms.AdUnitId + "]";
                case MobFox.Ads.AdControl mobFox:
                    return mobFox.Margin.Top == 0 ? "[ad: MobFox " + mobFox.PublisherID + "]" : null;
                case Google.AdMob.Ads.WindowsPhone7.WPF.BannerAd adMob:
                    return adMob.Margin.Top == 0 ? "[ad: AdMob " + adMob.AdUnitID + "]" : null;
                default:
                    return null;
            }
        }
    }
}
