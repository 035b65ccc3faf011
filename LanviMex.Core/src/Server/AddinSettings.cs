/*
 * Holds the server address the add-in talks to and reads it from settings.json under the user's
 * application-data folder. Load starts from the defaults and replaces them with the file's
 * contents when the file exists and parses. A non-blank LANVIMEX_SERVER_URL environment variable
 * then overrides whatever was read. A blank address at the end falls back to DefaultServerUrl.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// What the add-in remembers between sessions.
    /// </summary>
    [DataContract]
    public sealed class AddinSettings
    {
        public const string DefaultServerUrl = "http://localhost:4100";

        [DataMember(Name = "serverUrl")] public string ServerUrl { get; set; } = DefaultServerUrl;

        public static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanviMex", "settings.json"); }
        }

        /// <summary>Loads the settings, with an environment override for testing against a server.</summary>
        public static AddinSettings Load()
        {
            AddinSettings settings = new AddinSettings();
            try
            {
                if (File.Exists(FilePath))
                {
                    settings = Json.Read<AddinSettings>(File.ReadAllText(FilePath));
                }
            }
            catch (Exception)
            {
                // A file that cannot be read or parsed counts as absent, so a corrupt settings
                // file gives the defaults instead of an exception.
                settings = new AddinSettings();
            }
            string env = Environment.GetEnvironmentVariable("LANVIMEX_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(env))
            {
                settings.ServerUrl = env;
            }
            // Catches a file that parsed but held an empty or whitespace serverUrl.
            if (string.IsNullOrWhiteSpace(settings.ServerUrl))
            {
                settings.ServerUrl = DefaultServerUrl;
            }
            return settings;
        }
    }
}
