using System.Windows;

namespace AutoUpdate.CustomNotifications
{
    /// <summary>
    /// Shows popups in the bottom-right corner of the work area, the margins kept from its edges.
    /// </summary>
    public class CustomNotificationService
    {
        private readonly double marginBottom;
        private readonly double marginRight;

        public CustomNotificationService(double marginBottom, double marginRight)
        {
            this.marginBottom = marginBottom;
            this.marginRight = marginRight;
        }

        protected void ShowNotification(CustomNotification notification)
        {
            // The popup is sized to its content only once shown.
            notification.Show();
            var workArea = SystemParameters.WorkArea;
            notification.Left = workArea.Right - notification.ActualWidth - marginRight;
            notification.Top = workArea.Bottom - notification.ActualHeight - marginBottom;
        }

        protected virtual void HideNotification(CustomNotification notification)
        {
            notification.Close();
        }
    }
}
