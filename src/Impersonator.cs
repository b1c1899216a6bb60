using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

using BelveNex.Triggers.Stock.Runtime.Instances.SharePoint;

namespace BelveNex.Triggers.Stock.Runtime
{
    /// <summary>
    /// Acts as another account from construction until Dispose: the account is logged on with
    /// LogonUser and its token impersonated. A failed logon throws.
    /// </summary>
    public class Impersonator : IDisposable
    {
        private IntPtr _Token;
        private WindowsImpersonationContext _Context;

        /// <summary>
        /// The user may be DOMAIN\user or user@domain.
        /// </summary>
        public Impersonator(string user, string password)
            : this(user.Contains("\\") ? user.Substring(user.IndexOf('\\') + 1) : user.Split('@')[0],
                   user.Contains("\\") ? user.Substring(0, user.IndexOf('\\')) : user.Contains("@") ? user.Substring(user.IndexOf('@') + 1) : null,
                   password)
        {
        }

        public Impersonator(string user, string domain, string password)
        {
            if (!Win32.LogonUser(user, domain, password, Win32.LogonType.LOGON32_LOGON_INTERACTIVE, Win32.LogonProvider.LOGON32_PROVIDER_DEFAULT, out _Token))
                throw new Win32Exception(Marshal.GetLastWin32Error(), string.Format("LogonUser failed for '{0}'.", user));

            try
            {
                _Context = new WindowsIdentity(_Token).Impersonate();
            }
            catch
            {
                Win32.CloseHandle(_Token);
                throw;
            }
        }

        public void Dispose()
        {
            if (_Context != null)
            {
                _Context.Undo();
                _Context = null;
                Win32.CloseHandle(_Token);
            }
        }
    }
}
