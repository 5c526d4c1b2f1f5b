/*
 * Decides whether a token may be sent: any string with a non-whitespace character passes, with no
 * format check; null, empty or blank fails.
 */
using System;

namespace Rallero.SDK.DCS2.Core.Utils
{
    internal static class Validator
    {
        internal static Boolean IsValidToken(string token)
        {
            Boolean validToken = false;
            if (!string.IsNullOrWhiteSpace(token))
            {
                validToken = true;
            }

            return validToken;
        }
    }
}
