using System.Configuration;

namespace Updater.Properties
{
    /// <summary>
    /// Einstellungen des Updaters; Werte aus updater.dll.config (applicationSettings), sonst die Vorgaben.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>Adresse der Update-Liste auf dem Update-Server, ohne Abfrageteil.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://solbetix.example/update")]
        public string DownloadInfoUrl => (string)this["DownloadInfoUrl"];
    }
}
