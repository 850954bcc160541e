/*
 * Shortens a Guid's text to its first and last few characters, joined by two dots.
 */
using System;

namespace Brarovo.Front.Api.KaspiQrPlugin.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var s = orderId.ToString();
            // The 36-character default text yields 4+2+4=10 characters at count 4; counts of 18 or
            // more, or zero and below, keep it whole.
            return showCharsCount >= s.Length / 2 || showCharsCount <= 0
                ? s
                : $"{s.Substring(0, showCharsCount)}..{s.Substring(s.Length - showCharsCount, showCharsCount)}";
        }
    }
}
