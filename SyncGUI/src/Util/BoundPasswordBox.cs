using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace SyncGUI.Util
{
    public class BoundPasswordBox
    {
        /// <summary>
        /// Attached property that mirrors PasswordBox.Password, which is not a dependency property
        /// and so cannot be bound directly.
        /// </summary>
        public static readonly DependencyProperty BoundPasswordProperty = 
            DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(BoundPasswordBox),
            new FrameworkPropertyMetadata(String.Empty, OnBoundPasswordChanged));

        /// <summary>
        /// Shared across every PasswordBox, because the handlers are static; it is only set for the
        /// duration of a single synchronous PasswordChanged call.
        /// </summary>
        static bool _updating = false;

        public static string GetBoundPassword(DependencyObject d)
        {
            return (string)d.GetValue(BoundPasswordProperty);
        }

        public static void SetBoundPassword(DependencyObject d, string value)
        {
            d.SetValue(BoundPasswordProperty, value);
        }

        /// <summary>
        /// Unhooking and then rehooking PasswordChanged leaves exactly one handler attached,
        /// however many times the value changes.
        /// </summary>
        static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as PasswordBox;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BoundPassword attached property has been set
            if (d is PasswordBox)
            {
                // this is to unregister from two-way updating when the vm changes in order to avoid
                // the vms old value from being applied to the vm after re-subscribing to the PropertyChanged
                box.PasswordChanged -= PasswordChanged;
            }

            // when the BoundPassword attached property gets changed on the ViewModel side we
            // need to update the UI accordingly
            if (e.NewValue != null)
            {
                // only update when the value change is not because of the user typed in something
                if (!_updating)
                {
                    // Skipped while _updating, so text the user just typed is not written back
                    // into the box, which would reset the caret.
                    box.Password = e.NewValue.ToString();
                }
            }
            else
            {
                // A null value from the view model clears the box. This branch writes even while
                // _updating is set.
                box.Password = String.Empty;
            }
        
            box.PasswordChanged += PasswordChanged;
        }

        // when the user modifies the value in the UI side
        // this event will update the attached property
        static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Assumes the sender is a PasswordBox; a handler is only ever attached to one in
            // OnBoundPasswordChanged.
            var passwordBox = sender as PasswordBox;

            // set a flag to indicate that we're updating so we don't get triggered by the change notification
            _updating = true;

            // update the view model
            SetBoundPassword(passwordBox, passwordBox.Password);

            // reset the flag
            _updating = false;
        }
    }
}
