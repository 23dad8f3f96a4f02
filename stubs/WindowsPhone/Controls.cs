// Stand-in for Silverlight's System.Windows.Controls and System.Windows.Shapes on Windows Phone 7:
// the controls the app's XAML and code use, with the members they use. No layout, no drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                if (content is FrameworkElement old && old.Parent == this)
                    old.Parent = null;
                content = value;
                if (content is FrameworkElement element)
                    element.Parent = this;
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { if (content is FrameworkElement element) yield return element; }
        }
    }

    public class UserControl : ContentControl { }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            if (item is FrameworkElement { Parent: not null })
                throw new InvalidOperationException("Element is already the child of another element.");
            base.InsertItem(index, item);
            if (item is FrameworkElement element)
                element.Parent = owner;
        }

        protected override void RemoveItem(int index)
        {
            if (this[index] is FrameworkElement element)
                element.Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var element in this.OfType<FrameworkElement>())
                element.Parent = null;
            base.ClearItems();
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }

        public UIElementCollection Children { get; }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Children.OfType<FrameworkElement>();
    }

    public class Grid : Panel { }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items.CollectionChanged += (s, e) =>
            {
                foreach (var item in e.NewItems.OfType<FrameworkElement>())
                    item.Parent = this;
            };
        }

        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();

        internal override IEnumerable<FrameworkElement> LogicalChildren => Items.OfType<FrameworkElement>();
    }

    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        /// <summary>
        /// Foreground is a string here, where Silverlight's TextBlock.Foreground is a Brush.
        /// </summary>
        public string Foreground { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
        public event KeyEventHandler KeyDown;

        internal void RaiseKeyDown(Key key) => KeyDown?.Invoke(this, new KeyEventArgs { Key = key, OriginalSource = this });
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
    }

    public class Button : ButtonBase { }

    public class HyperlinkButton : ButtonBase { }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs { }

    /// <summary>Makes one element per item from ItemTemplate, with the item as its DataContext,
    /// and makes them again when an INotifyCollectionChanged source changes.</summary>
    public class ListBox : Control
    {
        private IEnumerable itemsSource;
        private object selectedItem;
        private readonly List<FrameworkElement> containers = new List<FrameworkElement>();

        public DataTemplate ItemTemplate { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= ItemsSource_CollectionChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += ItemsSource_CollectionChanged;
                // Every change of the source rebuilds all containers, and earlier containers lose
                // their DataContext and Parent; Silverlight's ListBox updates only the items that
                // changed.
                MakeContainers();
            }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (value == selectedItem)
                    return;
                selectedItem = value;
                // SelectionChanged is raised with empty arguments here, without the AddedItems and
                // RemovedItems that Silverlight fills in.
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { OriginalSource = this });
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => containers;

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => MakeContainers();

        private void MakeContainers()
        {
            foreach (FrameworkElement old in containers)
            {
                old.DataContext = null;
                old.Parent = null;
            }
            containers.Clear();
            if (itemsSource == null)
                return;
            foreach (object item in itemsSource)
            {
                // The template's root element is itself the container, with no ListBoxItem around
                // it as Silverlight's ListBox adds; with no template, the item's ToString() is
                // shown in a plain TextBlock.
                FrameworkElement container = ItemTemplate?.LoadContent() as FrameworkElement ?? new TextBlock { Text = item?.ToString() };
                container.DataContext = item;
                container.Parent = this;
                containers.Add(container);
            }
        }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement { }
}
