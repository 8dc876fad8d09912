// Stand-in for Fluent.Ribbon's ribbon controls (Fluent): plain WPF controls with the members the
// program uses. Ribbon is a TabControl over its Tabs; a RibbonTabItem is a TabItem whose content
// is its Groups side by side; a RibbonGroupBox is a GroupBox laying out its Items side by side;
// Button is a WPF Button showing Icon above Header. They take WPF's default look.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Fluent
{
    /// <summary>
    /// Shows a header row of its Tabs and the selected tab's groups. A tab added with IsSelected
    /// set becomes the selected one (TabControl's own behaviour).
    /// </summary>
    [ContentProperty(nameof(Tabs))]
    public class Ribbon : TabControl
    {
        public Ribbon()
        {
            Tabs = new ObservableCollection<RibbonTabItem>();
            ItemsSource = Tabs;
        }

        public ObservableCollection<RibbonTabItem> Tabs { get; }
    }

    /// <summary>A ribbon tab: Header, IsSelected (from TabItem) and the Groups it shows.</summary>
    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        public RibbonTabItem()
        {
            Groups = new ObservableCollection<RibbonGroupBox>();
            ItemsControl groupsView = new ItemsControl { ItemsSource = Groups, ItemsPanel = HorizontalPanel() };
            Content = groupsView;
        }

        public ObservableCollection<RibbonGroupBox> Groups { get; }

        private static ItemsPanelTemplate HorizontalPanel()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return new ItemsPanelTemplate(panel);
        }
    }

    /// <summary>A titled group of ribbon controls (Header from GroupBox).</summary>
    [ContentProperty(nameof(Items))]
    public class RibbonGroupBox : GroupBox
    {
        public RibbonGroupBox()
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            Items = panel.Children;
            Content = panel;
        }

        public UIElementCollection Items { get; }
    }

    /// <summary>A ribbon button: Icon above Header; Command and the rest come from WPF's Button.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            nameof(Header), typeof(object), typeof(Button), new PropertyMetadata(null));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(ImageSource), typeof(Button), new PropertyMetadata(null));

        public Button()
        {
            Image icon = new Image { MaxWidth = 32, MaxHeight = 32 };
            icon.SetBinding(Image.SourceProperty, new Binding(nameof(Icon)) { Source = this });
            ContentPresenter header = new ContentPresenter { HorizontalAlignment = HorizontalAlignment.Center };
            header.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Header)) { Source = this });
            Content = new StackPanel { Children = { icon, header } };
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
