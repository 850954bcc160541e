/*
 * Holds one object of type T in memory and mirrors it to a JSON file in the plugin's data storage
 * directory. The constructor loads the object or creates it, and every Save rewrites the whole
 * file.
 */
using Newtonsoft.Json;
using System.IO;
using System.Windows;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public class Storage<T> where T : class,new()
    {
        private string filename;
        private T data;
        private object lock_obj = new object();
        public Storage(string filename)
        {
            this.filename = filename;
            var path = Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                data = JsonConvert.DeserializeObject<T>(
                File.ReadAllText(path)
            );
                // A file containing the JSON literal null deserializes to null and is replaced by
                // a fresh T.
                if (data == null)
                    data = new T();
            }
            // Writing right away makes sure the file exists after construction.
            Save();
        }
        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(
                    Path.Combine(
                    PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                    JsonConvert.SerializeObject(
                            data)
                    );
            }
        }
        public void RemoveAllData()
        {
            // Replaces the object, so lists obtained earlier from GetData are detached and are no
            // longer saved.
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }

    }
}
