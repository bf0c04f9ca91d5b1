/*
 * Attached property that mirrors a PasswordBox's Password into a bindable string, because Password
 * is not a dependency property. Changes flow both ways: a new bound value is written into the box,
 * and each edit in the box is written back to the bound value.
 */
using System.Windows;
using System.Windows.Controls;

namespace PDF_Split_and_Merge.Models
{
    public static class PasswordBoxHelper
    {
        /// <summary>
        /// A single static flag shared by every box; it is true only while a write-back runs, which
        /// marks the change as coming from the box itself.
        /// </summary>
        private static bool _isUpdating;

        public static readonly DependencyProperty BoundPasswordProperty =
            DependencyProperty.RegisterAttached(
                "BoundPassword",
                typeof(string),
                typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    OnBoundPasswordChanged));

        public static string GetBoundPassword(DependencyObject obj)
            => (string)obj.GetValue(BoundPasswordProperty);

        public static void SetBoundPassword(
            DependencyObject obj,
            string value)
            => obj.SetValue(BoundPasswordProperty, value);

        private static void OnBoundPasswordChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is PasswordBox box)
            {
                // Removing the handler before adding it keeps exactly one handler on the box. The
                // handler is attached only here, so a box starts writing edits back only after
                // BoundPassword first changes from its default.
                box.PasswordChanged -= PasswordBox_PasswordChanged;

                if (!_isUpdating)
                    box.Password = e.NewValue?.ToString() ?? string.Empty;

                box.PasswordChanged += PasswordBox_PasswordChanged;
            }
        }

        private static void PasswordBox_PasswordChanged(
            object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box)
            {
                _isUpdating = true;
                SetBoundPassword(box, box.Password);
                _isUpdating = false;
            }
        }
    }
}
