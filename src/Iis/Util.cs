/*
 * Builds a user-agent string from the running assembly's name and version, the OS version, the CLR
 * version, and the installed .NET Framework 4 release number.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace AlvoNex.Iis
{
  internal class Util
  {

    private const string NdpRegistryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

    public static string EnvironmentInfo()
    {
      return String.Format("{0}; {1}; {2}", Environment.OSVersion, Environment.Version, GetDotNetReleaseKey());
    }

    public static string UserAgent()
    {
      var assemblyName = Assembly.GetExecutingAssembly().GetName();
      // Produces "Name/Version (OS; CLR; release)".
      return String.Format("{0}/{1} ({2})", assemblyName.Name, assemblyName.Version, EnvironmentInfo());
    }

    /// <summary>
    /// Reads the 32-bit registry view, and returns "Unknown" when the subkey or its Release value
    /// is missing.
    /// </summary>
    private static string GetDotNetReleaseKey()
    {
      using (var ndpKey = RegistryKey
        .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
        .OpenSubKey(NdpRegistryKey))
      {
        if (ndpKey != null && ndpKey.GetValue("Release") != null) {
          // The cast assumes Release is stored as a DWORD; any other type would throw here.
          var releaseNumber = (Int32) ndpKey.GetValue("Release");
          return releaseNumber.ToString();
        } else {
          return "Unknown";
        }

      }

    }

  }

}
