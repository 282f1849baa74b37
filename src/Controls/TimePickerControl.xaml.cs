/*
 * Hour and minute picker that keeps two text boxes in step with the two-way bindable Hour and
 * Minute dependency properties. Changes arriving through the properties reach the boxes as
 * two-digit text through the change callbacks. The arrow keys and the up and down buttons step the
 * value, wrapping hours at 24 and carrying minutes into the hour. Typed text is limited to digits
 * and clamped when a box loses focus. The buttons act on the box that Box_GotFocus recorded last.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolriTor.Controls
{
    public partial class TimePickerControl : UserControl
    {
        /// <summary>
        /// Two-way by default, so a binding without an explicit mode still receives values written
        /// by stepping and by leaving a box.
        /// </summary>
        public static readonly DependencyProperty HourProperty =
            DependencyProperty.Register(nameof(Hour), typeof(int), typeof(TimePickerControl),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHourChanged));

        public static readonly DependencyProperty MinuteProperty =
            DependencyProperty.Register(nameof(Minute), typeof(int), typeof(TimePickerControl),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnMinuteChanged));
                
        /// <summary>
        /// Written only by Box_GotFocus and null until a box has had focus, so the buttons do
        /// nothing before then.
        /// </summary>
        private TextBox _lastFocusedBox = null;

        public TimePickerControl()
        {
            InitializeComponent();
            // The text starts out matching the default value 0, since the change callbacks run
            // only when a value changes.
            HourBox.Text = "00";
            MinuteBox.Text = "00";
        }

        public int Hour
        {
            get => (int)GetValue(HourProperty);
            set => SetValue(HourProperty, value);
        }

        /// <summary>
        /// Formats with D2, so 7 shows as 07; a value outside 0 to 23 set through a binding is
        /// shown as it is, not clamped.
        /// </summary>
        private static void OnHourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimePickerControl)d).HourBox.Text = ((int)e.NewValue).ToString("D2");
        }

        public int Minute
        {
            get => (int)GetValue(MinuteProperty);
            set => SetValue(MinuteProperty, value);
        }

        private static void OnMinuteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimePickerControl)d).MinuteBox.Text = ((int)e.NewValue).ToString("D2");
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Each text input is checked on its own, so only a single digit passes; anything else
            // is marked handled and never reaches the box.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$");
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            // The buttons act on the last box that had focus, which may not be the one focused
            // now.
            if (_lastFocusedBox == HourBox)
            {
                IncrementHour();
            }
            else if (_lastFocusedBox == MinuteBox)
            {
                IncrementMinute();
            }
        }

        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            if (_lastFocusedBox == HourBox)
            {
                DecrementHour();
            }
            else if (_lastFocusedBox == MinuteBox)
            {
                DecrementMinute();
            }
        }

        private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                // Any sender other than the hour box is treated as the minute box.
                if (sender == HourBox)
                    IncrementHour();
                else
                    IncrementMinute();
                // Marking the key handled keeps it from reaching the text box's own key handling.
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                if (sender == HourBox)
                    DecrementHour();
                else
                    DecrementMinute();
                e.Handled = true;
            }
        }

        private void IncrementHour()
        {
            // Steps from the box text rather than the property, so typed text that has not been
            // clamped counts: 99 steps up to (99 + 1) % 24 = 4.
            int h = Parse(HourBox.Text);
            h = (h + 1) % 24;
            Hour = h;
            HourBox.Text = h.ToString("D2");
        }

        private void DecrementHour()
        {
            int h = Parse(HourBox.Text);
            // Adding 24 before the modulo keeps the result non-negative: 0 steps down to (0 - 1 +
            // 24) % 24 = 23.
            h = (h - 1 + 24) % 24;
            Hour = h;
            HourBox.Text = h.ToString("D2");
        }

        private void IncrementMinute()
        {
            int m = Parse(MinuteBox.Text);
            int h = Parse(HourBox.Text);
            // Minutes carry into the hour: 12:59 steps up to 13:00, and 23:59 to 00:00.
            m++;
            if (m > 59)
            {
                m = 0;
                h = (h + 1) % 24;
            }
            // Hour is set before Minute. The boxes are rewritten here too, because no change
            // callback runs when a value equals the current property value.
            Hour = h;
            Minute = m;
            HourBox.Text = h.ToString("D2");
            MinuteBox.Text = m.ToString("D2");
        }

        private void DecrementMinute()
        {
            int m = Parse(MinuteBox.Text);
            int h = Parse(HourBox.Text);
            m--;
            if (m < 0)
            {
                // Borrows from the hour: 00:00 steps down to 23:59.
                m = 59;
                h = (h - 1 + 24) % 24;
            }
            Hour = h;
            Minute = m;
            HourBox.Text = h.ToString("D2");
            MinuteBox.Text = m.ToString("D2");
        }

        private void HourBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Typed values are clamped here and written to the Hour property, so a binding sees
            // them as well as the changes that come from stepping.
            int h = Math.Min(23, Math.Max(0, Parse(HourBox.Text)));
            HourBox.Text = h.ToString("D2");
            Hour = h;
        }

        private void MinuteBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A typed 75 becomes 59 here rather than carrying into the hour.
            int m = Math.Min(59, Math.Max(0, Parse(MinuteBox.Text)));
            MinuteBox.Text = m.ToString("D2");
            Minute = m;
        }

        private int Parse(string text)
        {
            // Any text that int.TryParse rejects, including empty text or a number beyond the int
            // range, gives 0.
            return int.TryParse(text, out var val) ? val : 0;
        }

        public TimeSpan SelectedTime
        {
            // This reads the box text rather than the properties, clamped as leaving a box
            // clamps it, so typed text such as 99 still gives a time of day.
            get => new TimeSpan(Math.Min(23, Math.Max(0, Parse(HourBox.Text))), Math.Min(59, Math.Max(0, Parse(MinuteBox.Text))), 0);
            set
            {
                // The setter writes the Hour and Minute properties, so their bindings follow, and
                // the text in case a property already held the value.
                Hour = Math.Max(0, Math.Min(23, value.Hours));
                Minute = Math.Max(0, Math.Min(59, value.Minutes));
                HourBox.Text = Hour.ToString("D2");
                MinuteBox.Text = Minute.ToString("D2");
            }
        }
        private void Box_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focus moving to the buttons does not clear the field, since only this handler writes
            // it.
            _lastFocusedBox = sender as TextBox;
        }
    }
}
