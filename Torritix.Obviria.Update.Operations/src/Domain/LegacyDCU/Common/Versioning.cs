/*
 * Compares dotted version strings segment by segment. VersionCompare pads the shorter side with
 * "0" and passes each pair of segments to ComparePart. ComparePart splits a segment with _Part and
 * compares its leading letters, then its number, then whatever follows the number.
 */
using System;
using System.Text.RegularExpressions;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common
{
    /// <summary>
    /// The values match the sign of a comparison, so VersionCompare can cast Math.Sign of a result
    /// straight to this type.
    /// </summary>
    public enum CompareResult
    {
        Less = -1,
        Equal = 0,
        Greater = 1,
    }

    public static class Versioning
    {
        /// <summary>
        /// Every group can be empty, so any trimmed single-line segment matches. For example,
        /// "A01b" splits into prefix "A", number "01" and suffix "b".
        /// </summary>
        private static readonly Regex _Part = new Regex(@"^(?<prefix>[^0-9]*)(?<number>[0-9]*)(?<suffix>.*)$");

        /// <summary>
        /// Compares dotted versions part by part: numbers by value, letters (as in <c>A01</c>) before their number; a missing part counts as 0.
        /// </summary>
        public static CompareResult VersionCompare(string left, string right)
        {
            var leftParts = (left ?? string.Empty).Split('.');
            var rightParts = (right ?? string.Empty).Split('.');
            // With "1.0" against "1", the second pass compares "0" with the padded "0" and the
            // result is Equal. A null or empty version becomes one empty segment, which equals
            // "0".
            for (int index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
            {
                var result = ComparePart(index < leftParts.Length ? leftParts[index] : "0", index < rightParts.Length ? rightParts[index] : "0");
                if (result != 0)
                {
                    // string.Compare may return any magnitude, so Math.Sign brings the result to
                    // -1, 0 or 1.
                    return (CompareResult)Math.Sign(result);
                }
            }
            return CompareResult.Equal;
        }

        private static int ComparePart(string left, string right)
        {
            Match leftMatch = _Part.Match(left.Trim()), rightMatch = _Part.Match(right.Trim());
            // Prefixes decide first, so "A09" is less than "B01" whatever the digits.
            var result = string.Compare(leftMatch.Groups["prefix"].Value, rightMatch.Groups["prefix"].Value, StringComparison.OrdinalIgnoreCase);
            if (result != 0)
            {
                return result;
            }

            // The digits are compared as values, so "1.10" is greater than "1.9" (10 > 9) and "01"
            // equals "1".
            result = ParseNumber(leftMatch.Groups["number"].Value).CompareTo(ParseNumber(rightMatch.Groups["number"].Value));
            return result != 0 ? result : string.Compare(leftMatch.Groups["suffix"].Value, rightMatch.Groups["suffix"].Value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A part with no digits counts as number 0. This makes "A" and "A0" tie on the number and
        /// fall through to the suffix.
        /// </summary>
        private static decimal ParseNumber(string digits) => digits.Length == 0 ? 0 : decimal.Parse(digits);
    }
}
