/*
 * Grants an account the Windows right to log on as a service through the local LSA policy. It
 * opens the policy with create-account and name-lookup access, turns the name into a SID, and adds
 * SeServiceLogonRight to that SID. The lookup buffers are freed and the policy handle is closed in
 * finally. Any nonzero NTSTATUS becomes a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BrariNia.Services
{
    public class SecurityService
    {
        /// <summary>
        /// LsaAddAccountRights needs lookup access on the handle, and create-account access when
        /// the account has no policy entry yet. The two masks combine to 0x810.
        /// </summary>
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        private const string SeServiceLogonRight = "SeServiceLogonRight";

        /// <summary>
        /// Mirrors the native record's field order, so PtrToStructure can read the first entry of
        /// the buffer returned by the lookup.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_TRANSLATED_SID2
        {
            internal int Use;
            internal IntPtr Sid;
            internal int DomainIndex;
            internal uint Flags;
        }

        /// <summary>
        /// Gives the account the right to log on as a service, which the Windows services it runs
        /// need. Throws when the account is unknown or the right cannot be granted.
        /// </summary>
        public void GrantUserLogonAsAService(string userName)
        {
            var attributes = new Win32SecService.LSA_OBJECT_ATTRIBUTES();
            attributes.Length = Marshal.SizeOf(typeof(Win32SecService.LSA_OBJECT_ATTRIBUTES));
            // A null system name opens the local machine's policy.
            uint status = Win32SecService.LsaOpenPolicy(null, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out IntPtr policy);
            // This throws before try, so a failed open has no handle to close.
            ThrowOnFailure((int)status);
            // These start at zero so that finally frees only what the lookup allocated.
            IntPtr domains = IntPtr.Zero;
            IntPtr sids = IntPtr.Zero;
            try
            {
                ThrowOnFailure(Win32SecService.LsaLookupNames2(policy, 0, 1, new[] { ToLsaString(userName) }, ref domains, ref sids));
                // Only the first entry is read, because exactly one name was looked up. A name
                // that maps to nothing gives a nonzero status and throws first.
                var sid = (LSA_TRANSLATED_SID2)Marshal.PtrToStructure(sids, typeof(LSA_TRANSLATED_SID2));
                // Sid points into the sids buffer, which is why that buffer is freed only in
                // finally, after this call.
                ThrowOnFailure((int)Win32SecService.LsaAddAccountRights(policy, sid.Sid, new[] { ToLsaString(SeServiceLogonRight) }, 1));
            }
            finally
            {
                if (sids != IntPtr.Zero) Win32SecService.LsaFreeMemory(sids);
                if (domains != IntPtr.Zero) Win32SecService.LsaFreeMemory(domains);
                Win32SecService.LsaClose(policy);
            }
        }

        /// <summary>
        /// The lengths are in bytes, two per UTF-16 character; MaximumLength adds room for a
        /// terminator. For "SeServiceLogonRight" (19 chars), Length is 38 and MaximumLength is 40.
        /// </summary>
        private static Win32SecService.LSA_UNICODE_STRING ToLsaString(string value)
        {
            return new Win32SecService.LSA_UNICODE_STRING
            {
                Buffer = value,
                Length = (ushort)(value.Length * 2),
                MaximumLength = (ushort)((value.Length + 1) * 2)
            };
        }

        private static void ThrowOnFailure(int ntStatus)
        {
            // Zero is STATUS_SUCCESS. Any other status throws, including non-error ones; the
            // exception carries the mapped Win32 code and its system message.
            if (ntStatus != 0)
            {
                throw new Win32Exception(Win32SecService.LsaNtStatusToWinError(ntStatus));
            }
        }
    }
}
