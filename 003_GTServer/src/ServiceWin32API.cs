/*
 * Installs and removes Windows services and grants service logon rights, through P/Invoke calls
 * into advapi32. Uninstall opens the service control manager, then the service; it asks the
 * service to stop, marks it for deletion and closes both handles in nested finally blocks, inner
 * handle first. CalLsaAddpriv turns an account name into a SID, opens the local LSA policy and
 * grants SeServiceLogonRight. It passes the right as a hand-built LSA_UNICODE_STRING whose
 * unmanaged buffer it frees afterwards. The enums and the OpenSCManager, CreateService,
 * ChangeServiceConfig2 and CloseServiceHandle imports are exposed for use elsewhere in the
 * assembly.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GTServer
{
    /// <summary>
    /// Wrapper of the Windows service control manager and LSA API (advapi32) used to install and
    /// remove the GTServer service.
    /// </summary>
    internal static class ServiceWin32API
    {
        [Flags]
        public enum ScmAccessRights : uint
        {
            Connect = 0x0001,
            CreateService = 0x0002,
            EnumerateService = 0x0004,
            Lock = 0x0008,
            QueryLockStatus = 0x0010,
            ModifyBootConfig = 0x0020,
            StandardRightsRequired = 0xF0000,
            /// <summary>
            /// AllAccess combines the standard rights with each specific right, so OpenSCManager
            /// asks for full control of the manager database.
            /// </summary>
            AllAccess = StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig
        }

        [Flags]
        public enum ServiceAccessRights : uint
        {
            QueryConfig = 0x0001,
            ChangeConfig = 0x0002,
            QueryStatus = 0x0004,
            EnumerateDependants = 0x0008,
            Start = 0x0010,
            Stop = 0x0020,
            PauseContinue = 0x0040,
            Interrogate = 0x0080,
            UserDefinedControl = 0x0100,
            /// <summary>
            /// StandardRightsRequired, 0xF0000, already contains this bit, so AllAccess includes
            /// Delete; Uninstall still ORs it in explicitly.
            /// </summary>
            Delete = 0x00010000,
            StandardRightsRequired = 0xF0000,
            AllAccess = StandardRightsRequired | QueryConfig | ChangeConfig | QueryStatus | EnumerateDependants | Start | Stop | PauseContinue | Interrogate | UserDefinedControl
        }

        public enum ServiceType : uint
        {
            Win32OwnProcess = 0x00000010,
            Win32ShareProcess = 0x00000020
        }

        public enum ServiceBootFlag : uint
        {
            AutoStart = 0x00000002,
            DemandStart = 0x00000003,
            Disabled = 0x00000004
        }

        public enum ServiceError : uint
        {
            Ignore = 0x00000000,
            Normal = 0x00000001
        }

        public enum InfoLevel : uint
        {
            SERVICE_CONFIG_DESCRIPTION = 1
        }

        /// <summary>
        /// CharSet.Unicode marshals lpDescription as a wide-string pointer, which matches the W
        /// entry point of ChangeServiceConfig2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            /// <summary>
            /// Seven ints in the layout ControlService fills in; Uninstall passes the struct only
            /// because the call requires it and never reads it back.
            /// </summary>
            public int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Both lengths count bytes, not characters; Length excludes the terminating null and
            /// MaximumLength includes it.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// LsaOpenPolicy needs Length set to the struct size; every other field stays zero.
            /// </summary>
            public int Length;
            public IntPtr RootDirectory, ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor, SecurityQualityOfService;
        }

        private const int SERVICE_CONTROL_STOP = 1;
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        private const string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, ServiceAccessRights dwDesiredAccess,
            ServiceType dwServiceType, ServiceBootFlag dwStartType, ServiceError dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup,
            IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr hService, InfoLevel dwInfoLevel, ref SERVICE_DESCRIPTION lpInfo);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr hService, int dwControl, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", EntryPoint = "LookupAccountNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] Sid, ref int cbSid,
            System.Text.StringBuilder ReferencedDomainName, ref int cchReferencedDomainName, out int peUse);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(IntPtr SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(IntPtr PolicyHandle, byte[] AccountSid, LSA_UNICODE_STRING[] UserRights, int CountOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr ObjectHandle);

        /// <summary>
        /// Stops the service if it runs, then marks it for deletion. Throws when the service
        /// manager or the service cannot be opened, or the deletion fails.
        /// </summary>
        public static void Uninstall(string serviceName)
        {
            // Null machine and database names select the local computer and its active services
            // database.
            IntPtr scm = OpenSCManager(null, null, ScmAccessRights.AllAccess);
            if (scm == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open the service manager.");
            try
            {
                IntPtr service = OpenService(scm, serviceName, ServiceAccessRights.AllAccess | ServiceAccessRights.Delete);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Service not installed: " + serviceName);
                try
                {
                    SERVICE_STATUS status = new SERVICE_STATUS();
                    // The result is ignored, so a service that is already stopped still gets
                    // deleted. DeleteService only marks the service; it goes away once it has
                    // stopped and every handle to it is closed.
                    ControlService(service, SERVICE_CONTROL_STOP, ref status);
                    if (!DeleteService(service))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not delete service " + serviceName);
                }
                finally
                {
                    // This handle is closed before the manager handle in the outer finally, so
                    // both are released on success and when the delete throws.
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Gives the account the "Log on as a service" right. False when the account is unknown or
        /// the right cannot be added.
        /// </summary>
        public static bool CalLsaAddpriv(string account)
        {
            // The SID and domain buffers have fixed sizes. If either is too small,
            // LookupAccountName fails and the method returns false without retrying.
            byte[] sid = new byte[256];
            int sidSize = sid.Length;
            var domain = new System.Text.StringBuilder(256);
            int domainSize = domain.Capacity;
            // A null system name resolves the account on the local computer; the domain name and
            // account type are discarded.
            if (!LookupAccountName(null, account, sid, ref sidSize, domain, ref domainSize, out _))
                return false;

            var attributes = new LSA_OBJECT_ATTRIBUTES();
            attributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            // LsaOpenPolicy returns an NTSTATUS, where 0 means success. On failure no handle
            // exists, so the method returns before the try block that closes it.
            if (LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out IntPtr policy) != 0)
                return false;
            // LSA_UNICODE_STRING holds a raw pointer, so the right name is copied into unmanaged
            // UTF-16 memory that stays put during the call.
            IntPtr buffer = Marshal.StringToHGlobalUni(SE_SERVICE_LOGON_NAME);
            try
            {
                var right = new LSA_UNICODE_STRING[1];
                right[0].Buffer = buffer;
                // "SeServiceLogonRight" has 19 characters, so Length is 38 bytes and MaximumLength
                // is 40, which leaves room for the null terminator.
                right[0].Length = (ushort)(SE_SERVICE_LOGON_NAME.Length * 2);
                right[0].MaximumLength = (ushort)((SE_SERVICE_LOGON_NAME.Length + 1) * 2);
                // LsaAddAccountRights also returns an NTSTATUS, so only 0 counts as success.
                return LsaAddAccountRights(policy, sid, right, 1) == 0;
            }
            finally
            {
                // The buffer is freed only after LsaAddAccountRights has returned. The policy
                // handle is closed in the same finally, so neither leaks whether the grant
                // succeeds or fails.
                Marshal.FreeHGlobal(buffer);
                LsaClose(policy);
            }
        }
    }
}
