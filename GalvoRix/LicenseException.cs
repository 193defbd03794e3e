/*
 * Defines an exception that carries only a message, passed to Exception.
 */
using System;

namespace GalvoRix
{
    public class LicenseException : Exception
    {
        public LicenseException(string message)
            : base(message)
        {
        }
    }
}
