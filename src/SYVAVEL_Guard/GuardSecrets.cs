/*
 * Supplies a fixed byte array, decoded afresh from embedded Base64 on each call.
 */
using System;

namespace BradaLor
{
    internal static class GuardSecrets
    {
        public static byte[] GetMasterSecret()
        {
            return Convert.FromBase64String("8VrNmkQzJhnmK/9fndRbx0vuh/rEHoNsjyZ4SbyM7zk=");
        }
    }
}
