// Stand-in for the Syncfusion SfComboBox control: offers its DataSource filtered by the typed Text and reports the chosen items (no drawing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public class SfComboBox : View
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(SfComboBox), string.Empty, BindingMode.TwoWay);

        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfComboBox));

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay,
                propertyChanged: (bindable, oldValue, newValue) =>
                    ((SfComboBox)bindable).SelectionChanged?.Invoke(bindable, new SelectionChangedEventArgs(newValue)));

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public event EventHandler<FocusChangedEventArgs> FocusChanged;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IEnumerable DataSource
        {
            get => (IEnumerable)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        /// <summary>
        /// The chosen item; in Token mode a list of the chosen items.
        /// </summary>
        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string DisplayMemberPath { get; set; }

        public bool AllowFiltering { get; set; }

        public bool IsEditableMode { get; set; }

        public MultiSelectMode MultiSelectMode { get; set; }

        public TokensWrapMode TokensWrapMode { get; set; }

        public SuggestionMode SuggestionMode { get; set; }

        public bool IsSelectedItemsVisibleInDropDown { get; set; } = true;

        public bool EnableAutoSize { get; set; }

        public bool ShowBorder { get; set; }

        public bool ShowClearButton { get; set; }

        public Color BorderColor { get; set; }

        public Color TextColor { get; set; }

        public string FontFamily { get; set; }

        public string Watermark { get; set; }

        public Color WatermarkColor { get; set; }

        public double DropDownItemHeight { get; set; }

        public double MaximumDropDownHeight { get; set; }

        public double DropDownCornerRadius { get; set; }

        public DropDownButtonSettings DropDownButtonSettings { get; set; }

        public TokenSettings TokenSettings { get; set; }

        /// <summary>
        /// The items the drop-down offers: the DataSource, filtered by Text when AllowFiltering is on,
        /// less the chosen ones when IsSelectedItemsVisibleInDropDown is off.
        /// </summary>
        public IReadOnlyList<object> FilteredItems
        {
            get
            {
                var items = DataSource?.Cast<object>() ?? Enumerable.Empty<object>();
                if (AllowFiltering && !string.IsNullOrEmpty(Text))
                    items = items.Where(item => (GetDisplayText(item) ?? string.Empty).IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!IsSelectedItemsVisibleInDropDown)
                {
                    var chosen = ChosenItems();
                    items = items.Where(item => !chosen.Contains(item));
                }
                return items.ToList();
            }
        }

        private string GetDisplayText(object item)
        {
            if (item == null || string.IsNullOrEmpty(DisplayMemberPath))
                return item?.ToString();
            return item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item)?.ToString();
        }

        /// <summary>
        /// Chooses an item as the user does from the drop-down; in Token mode it is added to the tokens.
        /// </summary>
        public void SelectItem(object item)
        {
            if (MultiSelectMode != MultiSelectMode.Token)
            {
                SelectedItem = item;
                return;
            }
            var tokens = ChosenItems();
            if (!tokens.Contains(item))
                SelectedItem = tokens.Concat(new[] { item }).ToList();
        }

        /// <summary>
        /// Called by a host renderer when the platform control gains or loses focus.
        /// </summary>
        public void RaiseFocusChanged(bool hasFocus)
        {
            FocusChanged?.Invoke(this, new FocusChangedEventArgs(hasFocus));
        }

        private List<object> ChosenItems()
        {
            if (MultiSelectMode == MultiSelectMode.Token)
                return (SelectedItem as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            return SelectedItem == null ? new List<object>() : new List<object> { SelectedItem };
        }
    }
}
