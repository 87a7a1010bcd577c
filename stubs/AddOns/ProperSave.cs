// Stand-in for the optional save add-on (ProperSave): writing a save gathers every mod's data
// into the save file; loading a save reads it back and hands the save to the mods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ProperSave
{
    public class SaveFile
    {
        public static event Action<Dictionary<string, object>> OnGatherSaveData;
        public Dictionary<string, JsonElement> ModdedData { get; set; } = new Dictionary<string, JsonElement>();

        public T TryGetModdedData<T>(string key) => ModdedData.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;

        /// <summary>Writes a save: every subscriber adds its data, and the data goes to the file.</summary>
        public static void Write(string path)
        {
            var data = new Dictionary<string, object>();
            OnGatherSaveData?.Invoke(data);
            File.WriteAllText(path, JsonSerializer.Serialize(data));
        }
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingEnded;

        /// <summary>Loads a save: the file is read back and handed to every subscriber.</summary>
        public static void Load(string path) => OnLoadingEnded?.Invoke(new SaveFile
        {
            ModdedData = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))
        });
    }
}
