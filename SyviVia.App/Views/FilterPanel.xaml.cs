/*
 * A WPF panel that holds one FilterState as a working copy and lets the user edit it through three
 * drop-down pop-ups (tags, contact statuses, last-used period), a favorites toggle and removable
 * chips. Each pop-up is built fresh from the current state when its button is clicked, and its
 * controls write straight into the working copy. Every user edit goes through OnFilterChanged,
 * which redraws the chip row and then raises FilterChanged with a clone. Initialize supplies the
 * tag list and last-used presets; SetFilter replaces the state from outside without raising the
 * event itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SyviVia.Core.Filters;
using SyviVia.Core.Settings;

namespace SyviVia.App.Views
{
    public partial class FilterPanel : UserControl
    {
        /// <summary>
        /// Working copy mutated in place by every pop-up and chip; outside code only ever receives
        /// clones of it, via CurrentFilter or FilterChanged.
        /// </summary>
        private FilterState _currentFilter = new();
        /// <summary>
        /// Tag names offered as checkboxes in the tags pop-up; it is read only when the pop-up
        /// opens, so a new list from UpdateAvailableTags shows up on the next open, not in one
        /// already open.
        /// </summary>
        private IReadOnlyList<string> _availableTags = Array.Empty<string>();
        /// <summary>
        /// Day counts offered in the last-used pop-up, one radio button per entry; Initialize
        /// replaces these defaults with the list from the settings.
        /// </summary>
        private List<int> _lastUsedPresets = new() { 7, 30, 90 };
        
        /// <summary>
        /// Raised after each user edit with a clone of the working copy; SetFilter does not raise
        /// it itself.
        /// </summary>
        public event EventHandler<FilterState>? FilterChanged;

        /// <summary>
        /// Each read builds a new clone, so changes made to the returned object never reach the
        /// panel.
        /// </summary>
        public FilterState CurrentFilter => _currentFilter.Clone();

        public FilterPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialiser filterpanelet med tilgjengelige tagger og innstillinger
        /// </summary>
        public void Initialize(IReadOnlyList<string> availableTags, Func<FilterSettings> getSettings)
        {
            _availableTags = availableTags;
            _getSettings = getSettings;
            
            // The settings delegate is called once here; the presets it returns are used by every
            // later last-used pop-up.
            var settings = getSettings();
            _lastUsedPresets = settings.LastUsed.PresetsDays;
            
            // Draws chips for whatever filter is already held.
            UpdateActiveFiltersDisplay();
        }

        private Func<FilterSettings>? _getSettings;

        /// <summary>
        /// Oppdater tilgjengelige tagger
        /// </summary>
        public void UpdateAvailableTags(IReadOnlyList<string> tags)
        {
            _availableTags = tags;
        }

        /// <summary>
        /// Sett filterstate programmatisk
        /// </summary>
        public void SetFilter(FilterState filter)
        {
            // Cloning keeps the caller's object apart from the working copy; null resets to an
            // empty filter.
            _currentFilter = filter?.Clone() ?? new FilterState();
            // Favorites gets no chip, so the toggle is set directly to match the new state.
            FavoritesToggle.IsChecked = _currentFilter.FavoritesOnly;
            UpdateActiveFiltersDisplay();
        }

        /// <summary>
        /// Each click builds a new pop-up from the current state; with StaysOpen false it closes on
        /// a click outside it. Edits apply at once, with no confirm step.
        /// </summary>
        private void TagsFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var popup = new Popup
            {
                PlacementTarget = TagsFilterButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };

            var panel = new StackPanel
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 66)),
                MinWidth = 150
            };

            // Match mode
            var matchModePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 8, 8, 4) };
            // IsChecked is set before the Checked handlers are attached, so building the pop-up
            // raises no change. Both radios share one parent panel, so WPF treats them as one
            // group and checking one unchecks the other.
            var allRadio = new RadioButton { Content = "Alle", IsChecked = _currentFilter.TagsMatchMode == TagMatchMode.All, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 8, 0) };
            var anyRadio = new RadioButton { Content = "Noen", IsChecked = _currentFilter.TagsMatchMode == TagMatchMode.Any, Foreground = System.Windows.Media.Brushes.White };
            
            allRadio.Checked += (s, ev) => { _currentFilter.TagsMatchMode = TagMatchMode.All; OnFilterChanged(); };
            anyRadio.Checked += (s, ev) => { _currentFilter.TagsMatchMode = TagMatchMode.Any; OnFilterChanged(); };
            
            matchModePanel.Children.Add(allRadio);
            matchModePanel.Children.Add(anyRadio);
            panel.Children.Add(matchModePanel);

            // Tag checkboxes
            foreach (var tag in _availableTags)
            {
                var checkbox = new CheckBox
                {
                    Content = tag,
                    IsChecked = _currentFilter.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase),
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(8, 2, 8, 2)
                };

                // The case-insensitive guard stops a second entry, and a needless event, when the
                // filter already holds the tag in other casing.
                checkbox.Checked += (s, ev) =>
                {
                    if (!_currentFilter.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    {
                        _currentFilter.Tags.Add(tag);
                        OnFilterChanged();
                    }
                };

                checkbox.Unchecked += (s, ev) =>
                {
                    // RemoveAll drops every casing of the tag, so unchecking "work" also removes a
                    // stored "Work".
                    _currentFilter.Tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
                    OnFilterChanged();
                };

                panel.Children.Add(checkbox);
            }

            // With no tags the pop-up would hold only the match-mode radios, so a placeholder line
            // is added.
            if (_availableTags.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Ingen tagger",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136)),
                    Margin = new Thickness(8),
                    FontStyle = FontStyles.Italic
                });
            }

            popup.Child = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 66)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = panel
            };

            popup.IsOpen = true;
        }

        private void StatusFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var popup = new Popup
            {
                PlacementTarget = StatusFilterButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };

            var panel = new StackPanel
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 66)),
                MinWidth = 120
            };

            // One checkbox per value of the status enum, in declaration order.
            foreach (SyviVia.Core.Domain.ContactStatus status in Enum.GetValues(typeof(SyviVia.Core.Domain.ContactStatus)))
            {
                var checkbox = new CheckBox
                {
                    Content = status.ToString(),
                    IsChecked = _currentFilter.Statuses.Contains(status),
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(8, 4, 8, 4)
                };

                checkbox.Checked += (s, ev) =>
                {
                    // Same duplicate guard as for tags; a status already in the list raises no
                    // event.
                    if (!_currentFilter.Statuses.Contains(status))
                    {
                        _currentFilter.Statuses.Add(status);
                        OnFilterChanged();
                    }
                };

                checkbox.Unchecked += (s, ev) =>
                {
                    _currentFilter.Statuses.Remove(status);
                    OnFilterChanged();
                };

                panel.Children.Add(checkbox);
            }

            popup.Child = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 66)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = panel
            };

            popup.IsOpen = true;
        }

        private void LastUsedFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var popup = new Popup
            {
                PlacementTarget = LastUsedFilterButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false
            };

            var panel = new StackPanel
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 66)),
                MinWidth = 120
            };

            // "Alle" option
            var allRadio = new RadioButton
            {
                Content = "Alle",
                IsChecked = _currentFilter.LastUsedWithinDays == null,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(8, 4, 8, 4)
            };
            // Null means no time limit.
            allRadio.Checked += (s, ev) => { _currentFilter.LastUsedWithinDays = null; OnFilterChanged(); };
            panel.Children.Add(allRadio);

            // Preset options
            foreach (var days in _lastUsedPresets)
            {
                // Each radio captures its own days value. With presets 7, 30, 90 the pop-up shows
                // "Alle" and three more, and choosing "Siste 30 dager" sets 30. If the filter
                // holds a value outside the presets, such as 14, no radio starts checked. All
                // radios share one parent panel, so only one can be checked.
                var radio = new RadioButton
                {
                    Content = $"Siste {days} dager",
                    IsChecked = _currentFilter.LastUsedWithinDays == days,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(8, 4, 8, 4)
                };

                radio.Checked += (s, ev) => { _currentFilter.LastUsedWithinDays = days; OnFilterChanged(); };
                panel.Children.Add(radio);
            }

            popup.Child = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 62, 66)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = panel
            };

            popup.IsOpen = true;
        }

        private void FavoritesToggle_Checked(object sender, RoutedEventArgs e)
        {
            _currentFilter.FavoritesOnly = true;
            OnFilterChanged();
        }

        private void FavoritesToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _currentFilter.FavoritesOnly = false;
            OnFilterChanged();
        }

        private void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear resets the working copy, but the toggle is a control and not rebuilt from
            // state, so it is unchecked here as well.
            _currentFilter.Clear();
            FavoritesToggle.IsChecked = false;
            OnFilterChanged();
        }

        /// <summary>
        /// Chips are redrawn before listeners run, and listeners get a clone, so they cannot alter
        /// the working copy.
        /// </summary>
        private void OnFilterChanged()
        {
            UpdateActiveFiltersDisplay();
            FilterChanged?.Invoke(this, _currentFilter.Clone());
        }

        private void UpdateActiveFiltersDisplay()
        {
            // The chip row is rebuilt from scratch on each call. For example, Tags ["a"] and
            // LastUsedWithinDays 30 give two chips, "🏷️ a" and "🕐 30d"; favorites is never shown
            // as a chip.
            ActiveFiltersPanel.Children.Clear();

            // Vis tag-filtere
            foreach (var tag in _currentFilter.Tags)
            {
                ActiveFiltersPanel.Children.Add(CreateFilterChip($"🏷️ {tag}", () =>
                {
                    // The loop has already finished when the chip is clicked, so changing the list
                    // here is fine; OnFilterChanged then rebuilds the row without this chip.
                    _currentFilter.Tags.Remove(tag);
                    OnFilterChanged();
                }));
            }

            // Vis status-filtere
            foreach (var status in _currentFilter.Statuses)
            {
                ActiveFiltersPanel.Children.Add(CreateFilterChip($"📊 {status}", () =>
                {
                    _currentFilter.Statuses.Remove(status);
                    OnFilterChanged();
                }));
            }

            // Vis last used filter
            if (_currentFilter.LastUsedWithinDays.HasValue)
            {
                ActiveFiltersPanel.Children.Add(CreateFilterChip($"🕐 {_currentFilter.LastUsedWithinDays.Value}d", () =>
                {
                    _currentFilter.LastUsedWithinDays = null;
                    OnFilterChanged();
                }));
            }

            // Vis/skjul clear filters button
            ClearFiltersButton.Visibility = _currentFilter.HasActiveFilters 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a rounded chip holding the label and a "×" button that calls onRemove.
        /// </summary>
        private UIElement CreateFilterChip(string text, Action onRemove)
        {
            var chip = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 99, 156)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 4, 2),
                Margin = new Thickness(0, 0, 4, 0)
            };

            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            });

            var removeButton = new Button
            {
                Content = "×",
                Foreground = System.Windows.Media.Brushes.White,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0, 2, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 12
            };
            // onRemove changes the state and calls OnFilterChanged, which throws this chip away
            // and draws a new row.
            removeButton.Click += (s, e) => onRemove();
            stack.Children.Add(removeButton);

            chip.Child = stack;
            return chip;
        }
    }
}
