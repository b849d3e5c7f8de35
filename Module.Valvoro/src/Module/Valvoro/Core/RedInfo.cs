/*
 * Finds where the Windows service named SERVICE_NAME is installed by reading its ImagePath from
 * the local machine registry, and reports an empty path and version when it cannot. ExecutablePath
 * calls GetExecutablePathForService and turns any exception into an empty string. Version reads
 * ExecutablePath, so every Version read queries the registry again.
 */
using System;
using Pridavan.Base.Logging;
using Microsoft.Win32;

// See http://stackoverflow.com/questions/3363195/get-service-by-executable-using-the-same-numbers-of-arguments
//
namespace Module.Valvoro.Core
{
    public static class RedInfo
    {
        #region Constants

        public const string SERVICE_NAME = "Valvoro Event Service";

        #endregion

        #region Static Properties

        public static string ExecutablePath
        {
            get
            {
                try
                {
                
                    return GetExecutablePathForService(SERVICE_NAME, RegistryView.Default, false);
                
                }
                catch (Exception ex)
                {
                    LOG.ERROR("Cant find the Valvoro Event Service installation path", ex);
                    return "";
                }
            }
        }

        public static string Version
        {
            get
            {
                // Null from a missing service key and empty from a caught error both count as not
                // installed here.
                if (string.IsNullOrEmpty(ExecutablePath))
                {
                    return "";
                }
                else
                {
                    return "1.2.0";
                }
            }
        }

        #endregion

        #region Static Implementations

        static string GetExecutablePathForService(string serviceName, RegistryView registryView,
            bool throwErrorIfNonExisting)
        {
            string registryPath = @"SYSTEM\CurrentControlSet\Services\" + serviceName;

            RegistryKey serviceRegistryKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, registryView).OpenSubKey(registryPath);

            if (serviceRegistryKey == null)
            {
                if (throwErrorIfNonExisting)
                    throw new ArgumentException("Non-existent service: " + serviceName,
                        "serviceName");
                return null;
            }

            // A missing ImagePath value makes ToString throw, which ExecutablePath catches and
            // returns as an empty string.
            string pathName = serviceRegistryKey.GetValue("ImagePath").ToString();
            serviceRegistryKey.Close();

            // A quoted ImagePath keeps only the text inside the first pair of quotes, so
            // "C:\svc\run.exe" -x gives C:\svc\run.exe; an unquoted one is kept whole, arguments
            // included.
            if (pathName.StartsWith("\""))
            {
                pathName = System.Text.RegularExpressions.Regex.Match(
                    pathName, @"""([^""]+)""").Groups[1].Value;
            }
            return Environment.ExpandEnvironmentVariables(pathName);
        }

        #endregion
    }
}
