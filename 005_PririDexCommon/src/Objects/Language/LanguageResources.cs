/*
 * Wraps a LanguageData obtained from an IAccountManagement and serves caption lookups from it. The
 * first constructed instance becomes the shared one returned by GetInstance. Once data is loaded
 * it is never reloaded.
 */
using PririDex.Common.Identity;

namespace PririDex.Common.Objects.Language
{
    public class LanguageResources
    {
        private static LanguageResources? _instance = null;
        private LanguageData? _languageData = null;
        private IAccountManagement? _stateProvider;

        public static LanguageResources? GetInstance()
        {
            return _instance;
        }

        public LanguageResources(IAccountManagement stateProvider)
        {
            // Only the first construction stores the provider and loads data; later instances keep
            // both fields null until SetToken is called on them.
            if (_instance == null)
            {
                _stateProvider = stateProvider;
                _instance = this;
                Initialize(stateProvider);
            }
        }

        public void SetToken(IAccountManagement stateProvider)
        {
            if (_stateProvider == null || _languageData == null)
            {
                // Initialize acts only while no data is loaded, so this retries only when an
                // earlier GetLanguageData call returned null.
                Initialize(stateProvider);
            }
        }

        public bool HasToken()
        {
            if (_languageData == null)
            {
                return false;
            }
            return !string.IsNullOrEmpty(_stateProvider?.GetTokenId());
        }

        private void Initialize(IAccountManagement stateProvider)
        {
            if (_languageData == null)
            {
                _stateProvider = stateProvider;
                _languageData = stateProvider?.GetLanguageData();
            }
        }

        /// <summary>
        /// Uses the fixed language id 9.
        /// </summary>
        public string? GetLanguageItem(string key)
        {
            return GetLanguageItem(9, key);
        }

        public string? GetLanguageItem(int languageId, string key)
        {
             string? resultText = null;
             var languageItem = _languageData?.GetLanguageItem(languageId, key);
             if (languageItem != null)
            {
                // Returns Caption rather than GetText, so text held only in Data is ignored; the
                // result is null when nothing is loaded or the key is absent.
                resultText = languageItem.Caption;
            }
            return resultText;
        }
    }
}
