/*
 * Spells a paise amount in Indian place values. Rupees splits off the sign and the paise, Number
 * breaks the rupee part into crore, lakh, thousand and hundred groups, and UpToNinetyNine spells
 * each piece under a hundred from the two tables.
 */
using System;
using System.Collections.Generic;

namespace QuavaNex.Core
{
    // Indian place-value counting: units, thousands, lakhs and crores. This is
    // how an Indian owner reads a sum, and there is no library in the box to
    // reach for.
    internal static class AmountWords
    {
        private const long Crore = 10000000;
        private const long Lakh = 100000;

        private static readonly string[] Ones =
        {
            "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight",
            "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen",
            "Sixteen", "Seventeen", "Eighteen", "Nineteen"
        };

        private static readonly string[] Tens =
        {
            "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy",
            "Eighty", "Ninety"
        };

        public static string Rupees(long paise)
        {
            // This value cannot be negated without overflow, so it is rejected before the sign is
            // handled.
            if (paise == long.MinValue) throw new ArgumentOutOfRangeException("paise");
            if (paise < 0) return "Minus " + Rupees(-paise);

            long rupees = paise / 100;
            // For example, 1234567 paise splits into 12345 rupees and 67 paise, giving "Rupees
            // Twelve Thousand Three Hundred Forty-Five and Sixty-Seven Paise Only".
            int paisa = (int)(paise % 100);

            string words;
            if (rupees == 0 && paisa > 0)
            {
                // "Ninety-Five Paise Only", not "Zero Rupees and ...".
                return PaiseWords(paisa) + " Only";
            }
            // Zero paise reaches this line and reads "Rupees Zero Only".
            words = "Rupees " + Number(rupees);
            if (paisa > 0) words += " and " + PaiseWords(paisa);
            return words + " Only";
        }

        public static string Number(long n)
        {
            if (n < 0) throw new ArgumentOutOfRangeException("n");

            if (n == 0) return Ones[0];

            List<string> parts = new List<string>();

            if (n >= Crore)
            {
                // Crores recurse, because the quotient has no upper limit; for example, 1000000000
                // gives "One Hundred Crore".
                parts.Add(Number(n / Crore) + " Crore");
                n %= Crore;
            }
            if (n >= Lakh)
            {
                // After the crores are taken off, n is below a crore, so the lakh count is always
                // under a hundred.
                parts.Add(UpToNinetyNine((int)(n / Lakh)) + " Lakh");
                n %= Lakh;
            }
            if (n >= 1000)
            {
                parts.Add(UpToNinetyNine((int)(n / 1000)) + " Thousand");
                n %= 1000;
            }
            if (n >= 100)
            {
                // n is below 1000 here, so n / 100 is a single digit and can index Ones.
                parts.Add(Ones[n / 100] + " Hundred");
                n %= 100;
            }
            if (n > 0) parts.Add(UpToNinetyNine((int)n));

            return string.Join(" ", parts);
        }

        private static string PaiseWords(int paise)
        {
            // Singular only for exactly one.
            return UpToNinetyNine(paise) + (paise == 1 ? " Paisa" : " Paise");
        }

        private static string UpToNinetyNine(int n)
        {
            if (n < 20) return Ones[n];
            // Round tens take no hyphen; for example, 40 gives "Forty" and 45 gives "Forty-Five".
            if (n % 10 == 0) return Tens[n / 10];
            return Tens[n / 10] + "-" + Ones[n % 10];
        }
    }
}
