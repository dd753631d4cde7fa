// Stand-in for the host engine's MelveDex.Engine.Core: logging, the base exception and the key-value store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MelveDex.Engine.Core
{
    public enum LoggingLevel
    {
        Trace, Debug, Verbose, Information, Warning, Error,
        VERBOSE = Verbose, Info = Information, INFO = Information, WARN = Warning, ERROR = Error
    }

    public static class Logger
    {
        public static void Log(LoggingLevel level, string message) => Console.Error.WriteLine($"[{level}] {message}");
    }

    public class EngineException : Exception
    {
        public EngineException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public interface IKeyValueStoreService
    {
        string GetString(string key, string defaultValue);
        void AddOrUpdateString(string key, string value);
        int GetInt(string key, int defaultValue);
        void AddOrUpdateInt(string key, int value);
    }

    /// <summary>
    /// Keeps its values in a JSON file named after the store, in the temp folder, so they survive a restart.
    /// </summary>
    public class KeyValueStoreService : IKeyValueStoreService
    {
        private readonly string path;

        public KeyValueStoreService(string storeName)
        {
            path = Path.Combine(Path.GetTempPath(), "MelveDex", storeName + ".json");
        }

        public string GetString(string key, string defaultValue) => Read().TryGetValue(key, out var value) ? value : defaultValue;

        public void AddOrUpdateString(string key, string value)
        {
            var values = Read();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }

        public int GetInt(string key, int defaultValue) => int.Parse(GetString(key, defaultValue.ToString()));

        public void AddOrUpdateInt(string key, int value) => AddOrUpdateString(key, value.ToString());

        private Dictionary<string, string> Read() =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
    }
}
