/*
 * Loads the settings file as a Config, first creating it from the running program's password when
 * it does not exist, so the file written on a first start is what later starts read back.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using GardaRio.Helper;
using GardaRio.Models.Config;

namespace GardaRio.Helper
{
    public class ConfigurationFile
    {
        private const String Path = "lanTseConfig.txt";
        public static int pwd;

        public Config GetConfig()
        {
            // Only a missing file is written; an existing file is never overwritten, and IpAddress
            // and Port are written as null.
            if (!File.Exists(Path))
            {
                var config = new Config
                {
                    apiToken = Program.password,
                    _comment =  "In case this file is edited a system restart is required in order to see the effect!"

                };
                File.WriteAllText(Path, JsonConvert.SerializeObject(config, Formatting.Indented));
            }

            return JsonConvert.DeserializeObject<Config>(File.ReadAllText(Path));
        }
    }
}
