/*
 * Keeps one process-wide engine configuration behind a provider that can be swapped, starting with
 * DefaultConfigurationProvider. CurrentConfig loads the configuration from the provider on first
 * read and caches it. Saving, or registering a new provider, clears the cache so the next read
 * reloads.
 */
using System;

namespace ace.Crm.Engine.Config
{
    public static class ConfigManager
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        static readonly object _syncObject;

        private static IConfigurationProvider _configProvider;
        private static CrmEngineConfig _currentConfig;

        #region Constructors

        static ConfigManager()
        {
            _syncObject = new object();
            _configProvider = new DefaultConfigurationProvider();
        }
        #endregion

        /// <summary>
        /// Double-checked lock on _syncObject: only the first reader after a reset calls the
        /// provider, and later reads return the cached object.
        /// </summary>
        public static CrmEngineConfig CurrentConfig
        {
            get
            {
                if (_currentConfig == null)
                {
                    lock (_syncObject)
                    {
                        if (_currentConfig == null)
                        {
                            _currentConfig = LoadConfiguration();
                        }
                    }
                }

                return _currentConfig;
            }
        }

        /// <summary>
        /// Reads straight from the provider on each call and neither fills nor consults the cache.
        /// </summary>
        public static CrmEngineConfig LoadConfiguration()
        {
            return _configProvider.LoadConfiguration();
        }

        public static void SaveConfiguration(CrmEngineConfig config)
        {
            if (config != null)
            {
                _configProvider.SaveConfiguration(config);
                _currentConfig = null;
            }
        }

        public static void RegisterConfigurationProvider(IConfigurationProvider configurationProvider)
        {
            if (configurationProvider == null)
            {
                throw new ArgumentNullException(nameof(configurationProvider));
            }
            _configProvider = configurationProvider;

            _currentConfig = null;

            // The service factory's inner factory is reset after the new provider is in place.
            CRMOrganizationServiceFactory.ResetInnerFactory();
        }
    }
}
