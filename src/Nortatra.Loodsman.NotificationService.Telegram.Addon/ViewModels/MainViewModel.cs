/*
 * View model behind the settings editor. The constructor loads stored settings into bindable
 * properties, and SaveSettings turns them back into an AddonSettings and writes it through the
 * provider. The proxy password is held twice: as plain text in Password for the view, and
 * encrypted in _securePassword for storage. The Password setter keeps the encrypted copy in step,
 * so only the encrypted form is saved.
 */
using System.Linq.Expressions;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Providers;
using Nortatra.Loodsman.NotificationService.Telegram.Addon.Models;
using DevExpress.Mvvm;
using Nortatra.Loodsman.Common;

namespace Nortatra.Loodsman.NotificationService.Telegram.Addon.ViewModels
{
    class MainViewModel : ViewModelBase
    {
        private IAddonSettingsProvider _addonSettingsProvider;
        /// <summary>
        /// The encrypted password as stored in settings. Null means no password.
        /// </summary>
        private string _securePassword;

        public MainViewModel(IAddonSettingsProvider addonSettingsProvider)
        {
            _addonSettingsProvider = addonSettingsProvider;
            Init();
        }

        private void Init()
        {
            var settings = _addonSettingsProvider.GetSettings();
            // With no readable settings every property keeps its default, and a later save writes
            // those defaults.
            if (settings == null) return;

            BotUrl = settings.BotUrl;
            ProxyAddress = settings.ProxyAddress;
            ProxyPort = settings.ProxyPort;
            UseProxy = settings.UseProxy;
            ProxyAuthRequired = settings.ProxyAuthRequired;
            ProxyUser = settings.ProxyUser;
            // Set directly so the stored ciphertext is kept even when decryption leaves Password
            // unchanged. If Password does change, the setter callback re-derives this value.
            _securePassword = settings.ProxySecurePassword;
            Password = _securePassword == null ? null : AesEx.DecryptAes(_securePassword);
        }

        public string BotUrl
        {
            get { return GetProperty(() => BotUrl); }
            set { SetProperty(() => BotUrl, value); }
        }

        public string ProxyAddress
        {
            get { return GetProperty(() => ProxyAddress); }
            set { SetProperty(() => ProxyAddress, value); }
        }

        public int ProxyPort
        {
            get { return GetProperty(() => ProxyPort); }
            set { SetProperty(() => ProxyPort, value); }
        }

        public bool UseProxy
        {
            get { return GetProperty(() => UseProxy); }
            set { SetProperty(() => UseProxy, value); }
        }

        public bool ProxyAuthRequired
        {
            get { return GetProperty(() => ProxyAuthRequired); }
            set { SetProperty(() => ProxyAuthRequired, value); }
        }

        public string ProxyUser
        {
            get { return GetProperty(() => ProxyUser); }
            set { SetProperty(() => ProxyUser, value); }
        }

        public string Password
        {
            get { return GetProperty(() => Password); }
            set
            {
                // The callback runs when the value changes. An empty or null password clears the
                // encrypted copy, so no password is stored.
                SetProperty(() => Password, value,
                    () =>
                    {
                        _securePassword = string.IsNullOrEmpty(value) ? null : AesEx.EncryptAes(value);
                    }
                );
            }
        }

        /// <summary>
        /// _securePassword is saved rather than Password, so the plain text never reaches the
        /// settings file.
        /// </summary>
        public void SaveSettings()
        {
            var settings = new AddonSettings()
            {
                BotUrl = BotUrl,
                ProxyAddress = ProxyAddress,
                ProxyPort = ProxyPort,
                ProxyAuthRequired = ProxyAuthRequired,
                UseProxy = UseProxy,
                ProxyUser = ProxyUser,
                ProxySecurePassword = _securePassword
            };

            // Exceptions from the provider's save propagate to the caller.
            _addonSettingsProvider.SaveSettings(settings);
        }
    }
}
