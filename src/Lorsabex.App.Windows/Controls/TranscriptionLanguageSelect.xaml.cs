/*
 * A WPF control for picking one transcription language from a list the caller supplies, through a
 * trigger button and a searchable popup list. Dependency properties bring in the options, the
 * selected value, the favorite codes and the commands. Changes to these properties raise
 * PropertyChanged for the derived display properties and rebuild FilteredItems through
 * RefreshFilteredItems. RefreshFilteredItems filters by the search text, groups rows into
 * favorites, auto-detect and the remaining options under headers, and resets the highlighted row.
 * Key and mouse handlers move that highlight over non-header rows and commit it through
 * SelectLanguage, which writes SelectedLanguage and then runs SelectionChangedCommand.
 */
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Asr.Languages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls
{
    /// <summary>
    /// Reusable transcription-language selector. Callers own persistence, active-state and provider behavior through
    /// supplied options, selected value and commands; this control only presents the interaction.
    /// </summary>
    public partial class TranscriptionLanguageSelect : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Changing Variant re-runs UpdateVisualState, which resizes and restyles the trigger
        /// elements in code for the full or compact layout.
        /// </summary>
        public static readonly DependencyProperty VariantProperty = DependencyProperty.Register(
            nameof(Variant),
            typeof(TranscriptionLanguageSelectVariant),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata(TranscriptionLanguageSelectVariant.Full, OnVisualStateChanged));

        /// <summary>
        /// Only assigning a new collection runs the callback, because nothing here subscribes to
        /// collection changes. Each element is cast to TranscriptionLanguageOption when read, so an
        /// element of another type throws during GetOptions.
        /// </summary>
        public static readonly DependencyProperty OptionsProperty = DependencyProperty.Register(
            nameof(Options),
            typeof(IEnumerable),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata(null, OnOptionsChanged));

        /// <summary>
        /// No code in this class reads QuickChoices. Clicks on its buttons come back through
        /// QuickChoiceButton_Click, which reads the option from the sender's DataContext.
        /// </summary>
        public static readonly DependencyProperty QuickChoicesProperty = DependencyProperty.Register(
            nameof(QuickChoices),
            typeof(IEnumerable),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata(null));

        /// <summary>
        /// The two-way default lets the assignment in SelectLanguage reach a bound source without
        /// the caller setting the binding mode.
        /// </summary>
        public static readonly DependencyProperty SelectedLanguageProperty = DependencyProperty.Register(
            nameof(SelectedLanguage),
            typeof(TranscriptionLanguageOption),
            typeof(TranscriptionLanguageSelect),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedLanguageChanged));

        /// <summary>
        /// Entries are matched in IsFavorite by normalized code, ignoring case, so duplicates and
        /// case variants still count as a single favorite.
        /// </summary>
        public static readonly DependencyProperty FavoriteCodesProperty = DependencyProperty.Register(
            nameof(FavoriteCodes),
            typeof(IEnumerable),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata(null, OnFavoriteCodesChanged));

        /// <summary>
        /// The command receives the TranscriptionLanguageOption. The control never edits
        /// FavoriteCodes itself, so stars change only when the caller updates FavoriteCodes.
        /// </summary>
        public static readonly DependencyProperty ToggleFavoriteCommandProperty = DependencyProperty.Register(
            nameof(ToggleFavoriteCommand),
            typeof(ICommand),
            typeof(TranscriptionLanguageSelect));

        /// <summary>
        /// The command receives a TranscriptionLanguageSelection built from SelectionContext and
        /// the option, and it runs after SelectedLanguage has already been assigned.
        /// </summary>
        public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register(
            nameof(SelectionChangedCommand),
            typeof(ICommand),
            typeof(TranscriptionLanguageSelect));

        // Generic tag echoed back with SelectionChangedCommand, so the same control can serve several callers
        // while each caller keeps the behaviour it already owns.
        public static readonly DependencyProperty SelectionContextProperty = DependencyProperty.Register(
            nameof(SelectionContext),
            typeof(object),
            typeof(TranscriptionLanguageSelect));

        /// <summary>
        /// This flag is checked only in OpenPopup, so it blocks opening the popup but does not gate
        /// the quick-choice or favorite handlers.
        /// </summary>
        public static readonly DependencyProperty IsLanguageSelectionEnabledProperty = DependencyProperty.Register(
            nameof(IsLanguageSelectionEnabled),
            typeof(bool),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata(true));

        /// <summary>
        /// This property, EffectiveLanguageText and HelperText have no change callbacks, and no
        /// code in this class reads them.
        /// </summary>
        public static readonly DependencyProperty LanguageSettingTextProperty = DependencyProperty.Register(
            nameof(LanguageSettingText),
            typeof(string),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata("Auto-detect"));

        public static readonly DependencyProperty EffectiveLanguageTextProperty = DependencyProperty.Register(
            nameof(EffectiveLanguageText),
            typeof(string),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata("Auto-detect"));

        public static readonly DependencyProperty HelperTextProperty = DependencyProperty.Register(
            nameof(HelperText),
            typeof(string),
            typeof(TranscriptionLanguageSelect),
            new PropertyMetadata(string.Empty));

        public TranscriptionLanguageSelect()
        {
            // InitializeComponent has to run first, because both calls below write to named
            // elements.
            InitializeComponent();
            // Variant starts at its default, so no change callback fires. This explicit call
            // applies the full layout before any property is set.
            UpdateVisualState();
            RefreshFilteredItems();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// This instance is cleared and refilled but never replaced, so bindings to it stay
        /// attached and the property needs no change notification.
        /// </summary>
        public ObservableCollection<LanguageSelectorItem> FilteredItems { get; } = new ObservableCollection<LanguageSelectorItem>();

        public TranscriptionLanguageSelectVariant Variant
        {
            get => (TranscriptionLanguageSelectVariant)GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        public IEnumerable? Options
        {
            get => (IEnumerable?)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        public IEnumerable? QuickChoices
        {
            get => (IEnumerable?)GetValue(QuickChoicesProperty);
            set => SetValue(QuickChoicesProperty, value);
        }

        public TranscriptionLanguageOption? SelectedLanguage
        {
            get => (TranscriptionLanguageOption?)GetValue(SelectedLanguageProperty);
            set => SetValue(SelectedLanguageProperty, value);
        }

        public IEnumerable? FavoriteCodes
        {
            get => (IEnumerable?)GetValue(FavoriteCodesProperty);
            set => SetValue(FavoriteCodesProperty, value);
        }

        public ICommand? ToggleFavoriteCommand
        {
            get => (ICommand?)GetValue(ToggleFavoriteCommandProperty);
            set => SetValue(ToggleFavoriteCommandProperty, value);
        }

        public ICommand? SelectionChangedCommand
        {
            get => (ICommand?)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public object? SelectionContext
        {
            get => GetValue(SelectionContextProperty);
            set => SetValue(SelectionContextProperty, value);
        }

        public bool IsLanguageSelectionEnabled
        {
            get => (bool)GetValue(IsLanguageSelectionEnabledProperty);
            set => SetValue(IsLanguageSelectionEnabledProperty, value);
        }

        public string LanguageSettingText
        {
            get => (string)GetValue(LanguageSettingTextProperty);
            set => SetValue(LanguageSettingTextProperty, value);
        }

        public string EffectiveLanguageText
        {
            get => (string)GetValue(EffectiveLanguageTextProperty);
            set => SetValue(EffectiveLanguageTextProperty, value);
        }

        public string HelperText
        {
            get => (string)GetValue(HelperTextProperty);
            set => SetValue(HelperTextProperty, value);
        }

        /// <summary>
        /// A null selection is shown as "Auto-detect", the same text the other properties use by
        /// default.
        /// </summary>
        public string SelectedLanguageDisplayName => SelectedLanguage?.DisplayName ?? "Auto-detect";

        /// <summary>
        /// The value depends on both Variant and SelectedLanguage, so UpdateVisualState and
        /// OnSelectedLanguageChanged each raise its notification.
        /// </summary>
        public string SelectedLanguageTriggerText =>
            Variant == TranscriptionLanguageSelectVariant.Compact
                ? GetShortLabel(SelectedLanguage)
                : SelectedLanguageDisplayName;

        /// <summary>
        /// An auto-detect option gets no glyph. A null selection goes to GetLanguageGlyph with a
        /// null code.
        /// </summary>
        public string SelectedLanguageGlyph => (SelectedLanguage?.IsAutoDetect ?? false)
            ? string.Empty
            : GetLanguageGlyph(SelectedLanguage?.Code);

        public string SelectedLanguageFlagSource => GetFlagSource(SelectedLanguage?.Code);

        /// <summary>
        /// Notification for this value is raised only when the selection changes, so a new
        /// SelectionContext shows in the label only after the next selection change.
        /// </summary>
        public string AccessibleLabel => SelectionContext is DictationModelOption model
            ? $"Transcription language for {model.Model.DisplayName}: {SelectedLanguageDisplayName}"
            : $"Transcription language: {SelectedLanguageDisplayName}";

        /// <summary>
        /// The brush is looked up by resource key on every read. FindBrush returns gray if the key
        /// does not resolve to a Brush.
        /// </summary>
        public Brush SelectedFavoriteBrush => IsSelectedLanguageFavorite
            ? FindBrush("BrushAccent")
            : FindBrush("BrushTextSecondary");

        public string SelectedFavoriteToolTip
        {
            get
            {
                TranscriptionLanguageOption? selected = SelectedLanguage;
                if (selected == null)
                {
                    return "Select a language before adding it to quick choices";
                }

                return IsSelectedLanguageFavorite
                    ? $"Remove {selected.DisplayName} from quick choices"
                    : $"Add {selected.DisplayName} to quick choices";
            }
        }

        private bool IsSelectedLanguageFavorite
        {
            get
            {
                TranscriptionLanguageOption? selected = SelectedLanguage;
                return selected != null && IsFavorite(selected.Code);
            }
        }

        /// <summary>
        /// Row model for the popup list, either a header or an option row. All values are fixed at
        /// construction and a new row is built on each refresh, so IsSelected and IsFavorite hold
        /// the state at that moment.
        /// </summary>
        public sealed class LanguageSelectorItem
        {
            /// <summary>
            /// Header rows get an empty non-auto option, so the Option-derived properties still
            /// return values for them.
            /// </summary>
            private LanguageSelectorItem(string headerText)
            {
                HeaderText = headerText;
                Option = new TranscriptionLanguageOption(string.Empty, string.Empty, false);
                FavoriteBrush = Brushes.Transparent;
            }

            public LanguageSelectorItem(
                TranscriptionLanguageOption option,
                bool isSelected,
                bool isFavorite,
                string? flagSource,
                Brush favoriteBrush,
                Brush mutedBrush)
            {
                Option = option;
                IsSelected = isSelected;
                IsFavorite = isFavorite;
                FlagSource = flagSource;
                // The brush is chosen once here: the accent brush for a favorite and the muted
                // brush otherwise.
                FavoriteBrush = isFavorite ? favoriteBrush : mutedBrush;
            }

            public static LanguageSelectorItem CreateHeader(string text)
            {
                return new LanguageSelectorItem(text);
            }

            public string HeaderText { get; } = string.Empty;

            /// <summary>
            /// A row counts as a header only when its text is non-blank, so a header created with
            /// blank text behaves as an option row.
            /// </summary>
            public bool IsHeader => !string.IsNullOrWhiteSpace(HeaderText);

            public TranscriptionLanguageOption Option { get; }

            public bool IsSelected { get; }

            public bool IsFavorite { get; }

            public string DisplayName => Option.DisplayName;

            public string Code => Option.Code;

            public string CheckMark => IsSelected ? "✓" : string.Empty;

            public string? FlagSource { get; }

            public bool HasFlag => !string.IsNullOrWhiteSpace(FlagSource);

            public bool IsAutoDetect => Option.IsAutoDetect;

            public Brush FavoriteBrush { get; }

            public string FavoriteToolTip => IsFavorite
                ? $"Remove {Option.DisplayName} from quick choices"
                : $"Add {Option.DisplayName} to quick choices";
        }

        private static void OnVisualStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TranscriptionLanguageSelect)d).UpdateVisualState();
        }

        private static void OnOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // UpdateVisualState goes first because the compact chevron depends on how many options
            // there are.
            TranscriptionLanguageSelect control = (TranscriptionLanguageSelect)d;
            control.UpdateVisualState();
            control.RefreshFilteredItems();
        }

        private static void OnFavoriteCodesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TranscriptionLanguageSelect control = (TranscriptionLanguageSelect)d;
            // Both selected-language favorite values depend on FavoriteCodes, and the list is
            // rebuilt so each row's star brush and section placement update.
            control.OnPropertyChanged(nameof(SelectedFavoriteBrush));
            control.OnPropertyChanged(nameof(SelectedFavoriteToolTip));
            control.RefreshFilteredItems();
        }

        private static void OnSelectedLanguageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Every property derived from SelectedLanguage is raised here. The glyph visibility
            // and the list are then updated, so the check mark and the highlighted row move to the
            // new selection.
            TranscriptionLanguageSelect control = (TranscriptionLanguageSelect)d;
            control.OnPropertyChanged(nameof(SelectedLanguageDisplayName));
            control.OnPropertyChanged(nameof(SelectedLanguageTriggerText));
            control.OnPropertyChanged(nameof(SelectedLanguageGlyph));
            control.OnPropertyChanged(nameof(SelectedLanguageFlagSource));
            control.OnPropertyChanged(nameof(AccessibleLabel));
            control.OnPropertyChanged(nameof(SelectedFavoriteBrush));
            control.OnPropertyChanged(nameof(SelectedFavoriteToolTip));
            control.UpdateGlyphState();
            control.RefreshFilteredItems();
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The compact layout shows the chevron only when there is more than one option, while the
        /// full layout always shows it. For example, compact with a single option hides the
        /// chevron. Hidden, rather than Collapsed, keeps its space in the layout.
        /// </summary>
        private void UpdateVisualState()
        {
            bool compact = Variant == TranscriptionLanguageSelectVariant.Compact;
            bool hasMultipleOptions = GetOptions().Length > 1;
            bool showChevron = !compact || hasMultipleOptions;

            FullLabel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            FullDetailsPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            SelectedFavoriteButton.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            SelectedLabelText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            TriggerChevronIcon.Visibility = showChevron ? Visibility.Visible : Visibility.Hidden;
            TriggerContentGrid.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;

            TriggerButton.MinWidth = compact ? 44 : 220;
            // Setting NaN restores automatic width, so MinWidth sets the lower bound for the
            // trigger.
            TriggerButton.Width = double.NaN;
            TriggerButton.Height = compact ? 24 : 38;
            TriggerButton.Padding = compact ? new Thickness(0) : new Thickness(10, 0, 10, 0);
            TriggerButton.BorderThickness = compact ? new Thickness(0) : new Thickness(1);
            if (compact)
            {
                // Drop the surface/border chrome entirely: the badge renders alone in a 24x16 box.
                TriggerButton.Background = Brushes.Transparent;
                TriggerButton.BorderBrush = Brushes.Transparent;
                LanguageGlyphBadge.Background = Brushes.Transparent;
                LanguageGlyphBadge.BorderBrush = Brushes.Transparent;
            }
            else
            {
                // These resource references replace the Transparent local values set by an earlier
                // compact pass and follow changes to the referenced brushes.
                TriggerButton.SetResourceReference(Control.BackgroundProperty, "BrushSurface");
                TriggerButton.SetResourceReference(Control.BorderBrushProperty, "BrushStroke");
                LanguageGlyphBadge.SetResourceReference(Border.BackgroundProperty, "BrushSurfaceAlt");
                LanguageGlyphBadge.SetResourceReference(Border.BorderBrushProperty, "BrushStroke");
            }
            LanguageGlyphBadge.Width = compact ? 24 : 24;
            LanguageGlyphBadge.Height = compact ? 16 : 24;
            LanguageGlyphBadge.CornerRadius = compact ? new CornerRadius(2) : new CornerRadius(12);
            LanguageGlyphBadge.BorderThickness = compact ? new Thickness(0) : new Thickness(1);
            LanguageGlyphBadge.Margin = compact ? new Thickness(0, 0, 9, 0) : new Thickness(0, 0, 8, 0);

            LanguageFlagImage.Width = compact ? 24 : 18;
            LanguageFlagImage.Height = compact ? 16 : 18;

            TriggerChevronIcon.Width = compact ? 8 : 15;
            TriggerChevronIcon.Height = compact ? 8 : 15;

            // The trigger text depends on Variant as well as on the selection, so it is raised
            // here.
            OnPropertyChanged(nameof(SelectedLanguageTriggerText));
            UpdateGlyphState();
        }

        private void UpdateGlyphState()
        {
            // A null selection counts as auto-detect, so AutoGlyph shows until a language is
            // chosen. The text glyph shows only when neither the auto glyph nor a flag applies.
            bool auto = SelectedLanguage?.IsAutoDetect ?? true;
            bool hasFlag = !string.IsNullOrWhiteSpace(SelectedLanguageFlagSource);
            AutoGlyph.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;
            LanguageFlagImage.Visibility = hasFlag ? Visibility.Visible : Visibility.Collapsed;
            LanguageGlyphText.Visibility = auto || hasFlag ? Visibility.Collapsed : Visibility.Visible;
        }

        private void RefreshFilteredItems()
        {
            // The null-conditionals let this method run when the named elements are not yet
            // assigned.
            string query = SearchBox?.Text?.Trim() ?? string.Empty;
            // With no selection, an option whose code equals "auto" (ignoring case) receives the
            // check mark.
            string selectedCode = SelectedLanguage?.Code ?? "auto";
            LanguageSelectorItem[] orderedItems = GetOrderedOptions(query, selectedCode);

            FilteredItems.Clear();
            foreach (LanguageSelectorItem item in orderedItems)
            {
                FilteredItems.Add(item);
            }

            if (LanguageListBox != null)
            {
                // Every rebuild moves the highlight back to the selected row, or to the first
                // non-header row, so typing in the search box resets the keyboard position.
                LanguageListBox.SelectedIndex = GetInitialSelectedIndex(orderedItems);
            }

            if (EmptyStateText != null)
            {
                EmptyStateText.Visibility = FilteredItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private TranscriptionLanguageOption[] GetOptions()
        {
            // The options are cast and copied into a new array on each call, so callers always
            // work on a current snapshot.
            return Options?.Cast<TranscriptionLanguageOption>().ToArray() ?? Array.Empty<TranscriptionLanguageOption>();
        }

        /// <summary>
        /// Options are filtered by the query and then placed into sections. For example, with Auto,
        /// English, French and German and favorites {fr}, the result is a Favorites header, French,
        /// an All languages header, Auto, English, German. A favorite auto-detect option is placed
        /// in the favorites section, sorted by name.
        /// </summary>
        private LanguageSelectorItem[] GetOrderedOptions(string query, string selectedCode)
        {
            TranscriptionLanguageOption[] optionsSource = GetOptions()
                .Where(option => Matches(option, query))
                .ToArray();
            // The brushes are looked up once per rebuild and shared by every row.
            Brush accent = FindBrush("BrushAccent");
            Brush muted = FindBrush("BrushTextSecondary");

            LanguageSelectorItem CreateItem(TranscriptionLanguageOption option)
            {
                return new LanguageSelectorItem(
                    option,
                    string.Equals(option.Code, selectedCode, StringComparison.OrdinalIgnoreCase),
                    IsFavorite(option.Code),
                    GetFlagSource(option.Code),
                    accent,
                    muted);
            }

            // A lone option with code exactly "en" and the name "English only" (name compared
            // ignoring case) gets its own header and skips the favorites layout.
            if (optionsSource.Length == 1 &&
                optionsSource[0].Code == "en" &&
                string.Equals(optionsSource[0].DisplayName, "English only", StringComparison.OrdinalIgnoreCase))
            {
                return new[]
                {
                    LanguageSelectorItem.CreateHeader("English only"),
                    CreateItem(optionsSource[0])
                };
            }

            LanguageSelectorItem[] favorites = optionsSource
                .Where(option => IsFavorite(option.Code))
                .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(CreateItem)
                .ToArray();
            // Auto-detect rows keep their source order and are placed before the name-sorted
            // remaining options.
            LanguageSelectorItem[] auto = optionsSource
                .Where(option => option.IsAutoDetect && !IsFavorite(option.Code))
                .Select(CreateItem)
                .ToArray();
            LanguageSelectorItem[] rest = optionsSource
                .Where(option => !option.IsAutoDetect && !IsFavorite(option.Code))
                .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(CreateItem)
                .ToArray();

            // With no favorites among the filtered options, the list has no headers at all.
            if (favorites.Length == 0)
            {
                return auto.Concat(rest).ToArray();
            }

            List<LanguageSelectorItem> sections = new List<LanguageSelectorItem>
            {
                LanguageSelectorItem.CreateHeader("Favorites")
            };
            sections.AddRange(favorites);
            sections.Add(LanguageSelectorItem.CreateHeader("All languages"));
            sections.AddRange(auto);
            sections.AddRange(rest);
            return sections.ToArray();
        }

        private static int GetInitialSelectedIndex(LanguageSelectorItem[] items)
        {
            // Returns -1 when there are no non-header rows, which clears the list box selection.
            int selectedIndex = Array.FindIndex(items, item => !item.IsHeader && item.IsSelected);
            if (selectedIndex >= 0)
            {
                return selectedIndex;
            }

            return Array.FindIndex(items, item => !item.IsHeader);
        }

        private bool IsFavorite(string? code)
        {
            // Both sides are normalized the same way and compared ignoring case. A null
            // FavoriteCodes means no favorites, and an element that is not a string throws on the
            // cast.
            string normalized = TranscriptionLanguagePreference.Normalize(code);
            return FavoriteCodes?.Cast<string?>()
                .Any(value => string.Equals(
                    TranscriptionLanguagePreference.Normalize(value),
                    normalized,
                    StringComparison.OrdinalIgnoreCase)) == true;
        }

        private static bool Matches(TranscriptionLanguageOption option, string query)
        {
            // A blank query matches every option. Otherwise the name is matched with
            // culture-aware, case-insensitive comparison and the code with ordinal
            // case-insensitive comparison, so "fr" matches "French" by name and "fr" by code.
            return string.IsNullOrWhiteSpace(query) ||
                option.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                option.Code.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        // Compact label that survives truncation at the 44-px-wide trigger: the language glyph for explicit
        // selections, "Auto" for auto-detect.
        private static string GetShortLabel(TranscriptionLanguageOption? option)
        {
            // A null option counts as auto-detect, which gives "Auto".
            return option?.IsAutoDetect ?? true
                ? "Auto"
                : GetLanguageGlyph(option!.Code);
        }

        private static string GetLanguageGlyph(string? code)
        {
            // The first two characters of the normalized code are uppercased with invariant rules.
            // If the normalized code is "de", the glyph is "DE". A one-character code is
            // uppercased as it is, and an empty one stays empty.
            string normalized = TranscriptionLanguagePreference.Normalize(code);
            return normalized.Length >= 2
                ? normalized.Substring(0, 2).ToUpper(CultureInfo.InvariantCulture)
                : normalized.ToUpper(CultureInfo.InvariantCulture);
        }

        private static string GetFlagSource(string? code)
        {
            return LanguageFlagAssets.GetFlagSource(code);
        }

        private Brush FindBrush(string key)
        {
            // Gray is the fallback whenever the key is missing or does not resolve to a Brush.
            return TryFindResource(key) as Brush ?? Brushes.Gray;
        }

        private void TriggerButton_Click(object sender, RoutedEventArgs e)
        {
            OpenPopup();
        }

        private void TriggerButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled keeps it from also reaching the button's own key handling.
            if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Down)
            {
                OpenPopup();
                e.Handled = true;
            }
        }

        private void OpenPopup()
        {
            // This is the only place IsLanguageSelectionEnabled is enforced.
            if (!IsLanguageSelectionEnabled) return;
            LanguagePopup.IsOpen = true;
        }

        private void LanguagePopup_Opened(object sender, EventArgs e)
        {
            // Clearing the text raises TextChanged only if the text actually changed. The explicit
            // refresh rebuilds the list and highlight even when the search box was already empty.
            SearchBox.Text = string.Empty;
            RefreshFilteredItems();
            SearchBox.Focus();
        }

        private void LanguagePopup_Closed(object sender, EventArgs e)
        {
            // Focus goes back to the trigger so keyboard users can reopen the popup without
            // tabbing.
            TriggerButton.Focus();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshFilteredItems();
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down move the list highlight while focus stays in the search box, so the user
            // can type and navigate together.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                MoveActive(e.Key == Key.Down ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                SelectActive();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                LanguagePopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LanguageListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down are not handled here and are left to the list box's own navigation.
            if (e.Key == Key.Enter)
            {
                SelectActive();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                LanguagePopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LanguageListBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source)
            {
                // Hovering moves the highlight to the row under the pointer. Header rows can be
                // highlighted this way, but SelectActive ignores them.
                ListBoxItem? itemContainer = FindAncestor<ListBoxItem>(source);
                if (itemContainer != null)
                {
                    LanguageListBox.SelectedItem = itemContainer.DataContext;
                }
            }
        }

        private void LanguageListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source)
            {
                Button? button = FindAncestor<Button>(source);
                // A release inside a Button, such as a row's favorite button, does not commit a
                // selection, so toggling a favorite leaves the selection unchanged.
                if (button == null && FindAncestor<ListBoxItem>(source) != null)
                {
                    SelectActive();
                }
            }
        }

        private void LanguageListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectActive();
        }

        private void QuickChoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // Quick choices commit directly through SelectLanguage and leave the popup state as it
            // is.
            if ((sender as FrameworkElement)?.DataContext is TranscriptionLanguageOption option)
            {
                SelectLanguage(option);
            }
        }

        private void SelectedFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            // The routed click is marked handled so ancestors do not also react to it.
            e.Handled = true;
            ToggleFavorite(SelectedLanguage);
        }

        private void RowFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is LanguageSelectorItem item)
            {
                ToggleFavorite(item.Option);
            }
        }

        private void ToggleFavorite(TranscriptionLanguageOption? option)
        {
            // With no option or no command there is nothing to run. The favorites change only
            // through the caller's command.
            if (option == null || ToggleFavoriteCommand == null)
            {
                return;
            }

            if (ToggleFavoriteCommand.CanExecute(option))
            {
                ToggleFavoriteCommand.Execute(option);
            }
        }

        /// <summary>
        /// The highlight moves by delta and skips header rows in the direction of travel. It does
        /// not move when no non-header row lies that way. For example, with rows [header, French,
        /// header, Auto] and French highlighted, Down lands on Auto, while Up reaches -1 and
        /// returns. With nothing highlighted, the search starts at row 0.
        /// </summary>
        private void MoveActive(int delta)
        {
            if (FilteredItems.Count == 0)
            {
                return;
            }

            int nextIndex = LanguageListBox.SelectedIndex < 0 ? 0 : LanguageListBox.SelectedIndex + delta;
            nextIndex = Math.Clamp(nextIndex, 0, FilteredItems.Count - 1);
            while (nextIndex >= 0 && nextIndex < FilteredItems.Count && FilteredItems[nextIndex].IsHeader)
            {
                nextIndex += delta >= 0 ? 1 : -1;
            }

            if (nextIndex < 0 || nextIndex >= FilteredItems.Count)
            {
                return;
            }

            LanguageListBox.SelectedIndex = nextIndex;
            LanguageListBox.ScrollIntoView(LanguageListBox.SelectedItem);
        }

        private void SelectActive()
        {
            // Committing needs a highlighted non-header row, and the popup closes only after a
            // successful commit.
            if (LanguageListBox.SelectedItem is LanguageSelectorItem item && !item.IsHeader)
            {
                SelectLanguage(item.Option);
                LanguagePopup.IsOpen = false;
            }
        }

        private void SelectLanguage(TranscriptionLanguageOption option)
        {
            // The selection is assigned before the command runs, so the two-way source already
            // holds the new option when the command sees it.
            SelectedLanguage = option;
            if (SelectionChangedCommand == null)
            {
                return;
            }

            TranscriptionLanguageSelection selection = new TranscriptionLanguageSelection(SelectionContext, option);
            if (SelectionChangedCommand.CanExecute(selection))
            {
                SelectionChangedCommand.Execute(selection);
            }
        }

        /// <summary>
        /// Starts with the element itself and walks up through its parents. The reference-equality
        /// visited set ends the walk if a parent repeats, and the method returns null when no
        /// element of type T is found.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current)
            where T : DependencyObject
        {
            HashSet<DependencyObject> visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
            while (current != null && visited.Add(current))
            {
                if (current is T match)
                {
                    return match;
                }

                current = DependencyObjectParents.GetParent(current);
            }

            return null;
        }
    }
}
