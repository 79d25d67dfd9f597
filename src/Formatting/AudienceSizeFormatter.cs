/*
 * Turns a nullable audience size into a short label such as "≈ 2.5M". Null or negative sizes give
 * a placeholder text. Zero and values below 1000 are shown whole. Larger values are divided by the
 * matching power of 1000, printed with one decimal in invariant culture and given a K, M, B or T
 * suffix.
 */
using System.Globalization;

namespace Dalnonix.Cms.Odp.Formatting;

/// <summary>
/// Returns a short, human-friendly representation of an audience size.
/// </summary>
/// <remarks>
/// <para>ODP returns <c>-1</c> when an audience's size has not been computed yet.</para>
/// <para>
/// Note: the value is rounded to one decimal place, not floored.
/// </para>
/// </remarks>
public static class AudienceSizeFormatter
{
    private static readonly string[] Suffixes = ["", "K", "M", "B", "T"];

    public static string Format(long? size)
    {
        if (!size.HasValue || size < 0)
        {
            return "Calculating size...";
        }

        var value = size.Value;
        if (value == 0)
        {
            // Math.Log10(0) is -infinity, which would produce a garbage suffix index.
            return "≈ 0";
        }

        // This counts whole groups of three digits. For 999, log10 is 2.99, so the power is 0. For
        // 1500, log10 is 3.18, and 3.18 / 3 = 1.06 truncates to 1.
        var thousandPower = (int)(Math.Log10(value) / 3);
        if (thousandPower == 0)
        {
            return $"≈ {value}";
        }

        // Clamp to the available suffix range so an unexpectedly large value falls back
        // gracefully instead of throwing an IndexOutOfRangeException.
        thousandPower = Math.Min(thousandPower, Suffixes.Length - 1);

        var divisor = Math.Pow(10, thousandPower * 3);
        // A value that rounds up to 1000 of this suffix, such as 999,950, takes the next one: "≈ 1M".
        if (Math.Round(value / divisor, 1, MidpointRounding.AwayFromZero) >= 1000 && thousandPower < Suffixes.Length - 1)
        {
            thousandPower++;
            divisor *= 1000;
        }
        // The divisor is a double, so the fraction is kept. For example, 2,460,000 / 1e6 = 2.46,
        // which F1 prints as "2.5", giving "≈ 2.5M".
        var rounded = value / divisor;

        // Strip trailing zeros and the decimal point: 1.0 -> "1", 2.5 -> "2.5"
        var formatted = rounded.ToString("F1", CultureInfo.InvariantCulture)
            .TrimEnd('0')
            .TrimEnd('.');

        return $"≈ {formatted}{Suffixes[thousandPower]}";
    }
}
