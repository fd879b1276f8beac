/*
 * Declares kernel32 imports that report whether the current process, or the process behind a given
 * handle, is being debugged.
 */
using System;
using System.Runtime.InteropServices;

namespace BradaLor
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CheckRemoteDebuggerPresent(IntPtr process, out bool debuggerPresent);
    }
}
