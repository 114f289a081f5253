namespace AutoUpdate
{
    /// <summary>
    /// Keys of the updater's texts in AutoUpdateResources.xaml.
    /// </summary>
    public static class AutoUpdateStringsKeys
    {
        public const string AppUpToDate = "AppUpToDate";
        public const string NewUpdateAvailable = "NewUpdateAvailable";
        public const string NewUpdateAvailableTooltip = "NewUpdateAvailableTooltip";
    }
}
