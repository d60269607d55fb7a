/*
 * Exception that carries a type code beside its message, so a handler can branch on Type instead
 * of parsing the text.
 */
using System;

namespace BackItUp.Infrastructure.NeroAPIWrapper
{
    public enum NeroLicenseUIExceptionType
    {
        Burning_Red_NotEqualTo_Blue
    }

    public class NeroLicenseUIException : Exception
    {
        public NeroLicenseUIExceptionType Type { get; private set; }

        public NeroLicenseUIException(string message, NeroLicenseUIExceptionType type)
            : base(message)
        {
            Type = type;
        }
    }
}
