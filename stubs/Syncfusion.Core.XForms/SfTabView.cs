// Stand-in for the Syncfusion SfTabView control: holds tab items and shows the selected item's content (no header drawing).
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.TabView
{
    public enum TabDisplayMode
    {
        Text,
        NoHeader
    }

    public class SelectionIndicatorSettings
    {
        public Color Color { get; set; }
    }

    public class SfTabItem
    {
        public string Title { get; set; }

        public Color TitleFontColor { get; set; }

        public Color SelectionColor { get; set; }

        public View Content { get; set; }
    }

    public class SfTabView : ContentView
    {
        public static readonly BindableProperty VisibleHeaderCountProperty =
            BindableProperty.Create(nameof(VisibleHeaderCount), typeof(int), typeof(SfTabView), 0);

        public static readonly BindableProperty EnableSwipingProperty =
            BindableProperty.Create(nameof(EnableSwiping), typeof(bool), typeof(SfTabView), true);

        public static readonly BindableProperty DisplayModeProperty =
            BindableProperty.Create(nameof(DisplayMode), typeof(TabDisplayMode), typeof(SfTabView), TabDisplayMode.Text);

        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfTabView), 0,
                propertyChanged: (bindable, oldValue, newValue) => ((SfTabView)bindable).ShowSelected());

        public SfTabView()
        {
            Items.CollectionChanged += (sender, e) => ShowSelected();
        }

        public ObservableCollection<SfTabItem> Items { get; } = new ObservableCollection<SfTabItem>();

        public SelectionIndicatorSettings SelectionIndicatorSettings { get; set; }

        public int VisibleHeaderCount
        {
            get => (int)GetValue(VisibleHeaderCountProperty);
            set => SetValue(VisibleHeaderCountProperty, value);
        }

        public bool EnableSwiping
        {
            get => (bool)GetValue(EnableSwipingProperty);
            set => SetValue(EnableSwipingProperty, value);
        }

        public TabDisplayMode DisplayMode
        {
            get => (TabDisplayMode)GetValue(DisplayModeProperty);
            set => SetValue(DisplayModeProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        /// <summary>
        /// Only the shown content changes here; no SelectionChanged event is raised, unlike
        /// Syncfusion's SfTabView, which raises one when the selected tab changes.
        /// </summary>
        private void ShowSelected()
        {
            var content = SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex].Content : null;
            if (Content != content)
                Content = content;
        }
    }
}
