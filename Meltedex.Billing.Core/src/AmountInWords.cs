/*
 * Writes a bill's amount in words as Indian bills print it, counting in thousands, lakhs and
 * crores: 123456.50 reads "Rupees One Lakh Twenty Three Thousand Four Hundred Fifty Six and
 * Fifty Paise Only".
 */
namespace Meltedex.Billing.Core;

public static class AmountInWords
{
    private static readonly string[] Ones =
    [
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen",
        "Nineteen"
    ];

    private static readonly string[] Tens =
        ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    /// <summary>The amount, rounded to paise, in words; a negative amount starts with "Minus".</summary>
    public static string ToRupees(decimal amount)
    {
        var rounded = Rounding.Money(amount);
        var abs = Math.Abs(rounded);
        var rupees = (long)decimal.Truncate(abs);
        var paise = (int)((abs - rupees) * 100);
        var text = "Rupees " + (rupees == 0 ? "Zero" : Words(rupees));
        if (paise > 0) text += " and " + Words(paise) + " Paise";
        return (rounded < 0 ? "Minus " : "") + text + " Only";
    }

    private static string Words(long n)
    {
        var parts = new List<string>();
        void Add(long value, string scale)
        {
            if (value > 0) parts.Add(Words(value) + " " + scale);
        }
        // Crores may themselves run past a hundred, so they are read as a whole number again.
        Add(n / 10_000_000, "Crore");
        n %= 10_000_000;
        Add(n / 100_000, "Lakh");
        n %= 100_000;
        Add(n / 1000, "Thousand");
        n %= 1000;
        if (n >= 100) parts.Add(Ones[n / 100] + " Hundred");
        n %= 100;
        if (n >= 20) parts.Add(n % 10 == 0 ? Tens[n / 10] : Tens[n / 10] + " " + Ones[n % 10]);
        else if (n > 0) parts.Add(Ones[n]);
        return string.Join(" ", parts);
    }
}
