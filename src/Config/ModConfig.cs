/*
 * Reads and writes the mod's settings files in the game's mod config folder. A file that is not
 * there yet is written with the defaults, so that users find it and can edit it.
 */
using Vintagestory.API.Common;

namespace Footprints.src.Config
{
    public static class ModConfig
    {
        public static T ReadConfig<T>(ICoreAPI api, string file) where T : class, new()
        {
            T config = api.LoadModConfig<T>(file);
            if (config != null) return config;

            config = new T();
            WriteConfig(api, file, config);
            return config;
        }

        public static void WriteConfig<T>(ICoreAPI api, string file, T config)
        {
            api.StoreModConfig(config, file);
        }
    }
}
