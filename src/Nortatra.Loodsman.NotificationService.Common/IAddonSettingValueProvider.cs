/*
 * Contract for getting, setting and saving a single string setting value.
 */
namespace Nortatra.Loodsman.NotificationService.Common
{
    public interface IAddonSettingValueProvider
    {
        string GetValue();
        void SetValue(string value);

        void Save();
    }
}
