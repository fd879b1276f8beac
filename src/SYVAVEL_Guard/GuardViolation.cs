/*
 * Exception for guard failures that carries a report status, defaulting to "BLOCKED".
 */
using System;

namespace BradaLor
{
    internal sealed class GuardViolation : Exception
    {
        internal readonly string ReportStatus;
        public GuardViolation(string message) : this(message, "BLOCKED") { }
        public GuardViolation(string message, string reportStatus) : base(message) { ReportStatus = reportStatus; }
    }
}
