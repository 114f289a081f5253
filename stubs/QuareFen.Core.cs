// Replaces the maker's QuareFen core libraries: paths, logging, the debouncer, the JSON settings files; telemetry is a stand-in that writes to the log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Logging;

namespace QuareFen.Core.Contracts.Interfaces
{
    public interface ILogger
    {
        void LogInfo(string message);
        void LogError(string message, Exception exception);
    }

    public interface IDispatcher
    {
        void Post(Action action);
    }
}

namespace QuareFen.Core
{
    public static class PathConstants
    {
        public static readonly string Folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareFen");
        public static readonly string LogFile = Path.Combine(Folder, "Logs", "AutoUpdate.log");
        public static readonly string FirebaseListenerLogFileName = Path.Combine(Folder, "Logs", "FirebaseListener.log");
        public static readonly string GcmDbFile = Path.Combine(Folder, "gcm.db");
        public static readonly string UpdateFeedFile = Path.Combine(Folder, "UpdateFeed.json");
        public static readonly string TagManagerFile = Path.Combine(Folder, "TagManager.json");
        public static readonly string OfficeSuiteSettingsFile = Path.Combine(Folder, "OfficeSuiteSettings.json");
        public static readonly string SharedSettingsFolder = Path.Combine(Folder, "SharedSettings");
    }

    public class MainThreadDispatcher : IDispatcher
    {
        public void Post(Action action) => Application.Current.Dispatcher.BeginInvoke(action);
    }

    public class MessagesDebouncer : IDisposable
    {
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(3);
        private readonly IDispatcher dispatcher;
        private readonly Timer timer;

        public MessagesDebouncer(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            timer = new Timer(_ => dispatcher.Post(() => ExecuteAction?.Invoke(this, EventArgs.Empty)));
        }

        public event EventHandler ExecuteAction;

        public void MessageReceived() => timer.Change(QuietPeriod, Timeout.InfiniteTimeSpan);

        public void Dispose() => timer.Dispose();
    }
}

namespace QuareFen.Logging
{
    public static class Log
    {
        private static readonly object FileLock = new object();

        public static void WriteRelease(string tag, string message)
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathConstants.LogFile));
                File.AppendAllText(PathConstants.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] {message}{Environment.NewLine}");
            }
        }
    }
}

namespace QuareFen.Telemetry
{
    public interface ITelemetry
    {
        void SendException(string message, Exception exception);
    }

    public class MsTelemetry : ITelemetry
    {
        public static MsTelemetry Instance { get; } = new MsTelemetry();

        public void SendException(string message, Exception exception) => Log.WriteRelease("Telemetry", $"{message} {exception}");
    }
}

namespace QuareFen.Configuration
{
    // One JSON object of values in a file; Watch reports the names of the values that a change of the file touched.
    public class JsonValuesFile
    {
        private readonly string path;

        public JsonValuesFile(string path)
        {
            this.path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        public Dictionary<string, JsonElement> Load()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new Dictionary<string, JsonElement>()
                        : new Dictionary<string, JsonElement>();
                }
                catch (Exception e) when ((e is IOException || e is JsonException) && attempt < 10)
                {
                    // The writer may still hold the file or have written only part of it.
                    Thread.Sleep(50);
                }
            }
        }

        public void Save(Dictionary<string, JsonElement> values) => File.WriteAllText(path, JsonSerializer.Serialize(values));

        public IDisposable Watch(Action<IEnumerable<string>> onChanged)
        {
            var last = Load();
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            void OnFileChanged(object sender, FileSystemEventArgs e)
            {
                lock (watcher)
                {
                    var now = Load();
                    var changed = now.Keys.Union(last.Keys)
                        .Where(key => !last.TryGetValue(key, out var before) || !now.TryGetValue(key, out var after) ||
                                      before.GetRawText() != after.GetRawText())
                        .ToList();
                    last = now;
                    if (changed.Count > 0)
                    {
                        onChanged(changed);
                    }
                }
            }
            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileChanged;
            watcher.Deleted += OnFileChanged;
            watcher.Renamed += OnFileChanged;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
    }

    public interface IJsonSettings<out T>
    {
        T ReadOnly { get; }
    }

    public interface IOfficeSuiteSettings
    {
        GeneralOfficeSettings GeneralOfficeSettings { get; }
    }

    public static class OfficeSuiteConfiguration
    {
        public static IJsonSettings<IOfficeSuiteSettings> Common { get; } = new OfficeSuiteJsonSettings(PathConstants.OfficeSuiteSettingsFile);
    }

    public class OfficeSuiteJsonSettings : IJsonSettings<IOfficeSuiteSettings>, IOfficeSuiteSettings
    {
        private readonly IDisposable watch;

        public OfficeSuiteJsonSettings(string file)
        {
            var values = new JsonValuesFile(file);
            GeneralOfficeSettings = new GeneralOfficeSettings(values.Load());
            watch = values.Watch(changed => GeneralOfficeSettings.Update(values.Load(), changed));
        }

        public IOfficeSuiteSettings ReadOnly => this;

        public GeneralOfficeSettings GeneralOfficeSettings { get; }
    }

    public class GeneralOfficeSettings : INotifyPropertyChanged
    {
        private Dictionary<string, JsonElement> values;

        public GeneralOfficeSettings(Dictionary<string, JsonElement> values) => this.values = values;

        public event PropertyChangedEventHandler PropertyChanged;

        public static bool ReceiveNotificationForDownloadedFiles =>
            OfficeSuiteConfiguration.Common.ReadOnly.GeneralOfficeSettings.values
                .TryGetValue(nameof(ReceiveNotificationForDownloadedFiles), out var value) && value.ValueKind == JsonValueKind.True;

        internal void Update(Dictionary<string, JsonElement> newValues, IEnumerable<string> changed)
        {
            values = newValues;
            foreach (var name in changed)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

namespace QuareFen.Configuration.LocalStorageSettings
{
    public interface IAbandonedPurchaseSettings
    {
        bool HasTrial { get; }
        string ProcessName { get; }
    }

    public interface IPurchaseNotificationSettings
    {
        string GA4TrackingId { get; set; }
        int ActivatedProcessId { get; set; }
    }
}
