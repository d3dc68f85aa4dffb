/*
 * Reads values from the Windows registry, including values protected with DPAPI, and holds a
 * module's settings in an immutable object that subclasses construct.
 */
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace AlvoNex.Iis
{
    // a class that can read registry values and decrypt secrets
    public class ConfigurationUtil
    {
        // a constructor that takes registry root
        public ConfigurationUtil(string registryRoot)
        {
            this.registryRoot = registryRoot;
        }

        /// <summary>
        /// Registry.GetValue returns null when the key or value is absent; registryRoot must start
        /// with a valid hive name such as HKEY_LOCAL_MACHINE.
        /// </summary>
        public object GetRegistryValue(String key)
        {
            return Registry.GetValue(registryRoot, key, null);
        }

        /// <summary>
        /// The value must be a base64 string of bytes protected with machine scope and no extra
        /// entropy; a missing value throws, and a non-string value fails the cast.
        /// </summary>
        public byte[] GetProtectedRegistryValue(string key)
        {
            var registryValue = (string)Registry.GetValue(registryRoot, key, null);
            if (registryValue == null)
            {
                throw new InvalidOperationException($"Registry value {registryRoot}\\{key} is null");
            }

            return ProtectedData.Unprotect(
                Convert.FromBase64String(registryValue), null,
                DataProtectionScope.LocalMachine);
        }

        private string registryRoot;
    }

    public abstract class Configuration
    {
        public string LogSource { get; }
        public string UserAgent { get; }
        public string AppPath { get; }
        public string LogoutPath { get; }
        public string ApiHost { get; }
        /// <summary>
        /// Null or empty leaves the secondary iframe URL blank on the login page.
        /// </summary>
        public string SecondaryApiHost { get; }
        public string ApiKey { get; }
        public string ApplicationId { get; }

        /// <summary>
        /// Key for signing session tokens; ApiKey is instead turned into UTF-8 bytes for request
        /// and response tokens.
        /// </summary>
        public byte[] SecretKey { get; }
        /// <summary>
        /// Each non-blank line names one user or group to challenge; when a file is missing, its
        /// list is disabled.
        /// </summary>
        public string UsersChallengeFile { get; }
        public string GroupsChallengeFile { get; }
        /// <summary>
        /// HTML page served for /alvonex; its "&lt;!-- ALVONEX_IFRAME --&gt;" marker is replaced
        /// with the iframe markup.
        /// </summary>
        public string LoginFile { get; }

        public Configuration(string logSource, string userAgent, string appPath, string logoutPath, string apiHost, string secondaryApiHost, string apiKey,
            string applicationId, byte[] secretKey, string usersChallengeFile, string groupsChallengeFile, string loginFile)
        {
            this.LogSource = logSource;
            this.UserAgent = userAgent;
            this.AppPath = appPath;
            this.LogoutPath = logoutPath;
            this.ApiHost = apiHost;
            this.SecondaryApiHost = secondaryApiHost;
            this.ApiKey = apiKey;
            this.ApplicationId = applicationId;
            this.SecretKey = secretKey;
            this.UsersChallengeFile = usersChallengeFile;
            this.GroupsChallengeFile = groupsChallengeFile;
            this.LoginFile = loginFile;
        }
    }

}
