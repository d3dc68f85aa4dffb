/*
 * Builds the configuration for the OWA connector module from values in the local machine registry
 * and from fixed program paths. ConfigurationFactory.Make reads the API hosts, the application ID
 * and two protected values through one shared ConfigurationUtil. It then derives three file paths
 * under the Program Files folder. All of these, with a fixed log source and fixed URL paths, go
 * into Configuration, which only forwards them to its base class.
 */
using System;
using System.Text;
using AlvoNex.Iis;

namespace AlvoNex.Iis.OwaModule {

  class ConfigurationFactory {
    /// <summary>
    /// Registry key under which ConfigurationUtil looks up every value that Make reads.
    /// </summary>
    private const string RegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannomex\AlvoNex OWA Connector";
    /// <summary>
    /// Resolved once, when the type is first initialized; the users, groups and login file paths
    /// are all built under it.
    /// </summary>
    private static string fileRoot =
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        + @"\Cyphercor\AlvoNex OWA Connector";
    /// <summary>
    /// Static and shared by all calls to Make, so the registry root is bound once.
    /// </summary>
    private static ConfigurationUtil configurationUtil =
      new ConfigurationUtil(RegistryRoot);

    private const string LogSource = "AlvoNex OWA Connector";
    private const string AppPath = "/owa";
    private const string LogoutPath = "/owa/logoff.owa";

    public static Configuration Make() {
      var userAgent = Util.UserAgent();
      // A direct cast: a registry value stored as a type other than string would throw
      // InvalidCastException here.
      var apiHost = (string) configurationUtil.GetRegistryValue("API Host");
      var secondaryApiHost = (string) configurationUtil.GetRegistryValue("Secondary API Host");
      // The protected API key comes back as bytes and is decoded as UTF-8 text, while the secret
      // below stays as raw bytes.
      var apiKey = Encoding.UTF8.GetString(configurationUtil.GetProtectedRegistryValue("Application API Key"));
      var applicationId = (string) configurationUtil.GetRegistryValue("Application ID");
      var secretKey = configurationUtil.GetProtectedRegistryValue("Secret");

      var usersChallengeFile = String.Format("{0}\\users.txt", fileRoot);
      var groupsChallengeFile = String.Format("{0}\\groups.txt", fileRoot);
      var loginFile = String.Format("{0}\\alvonex.html", fileRoot);

      return new Configuration(
        LogSource,
        userAgent,
        AppPath,
        LogoutPath,
        apiHost,
        secondaryApiHost,
        apiKey,
        applicationId,
        secretKey,
        usersChallengeFile,
        groupsChallengeFile,
        loginFile
      );
    }

  }

  /// <summary>
  /// Adds no members; its constructor passes all twelve arguments unchanged and in the same order
  /// to the base class.
  /// </summary>
  public class Configuration : AlvoNex.Iis.Configuration {

    public Configuration (
        string logSource,
        string userAgent,
        string appPath,
        string logoutPath,
        string apiHost,
        string secondaryApiHost,
        string apiKey,
        string applicationId,
        byte[] secretKey,
        string usersChallengeFile,
        string groupsChallengeFile,
        string loginFile
    ) : base(
        logSource,
        userAgent,
        appPath,
        logoutPath,
        apiHost,
        secondaryApiHost,
        apiKey,
        applicationId,
        secretKey,
        usersChallengeFile,
        groupsChallengeFile,
        loginFile
    ) {}

  }

}
