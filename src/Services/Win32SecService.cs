/*
 * Declares the Win32 functions and structures for working with the local security policy and with
 * process token privileges. The LSA group opens a policy handle, resolves account names to SIDs
 * and grants account rights to a SID. The token group opens the current process token, looks up
 * the LUID of a privilege and adjusts it. The LSA calls return NTSTATUS codes, which
 * LsaNtStatusToWinError converts to Win32 error codes. Handles and buffers from LSA are released
 * with LsaClose and LsaFreeMemory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;

namespace BrariNia.Services
{
    internal sealed class Win32SecService
    {
        /// <summary>
        /// A null SystemName array marshals as a null pointer, which targets the local computer.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true), SuppressUnmanagedCodeSecurity]
        internal static extern uint LsaOpenPolicy(
            LSA_UNICODE_STRING[] SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            int AccessMask,
            out IntPtr PolicyHandle
        );

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true), SuppressUnmanagedCodeSecurity]
        internal static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr pSID,
            LSA_UNICODE_STRING[] UserRights,
            int CountOfRights
        );

        /// <summary>
        /// ReferencedDomains and Sids receive buffers allocated by LSA, which must be freed with
        /// LsaFreeMemory.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true), SuppressUnmanagedCodeSecurity]
        internal static extern int LsaLookupNames2(
            IntPtr PolicyHandle,
            uint Flags,
            uint Count,
            LSA_UNICODE_STRING[] Names,
            ref IntPtr ReferencedDomains,
            ref IntPtr Sids
        );

        [DllImport("advapi32")]
        internal static extern int LsaNtStatusToWinError(int NTSTATUS);

        [DllImport("advapi32")]
        internal static extern int LsaClose(IntPtr PolicyHandle);

        [DllImport("advapi32")]
        internal static extern int LsaFreeMemory(IntPtr Buffer);

        /// <summary>
        /// Length and MaximumLength count bytes, not characters: for "abc" Length is 6.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LSA_UNICODE_STRING
        {
            internal UInt16 Length;
            internal UInt16 MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Buffer;
        }

        /// <summary>
        /// LsaOpenPolicy expects this structure zeroed and does not use its members.
        /// </summary>
        public struct LSA_OBJECT_ATTRIBUTES
        {
            internal int Length;
            internal IntPtr RootDirectory;
            internal IntPtr ObjectName;
            internal int Attributes;
            internal IntPtr SecurityDescriptor;
            internal IntPtr SecurityQualityOfService;
        }

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LookupPrivilegeValue(string lpSystemName, string lpName,
        out LUID lpLuid);

        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        };

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool
        DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, uint BufferLength, IntPtr
        PreviousState, IntPtr ReturnLength);

        /// <summary>
        /// Has room for exactly one privilege, so PrivilegeCount must be 1 to match this layout.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID Luid;
            public int Attributes;
        }

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool OpenProcessToken(IntPtr ProcessHandle, uint
        DesiredAccess, out IntPtr TokenHandle);

        /// <summary>
        /// Returns a pseudo-handle for the current process that does not need closing.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();
    }
}
