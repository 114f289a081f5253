/*
 * A WPF window with no chrome and no taskbar button that sizes to its content and stays above
 * other windows. Its CloseCommand dependency property carries the action for a close control in
 * its style; the received-file popups set it to close the window.
 */
using System.Windows;
using System.Windows.Input;

namespace AutoUpdate.CustomNotifications
{
    /// <summary>
    /// A borderless popup that stays on top; its look comes from a style.
    /// </summary>
    public class CustomNotification : Window
    {
        /// <summary>
        /// Defaults to null, so a popup with no command set has nothing to run.
        /// </summary>
        public static readonly DependencyProperty CloseCommandProperty =
            DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(CustomNotification), new PropertyMetadata(null));

        public CustomNotification()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            Topmost = true;
        }

        public ICommand CloseCommand
        {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }
    }
}
