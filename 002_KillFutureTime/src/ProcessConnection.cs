/*
 * Creates a WMI scope with impersonation and privileges enabled, and connects it. ConnectionScope
 * throws if the connection fails, and the caller catches that.
 */
using System.Management;

namespace KillFutureTime
{
    class ProcessConnection
    {
        public static ConnectionOptions ProcessConnectionOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;
            return options;
        }
        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
        {
            ManagementScope connectScope = new ManagementScope();
            // Gives e.g. "\\MACHINE\root\CIMV2" when given the path @"\root\CIMV2".
            connectScope.Path = new ManagementPath(@"\\" + machineName + path);
            connectScope.Options = options;
            connectScope.Connect();
            return connectScope;
        }
    }
}
