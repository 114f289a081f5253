// Replaces the maker's OfficeSuite libraries: the shared settings repository, the tag manager's values (a stand-in reading a local file) and the MSConnect contracts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using QuareFen.Configuration;

namespace OfficeSuite.MSConnect.Contracts
{
    public interface IMSConnectService { }

    public interface IConnect { }
}

namespace OfficeSuite.Settings
{
    public interface ISharedSettingsRepository
    {
        T Read<T>() where T : class;
        void ReadWriteAtomic<T>(Action<T> readWrite) where T : class;
        IDisposable SubscribeForNotifications<T>(Action<IEnumerable<string>> onChanged) where T : class;
    }

    // One JSON file per settings interface, named after it, in the shared folder.
    public class SharedSettingsRepository : ISharedSettingsRepository
    {
        private readonly string folder;

        public SharedSettingsRepository(string folder) => this.folder = folder;

        public T Read<T>() where T : class => SettingsProxy.Create<T>(FileOf<T>().Load());

        public void ReadWriteAtomic<T>(Action<T> readWrite) where T : class
        {
            using var mutex = new Mutex(false, "QuareFen.SharedSettings." + typeof(T).Name);
            mutex.WaitOne();
            try
            {
                var file = FileOf<T>();
                var values = file.Load();
                readWrite(SettingsProxy.Create<T>(values));
                file.Save(values);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public IDisposable SubscribeForNotifications<T>(Action<IEnumerable<string>> onChanged) where T : class =>
            FileOf<T>().Watch(onChanged);

        private JsonValuesFile FileOf<T>() => new JsonValuesFile(Path.Combine(folder, typeof(T).Name + ".json"));
    }

    // Gives a settings interface over stored values: a getter reads its property's value, a setter writes it.
    public class SettingsProxy : DispatchProxy
    {
        private Dictionary<string, JsonElement> values;

        public static T Create<T>(Dictionary<string, JsonElement> values) where T : class
        {
            var proxy = Create<T, SettingsProxy>();
            ((SettingsProxy)(object)proxy).values = values;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name.Substring("get_".Length);
            if (method.Name.StartsWith("set_"))
            {
                values[name] = JsonSerializer.SerializeToElement(args[0]);
                return null;
            }

            return values.TryGetValue(name, out var value) ? value.Deserialize(method.ReturnType)
                : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}

namespace OfficeSuite.TagManager.MsTagManager.Types
{
    public interface ITagManagerProxy
    {
        event EventHandler Changed;
        bool TryGetValue(string key, out JsonElement value);
    }

    // Stands in for the remote configuration: its values come from a local JSON file.
    public class TagManagerProxy : ITagManagerProxy
    {
        private readonly IDisposable watch;
        private Dictionary<string, JsonElement> values;

        public TagManagerProxy(string file)
        {
            var valuesFile = new JsonValuesFile(file);
            values = valuesFile.Load();
            watch = valuesFile.Watch(_ =>
            {
                values = valuesFile.Load();
                Changed?.Invoke(this, EventArgs.Empty);
            });
        }

        public event EventHandler Changed;

        public bool TryGetValue(string key, out JsonElement value) => values.TryGetValue(key, out value);
    }
}
