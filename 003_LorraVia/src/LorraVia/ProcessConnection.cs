using System.Management;

namespace LorraVia
{
  class ProcessConnection
  {
    public static ConnectionOptions ProcessConnectionOptions()
    {
      return new ConnectionOptions
      {
        Impersonation = System.Management.ImpersonationLevel.Impersonate,
        Authentication = System.Management.AuthenticationLevel.Default,
        EnablePrivileges = true
      };
    }

    /// <summary>
    /// path must start with a backslash: "srv" and @"\root\cimv2" give \\srv\root\cimv2.
    /// </summary>
    public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
    {
      ManagementScope theConnectionScope = new ManagementScope
      {
        Path = new ManagementPath(@"\\" + machineName + path),
        Options = options
      };
      // Connecting now makes bad hosts or denied access throw here, not at the first query.
      theConnectionScope.Connect();
      return theConnectionScope;
    }
  }
}
