/*
 * Carries a page's title, header, action, info bar, footer and body settings as bindable
 * properties and keeps one derived read-only string, CheckedText, saying when the page was last
 * checked. That text is rebuilt whenever CheckedAt changes and, while the control is loaded, on
 * each UiClock.Tick, so the relative age keeps advancing. The tick handler is attached on Loaded
 * and removed on Unloaded, so the clock does not keep updating a frame that is off screen.
 * UpdateCheckedText converts CheckedAt to UTC, picks a coarse relative age, and appends an
 * absolute time formatted by the app's TimeText converter when that resource is found.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Guardian.Helpers;

namespace Guardian.Components
{
    public class PageFrame : ContentControl
    {
        public PageFrame()
        {
            // Refreshing right after subscribing makes the text current as soon as the frame
            // appears, since no ticks reached it while it was unloaded.
            Loaded += (_, _) =>
            {
                UiClock.Tick += OnClockTick;
                UpdateCheckedText();
            };
            Unloaded += (_, _) => UiClock.Tick -= OnClockTick;
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                nameof(Title),
                typeof(string),
                typeof(PageFrame),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(
                nameof(Subtitle),
                typeof(string),
                typeof(PageFrame),
                new PropertyMetadata(default(string)));

        /// <summary>
        /// The change callback recomputes CheckedText, so setting CheckedAt to null clears the text
        /// at once.
        /// </summary>
        public static readonly DependencyProperty CheckedAtProperty =
            DependencyProperty.Register(
                nameof(CheckedAt),
                typeof(DateTime?),
                typeof(PageFrame),
                new PropertyMetadata(default(DateTime?), (d, _) => ((PageFrame)d).UpdateCheckedText()));

        /// <summary>
        /// Registered read-only with a private key, so only this class writes CheckedText, through
        /// UpdateCheckedText; other code can only read it or bind to it.
        /// </summary>
        private static readonly DependencyPropertyKey CheckedTextPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(CheckedText),
                typeof(string),
                typeof(PageFrame),
                new PropertyMetadata(default(string)));

        public static readonly DependencyProperty CheckedTextProperty =
            CheckedTextPropertyKey.DependencyProperty;

        public static readonly DependencyProperty RefreshCommandProperty =
            DependencyProperty.Register(
                nameof(RefreshCommand),
                typeof(ICommand),
                typeof(PageFrame),
                new PropertyMetadata(default(ICommand)));

        public static readonly DependencyProperty IsRefreshingProperty =
            DependencyProperty.Register(
                nameof(IsRefreshing),
                typeof(bool),
                typeof(PageFrame),
                new PropertyMetadata(false));

        public static readonly DependencyProperty HeaderExtraProperty =
            DependencyProperty.Register(
                nameof(HeaderExtra),
                typeof(object),
                typeof(PageFrame),
                new PropertyMetadata(default(object)));

        public static readonly DependencyProperty ActionsProperty =
            DependencyProperty.Register(
                nameof(Actions),
                typeof(object),
                typeof(PageFrame),
                new PropertyMetadata(default(object)));

        public static readonly DependencyProperty ActionNoteProperty =
            DependencyProperty.Register(
                nameof(ActionNote),
                typeof(object),
                typeof(PageFrame),
                new PropertyMetadata(default(object)));

        public static readonly DependencyProperty InfoBarProperty =
            DependencyProperty.Register(
                nameof(InfoBar),
                typeof(object),
                typeof(PageFrame),
                new PropertyMetadata(default(object)));

        public static readonly DependencyProperty FooterProperty =
            DependencyProperty.Register(
                nameof(Footer),
                typeof(object),
                typeof(PageFrame),
                new PropertyMetadata(default(object)));

        public static readonly DependencyProperty BodyScrollsProperty =
            DependencyProperty.Register(
                nameof(BodyScrolls),
                typeof(bool),
                typeof(PageFrame),
                new PropertyMetadata(true));

        /// <summary>
        /// Default padding is 22 left, 14 top, 22 right and 18 bottom.
        /// </summary>
        public static readonly DependencyProperty BodyPaddingProperty =
            DependencyProperty.Register(
                nameof(BodyPadding),
                typeof(Thickness),
                typeof(PageFrame),
                new PropertyMetadata(new Thickness(22, 14, 22, 18)));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        public DateTime? CheckedAt
        {
            get => (DateTime?)GetValue(CheckedAtProperty);
            set => SetValue(CheckedAtProperty, value);
        }

        /// <summary>
        /// Getter only; the value changes solely through the private key in UpdateCheckedText.
        /// </summary>
        public string CheckedText => (string)GetValue(CheckedTextProperty);

        public ICommand RefreshCommand
        {
            get => (ICommand)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        public bool IsRefreshing
        {
            get => (bool)GetValue(IsRefreshingProperty);
            set => SetValue(IsRefreshingProperty, value);
        }

        public object HeaderExtra
        {
            get => GetValue(HeaderExtraProperty);
            set => SetValue(HeaderExtraProperty, value);
        }

        public object Actions
        {
            get => GetValue(ActionsProperty);
            set => SetValue(ActionsProperty, value);
        }

        public object ActionNote
        {
            get => GetValue(ActionNoteProperty);
            set => SetValue(ActionNoteProperty, value);
        }

        public object InfoBar
        {
            get => GetValue(InfoBarProperty);
            set => SetValue(InfoBarProperty, value);
        }

        public object Footer
        {
            get => GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }

        public bool BodyScrolls
        {
            get => (bool)GetValue(BodyScrollsProperty);
            set => SetValue(BodyScrollsProperty, value);
        }

        public Thickness BodyPadding
        {
            get => (Thickness)GetValue(BodyPaddingProperty);
            set => SetValue(BodyPaddingProperty, value);
        }

        /// <summary>
        /// Called only while the frame is loaded; each call recomputes against DateTime.UtcNow, so
        /// the age text advances tick by tick.
        /// </summary>
        private void OnClockTick(object? sender, EventArgs e)
        {
            UpdateCheckedText();
        }

        private void UpdateCheckedText()
        {
            // No check time means no text, so anything bound to CheckedText receives null.
            if (CheckedAt is not DateTime raw)
            {
                SetValue(CheckedTextPropertyKey, null);
                return;
            }

            // Only Local values are converted; Utc and Unspecified values are taken as already
            // UTC, so an unspecified time is never shifted by the local offset.
            DateTime utc = raw.Kind == DateTimeKind.Local ? raw.ToUniversalTime() : DateTime.SpecifyKind(raw, DateTimeKind.Utc);
            // A CheckedAt in the future gives a negative span, which lands in the "just now" case
            // because its TotalMinutes is below 1.
            TimeSpan elapsed = DateTime.UtcNow - utc;
            // Units are truncated, not rounded: 59.9 minutes shows "59 min ago", 90 minutes "1 h
            // ago", and 50 hours "2 d ago".
            string rel = elapsed.TotalMinutes < 1 ? "just now"
                : elapsed.TotalMinutes < 60 ? $"{(int)elapsed.TotalMinutes} min ago"
                : elapsed.TotalHours < 24 ? $"{(int)elapsed.TotalHours} h ago"
                : $"{(int)elapsed.TotalDays} d ago";

            // Time text goes through the app-wide "time" converter so the UTC/Local
            // setting is honored; TimeText.Time is only the fallback.
            string? when = TryFindResource("TimeText") is IValueConverter converter
                ? converter.Convert(utc, typeof(string), "time", System.Globalization.CultureInfo.InvariantCulture) as string
                : TimeText.Time(utc, Guardian.Models.Settings.TimeDisplay.Utc);

            // Produces text like "Checked 5 min ago · " followed by the time string; a null time
            // string adds nothing, because concatenation treats null as empty.
            SetValue(CheckedTextPropertyKey, "Checked " + rel + " · " + when);
        }
    }
}
