using System;

namespace ace.DocumentList.Engine.Models
{
    /// <summary>
    /// Encapsulates the ICAP configuration
    /// </summary>
    public class ICAPConfiguration
    {
        private Uri _serverUrl;

        /// <summary>
        /// A default instance is disabled and has no server URL.
        /// </summary>
        public ICAPConfiguration()
        {
            Enabled = false;
        }

        /// <summary>
        /// Initializes the ICAP Configuration with the given URL
        /// </summary>
        /// <param name="url"></param>
        public ICAPConfiguration(string url)
        {
            // A null or empty URL disables scanning instead of throwing. A URL that is not valid
            // makes the Uri constructor throw.
            Enabled = !string.IsNullOrEmpty(url);
            if (Enabled)
            {
                SetServerUrl(new Uri(url));
            }
        }

        /// <summary>
        /// Returns true if virus scanning is active.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// The url to the server performing virus scanning
        /// </summary>
        public Uri ServerUrl
        {
            get
            {
                return _serverUrl;
            }
            set
            {
                // Setting null clears the URL but leaves Enabled unchanged.
                if (value != null)
                {
                    SetServerUrl(value);
                }
                else
                {
                    _serverUrl = null;
                }
            }
        }

        private void SetServerUrl(Uri value)
        {
            _serverUrl = value;
        }
    }
}
