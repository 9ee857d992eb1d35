// Stand-in for the game's Vintagestory.API.Datastructures (the game is not on this machine): a
// read-only view of JSON, and the entity attributes that the server syncs to clients.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        public JToken Token { get; }
        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new((Token as JObject)?[key]);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;

        public int AsInt(int defaultValue = 0) => Exists ? Token.Value<int>() : defaultValue;
        public float AsFloat(float defaultValue = 0) => Exists ? Token.Value<float>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists ? Token.Value<bool>() : defaultValue;
        public string AsString(string defaultValue = null) => Exists ? Token.Value<string>() : defaultValue;
    }

    /// <summary>
    /// Values by key. The server marks changed keys dirty, and the game copies them to the client's
    /// copy of the entity, whose listeners then fire.
    /// </summary>
    public class SyncedTreeAttribute
    {
        private readonly Dictionary<string, object> values = new();
        private readonly Dictionary<string, List<Action>> listeners = new();
        public HashSet<string> DirtyPaths { get; } = new();

        public object this[string key]
        {
            get => values.TryGetValue(key, out var value) ? value : null;
            set => values[key] = value;
        }

        private T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);

        public void SetFloat(string key, float value) => values[key] = value;
        public void SetInt(string key, int value) => values[key] = value;
        public void SetBool(string key, bool value) => values[key] = value;
        public void SetString(string key, string value) => values[key] = value;

        public void MarkPathDirty(string path) => DirtyPaths.Add(path);

        public void RegisterModifiedListener(string path, Action listener)
        {
            if (!listeners.TryGetValue(path, out var list)) listeners[path] = list = new();
            list.Add(listener);
        }

        /// <summary>
        /// Takes a value sent by the server and tells the listeners of that key.
        /// </summary>
        public void Receive(string key, object value)
        {
            values[key] = value;
            if (listeners.TryGetValue(key, out var list)) foreach (var listener in list.ToArray()) listener();
        }
    }
}
