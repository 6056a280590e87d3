// Stand-in for the Windows Runtime's Windows.Storage application data, which this machine lacks:
// the local settings, whose values keep their type and persist in a file beside the running
// program, so that they outlive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; } = new ApplicationDataContainerSettings();
    }

    public sealed class ApplicationDataContainerSettings
    {
        readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalSettings.dat");
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal ApplicationDataContainerSettings()
        {
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    values = (Dictionary<string, object>)new BinaryFormatter().Deserialize(stream);
                }
            }
        }

        // A missing key reads null.
        public object this[string key]
        {
            get
            {
                lock (values)
                {
                    object value;
                    return values.TryGetValue(key, out value) ? value : null;
                }
            }

            set
            {
                lock (values)
                {
                    values[key] = value;
                    using (var stream = File.Create(path))
                    {
                        new BinaryFormatter().Serialize(stream, values);
                    }
                }
            }
        }
    }
}
