using System;
using System.Runtime.InteropServices;
using AutoUpdate.Notifications.Activator;
using Microsoft.Toolkit.Uwp.Notifications;

#nullable enable

namespace OfficeSuiteAutoUpdate.Notifications;

// The GUID CLSID must be unique to your app. Create a new GUID if copying this code.
[ClassInterface(ClassInterfaceType.None)]
[ComSourceInterfaces(typeof(NotificationActivator.INotificationActivationCallback))]
[Guid("2FD1B642-CA5D-4583-BCCF-12EF694A9D59"), ComVisible(true)]
public class OfficeSuiteAutoUpdateNotificationActivator : NotificationActivator
{
    /// <summary>
    /// Static, so handlers attached in App reach whichever activator instance receives the toast
    /// activation.
    /// </summary>
    public static event EventHandler<NotificationActivatedArgs>? Activated;

    public override void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId)
    {
        // Only the arguments string is passed on; user input and the app id are dropped.
        Activated?.Invoke(this, new NotificationActivatedArgs(arguments));
    }
}
