/*
 * Keeps one process-wide proxy configuration, loaded lazily from an XML file beside the
 * application and written back by Save. WebProxyInstance turns the loaded settings into a cached
 * WebProxy, or returns null when the proxy is disabled or has no address. Save clears that cache
 * so the next read rebuilds the proxy from current values. Both lazy fields use double-checked
 * locking on the same lock object.
 */
using System;
using System.IO;
using System.Net;
using wDevicePortable.PlattformImplementations.OSImpl;

namespace AlleRen.Model
{
    public class ProxyConfiguration
    {
        public static readonly string FILENAME = "alleren-proxyconfig.cfg";
        private static readonly object _syncRoot = new object();
        private static volatile ProxyConfiguration _instance = null;
        private static volatile WebProxy _webProxyInstance = null;

        public static ProxyConfiguration Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = Load();
                        }
                    }
                }
                return _instance;
            }
        }

        public static WebProxy WebProxyInstance
        {
            get
            {
                // Checked on every call before the cache, so disabling the proxy or clearing the
                // address takes effect at once. Changes to address, port or credentials only show
                // after Save resets the cached proxy.
                if (!Instance.Enabled ||
                    string.IsNullOrWhiteSpace(Instance.Address))
                {
                    return null;
                }
                else
                {
                    if (_webProxyInstance == null)
                    {
                        lock (_syncRoot)
                        {
                            if (_webProxyInstance == null)
                            {
                                string proxyAuthorityString = Instance.Address.Trim();
                                if (!proxyAuthorityString.Contains("://"))
                                {
                                    proxyAuthorityString = "http://" + proxyAuthorityString;
                                }

                                WebProxy wp = new WebProxy()
                                {
                                    Address = new Uri($"{proxyAuthorityString}:{Instance.Port}"),
                                    UseDefaultCredentials = false
                                };
                                wp.Credentials = Instance.UseCredentials ? new NetworkCredential(Instance.Username, Instance.Password) : null;
                                _webProxyInstance = wp;
                            }
                        }
                    }

                    return _webProxyInstance;
                }
            }
        }

        public bool Enabled { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public bool UseCredentials { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public void Save()
        {
            _webProxyInstance = null;
            // AppContext.BaseDirectory ends in a separator, so GetDirectoryName yields the base
            // directory itself and the file lands beside the application. Saving an object other
            // than Instance writes the file but leaves Instance holding its old values.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(new System.Uri(AppContext.BaseDirectory).LocalPath), FILENAME), XMLSerialization.XMLSerialize(true, this));
        }

        private static ProxyConfiguration Load()
        {
            string filePath = Path.GetDirectoryName(new System.Uri(AppContext.BaseDirectory).LocalPath);
            filePath = Path.Combine(filePath, FILENAME);

            // A missing file and a file that fails to deserialize are handled alike: a default
            // configuration, disabled with no address, is written out and returned.
            if (!File.Exists(filePath))
            {
                ProxyConfiguration config = new ProxyConfiguration();
                config.Save();
                return config;
            }

            try
            {
                var d = File.ReadAllBytes(filePath);
                return XMLSerialization.XMLDeSerialize<ProxyConfiguration>(true, d);
            }
            catch
            {
                ProxyConfiguration config = new ProxyConfiguration();
                config.Save();
                return config;
            }
        }
    }
}
