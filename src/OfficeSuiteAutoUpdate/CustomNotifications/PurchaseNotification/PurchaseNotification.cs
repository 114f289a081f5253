/*
 * A custom notification control that takes its look from an application-wide style and exposes a
 * bindable upgrade command.
 */
using System.Windows;
using System.Windows.Input;
using AutoUpdate.CustomNotifications;

namespace OfficeSuiteAutoUpdate.CustomNotifications.PurchaseNotification
{
    internal class PurchaseNotification : CustomNotification
    {
        public PurchaseNotification()
        {
            // If the resource exists but is not a Style, the default style is kept.
            if (Application.Current.FindResource("PurchaseNotificationStyle") is Style style)
            {
                Style = style;
            }
        }
        public ICommand UpgradeCommand
        {
            get => (ICommand)GetValue(UpgradeCommandProperty);
            set => SetValue(UpgradeCommandProperty, value);
        }
        
        /// <summary>
        /// Registered with a null default so the style or XAML can bind the upgrade action.
        /// </summary>
        public static readonly DependencyProperty UpgradeCommandProperty =
            DependencyProperty.Register("UpgradeCommand", typeof(ICommand), typeof(PurchaseNotification), new PropertyMetadata(null));
    }
}
