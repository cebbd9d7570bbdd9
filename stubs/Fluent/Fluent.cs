// Stand-in for the Fluent ribbon library (Fluent.dll; not served by any package registry). Only the
// controls the main menu window (part 014) names: a ribbon window, the ribbon with its tabs, groups,
// buttons and drop-down menus, built on the plain WPF controls they behave like.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Fluent
{
    /// <summary>Window that holds a ribbon.</summary>
    public class RibbonWindow : Window
    {
    }

    /// <summary>The ribbon: its tabs (content), tool bar items and backstage items.</summary>
    [ContentProperty("Tabs")]
    public class Ribbon : TabControl
    {
        private readonly ObservableCollection<RibbonTabItem> tabs = new ObservableCollection<RibbonTabItem>();
        private readonly ObservableCollection<UIElement> toolBarItems = new ObservableCollection<UIElement>();
        private readonly ObservableCollection<UIElement> backstageItems = new ObservableCollection<UIElement>();

        public Ribbon()
        {
            ItemsSource = tabs;
            SelectionChanged += (s, e) => { if (SelectedTabChanged != null) SelectedTabChanged(this, e); };
        }

        public ObservableCollection<RibbonTabItem> Tabs { get { return tabs; } }
        public ObservableCollection<UIElement> ToolBarItems { get { return toolBarItems; } }
        public ObservableCollection<UIElement> BackstageItems { get { return backstageItems; } }

        /// <summary>True when only the tab headers are shown.</summary>
        public bool IsMinimized { get; set; }

        public event SelectionChangedEventHandler SelectedTabChanged;
    }

    /// <summary>A ribbon tab: its groups are its content.</summary>
    [ContentProperty("Groups")]
    public class RibbonTabItem : TabItem
    {
        private readonly ObservableCollection<RibbonGroupBox> groups = new ObservableCollection<RibbonGroupBox>();

        public RibbonTabItem()
        {
            StackPanel painel = new StackPanel { Orientation = Orientation.Horizontal };
            groups.CollectionChanged += (s, e) =>
            {
                painel.Children.Clear();
                foreach (RibbonGroupBox grupo in groups)
                    painel.Children.Add(grupo);
            };
            Content = painel;
        }

        public ObservableCollection<RibbonGroupBox> Groups { get { return groups; } }
    }

    /// <summary>A titled group of ribbon buttons.</summary>
    public class RibbonGroupBox : HeaderedItemsControl
    {
    }

    /// <summary>Ribbon button; Text is its caption.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public string Text
        {
            get { return Content as string; }
            set { Content = value; }
        }
    }

    /// <summary>Button that opens a menu with its items.</summary>
    public class DropDownButton : System.Windows.Controls.MenuItem
    {
        public string Text
        {
            get { return Header as string; }
            set { Header = value; }
        }
    }

    /// <summary>Item of a drop-down menu.</summary>
    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }
}
