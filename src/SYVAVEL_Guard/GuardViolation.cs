using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace BradaLor
{
    internal sealed class GuardViolation : Exception
    {
        internal readonly string ReportStatus;
        public GuardViolation(string message) : this(message, "BLOCKED") { }
        public GuardViolation(string message, string reportStatus) : base(message) { ReportStatus = reportStatus; }
    }
}
