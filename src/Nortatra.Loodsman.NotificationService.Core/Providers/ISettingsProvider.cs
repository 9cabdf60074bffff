/*
 * Loads and stores one settings object; T must be a class with a parameterless constructor.
 */
namespace Nortatra.Loodsman.NotificationService.Core.Providers
{
    public interface ISettingsProvider<T> where T : class, new()
    {
        T GetSettings();

        void SaveSettings(T settings);
    }
}
