/*
 * The named values of one paired device: live values, shown on its entity as attributes, and
 * saved values, kept in a file of the controller's user folder so that they survive a re-pairing
 * and a restart.
 */
using System;
using System.IO;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.SimplSharp.CrestronIO;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKNamedData
    {
        private readonly DriverEntity entity;
        private readonly string fileName;
        private JObject saved;

        public CPLLCSDKNamedData(DriverEntity entity, string name) {
            this.entity = entity;
            foreach (char c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }
            fileName = name + ".json";
        }

        private string filePath => Path.Combine(ApplicationFolder.Sub("user"), fileName);

        // Shows a value on the entity
        public void setLive(string name, object value) {
            entity.SetAttribute(name, new DriverEntityValue(value));
        }

        // Declares a saved value with its default; a value saved before is kept
        public void addSaved<T>(string key, T value) {
            lock (this) {
                if (load()[key] == null) { saved[key] = JToken.FromObject(value); }
            }
        }

        public T getSaved<T>(string key, T fallback) {
            lock (this) {
                JToken token = load()[key];
                return token == null ? fallback : token.ToObject<T>();
            }
        }

        public void storeSaved<T>(string key, T value) {
            lock (this) {
                load()[key] = JToken.FromObject(value);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, saved.ToString());
            }
        }

        private JObject load() {
            if (saved == null) { saved = File.Exists(filePath) ? JObject.Parse(File.ReadAllText(filePath)) : new JObject(); }
            return saved;
        }
    }
}
