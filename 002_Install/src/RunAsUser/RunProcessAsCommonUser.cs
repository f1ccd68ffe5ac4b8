using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace RunAsUser
{
    /// <summary>
    /// Starts a program with a copy of the token of the desktop shell, so the program runs as the
    /// signed-in desktop user rather than as this setup process.
    /// </summary>
    public class RunProcessAsCommonUser
    {
        #region dllimport

        /// <summary>
        /// 复制主token
        /// </summary>
        /// <param name="hExistingToken">要复制的token</param>
        /// <param name="dwDesiredAccess">新token将授予的访问权限</param>
        /// <param name="lpThreadAttributes">指向SECURITY_ATTRIBUTES结构的指针，该结构指定新令牌的安全描述符，并确定返回的句柄是否可以被子进程继承。如果lpTokenAttributes为NULL，则复制令牌时子进程无法继承句柄，并且分配给新令牌的安全描述符是DACL为空的默认描述符。</param>
        /// <param name="ImpersonationLevel">指定新令牌的模拟级别。如果HExistingToken是主令牌，则此参数有效；否则忽略。</param>
        /// <param name="dwTokenType">新令牌类型。</param>
        /// <param name="phNewToken">接收复制的句柄</param>
        /// <returns></returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        extern static bool DuplicateTokenEx(
            IntPtr hExistingToken,
            uint dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            Int32 ImpersonationLevel,
            Int32 dwTokenType,
            ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        extern static bool OpenProcessToken(
           IntPtr ProcessHandle, // handle to process
           uint DesiredAccess, // desired access to process
          ref IntPtr TokenHandle  // handle to open access token
           );

        /// <summary>
        /// 创建进程
        /// </summary>
        /// <param name="hToken"></param>
        /// <param name="dwLogonFlags"></param>
        /// <param name="lpApplicationName"></param>
        /// <param name="lpCommandLine"></param>
        /// <param name="dwCreationFlags"></param>
        /// <param name="lpEnvironment"></param>
        /// <param name="lpCurrentDirectory"></param>
        /// <param name="lpStartupInfo"></param>
        /// <param name="lpProcessInformation"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool
        CreateProcessWithTokenW(
            IntPtr hToken,
            UInt32 dwLogonFlags,
            string lpApplicationName,
            string lpCommandLine,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);



        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        #endregion

        #region const

        internal enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation = 2
        }

        /// <summary>
        /// Duplication is the only use of the shell token, so this is the only right requested when
        /// opening it.
        /// </summary>
        const UInt32 TOKEN_DUPLICATE = 0x0002;

        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3,
        }


        /// <summary>
        /// Field order and types follow the Win32 SECURITY_ATTRIBUTES layout for marshalling, and
        /// nLength must hold the marshalled size.
        /// </summary>
        internal struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }


        public const UInt32 LOGON_WITH_PROFILE = 0x00000001;



        internal struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// Field order and types follow the Win32 STARTUPINFO layout, so reordering or retyping a
        /// field changes what the native call reads.
        /// </summary>
        public struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }


        public const UInt32 NORMAL_PRIORITY_CLASS = 0x00000020;

        const int GENERIC_ALL_ACCESS = 0x10000000;

        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        #endregion



        /// <summary>
        /// 创建进程给到桌面对应的用户
        /// </summary>
        /// <param name="processpath">进程路径</param>
        public static void CreateProcess(string processpath)
        {
            IntPtr hToken = IntPtr.Zero;

            // Only the first explorer process found is used as the source of the user token.
            Process[] explorers = Process.GetProcessesByName("explorer");
            Int32 desiredPid = -1;
            if (explorers.Length > 0)
            {
                desiredPid = explorers[0].Id;
            }

            
            var process = Process.GetProcessById(desiredPid);
            // The handle is opened with TOKEN_DUPLICATE only, because DuplicateTokenEx below is
            // the only call made with it.
            OpenProcessToken(process.Handle, TOKEN_DUPLICATE, ref hToken);
            CloseHandle(process.Handle);

            IntPtr newToken = IntPtr.Zero;
            SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();
            // Only nLength is set. The descriptor stays zero and inheritance stays false, so the
            // new token gets a default descriptor and child processes cannot inherit its handle.
            securityAttributes.nLength = (UInt32)Marshal.SizeOf(securityAttributes);

            PROCESS_INFORMATION pi;

            // CreateProcessWithTokenW needs a primary token, so TokenPrimary is requested even
            // though the shell token is used only as a template.
            if (!DuplicateTokenEx(
                hToken,
                GENERIC_ALL_ACCESS,
                ref securityAttributes,
                (int)SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                (int)TOKEN_TYPE.TokenPrimary,
                ref newToken))
            {
                int err = Marshal.GetLastWin32Error();

                var msg = String.Format("DuplicateTokenEx Error: {0}", err);
            }

            // Once the token is duplicated, the original handle is no longer needed.
            CloseHandle(hToken);

            // Start process...

            pi = new PROCESS_INFORMATION();

            STARTUPINFO si = new STARTUPINFO();
            // LOGON_WITH_PROFILE loads the user's profile before the process starts. Because the
            // application name is null, the program is taken from the leading token of processpath
            // under Win32 command-line parsing rules.
            if (!CreateProcessWithTokenW(
                 newToken,
                LOGON_WITH_PROFILE,
                null,
                processpath,
                NORMAL_PRIORITY_CLASS | CREATE_UNICODE_ENVIRONMENT,
                IntPtr.Zero,
                null,
                ref si,
                out pi))
            {
                int err = Marshal.GetLastWin32Error();
                
                var msg = String.Format("CreateProcessAsUser Error: {0}", err);

            }
        }
    }
}
