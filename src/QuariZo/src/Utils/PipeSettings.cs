using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// Builds the ACL for the service's pipe: read/write for interactive users, read/write and the
    /// right to open new instances for administrators, and full control for LocalSystem.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class PipeSettings
    {
        [SupportedOSPlatform("windows")]
        public static PipeSecurity CreateSystemIOPipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();

            // Allow interactively logged-on users
            try
            {
                // Any user logged on interactively can connect at the pipe level; restricting
                // callers to approved executables is left to the signature gate.
                var interactiveAccessRule = new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow);
                // A failure in any one rule is swallowed, so the returned ACL may lack that entry;
                // these rules only allow and never deny.
                pipeSecurity.AddAccessRule(interactiveAccessRule);
            }
            catch { /* ignore */ }

            // Allow local administrators
            try
            {
                var adminAccessRule = new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
                    AccessControlType.Allow);
                pipeSecurity.AddAccessRule(adminAccessRule);
            }
            catch { /* ignore */ }

            // Allow the Local System account full control
            try
            {
                var systemAccessRule = new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow);
                pipeSecurity.AddAccessRule(systemAccessRule);
            }
            catch { /* ignore */ }

            return pipeSecurity;
        }
    }
}
