using System;
using System.Collections.Generic;
using System.Text;

namespace GT3PoseKit
{
    /// <summary>
    /// How alike two item ids or display names are, 0 to 1, on the scale MinimumSimilarity's text
    /// gives: 1 for the same name, 0.9 for number variants (G17/G18), 0.85 to 0.9 for a short
    /// suffix (G17/G17L), and under 0.8 for names that are only spelt alike.
    /// </summary>
    internal static class Similarity
    {
        private const int MaxSuffix = 4;

        public static float Score(string a, string b)
        {
            string x = Normalise(a), y = Normalise(b);
            if (x.Length == 0 || y.Length == 0) return 0f;
            if (x == y) return 1f;
            // Same letters and the same run layout, only the numbers differ: G17 and G18.
            List<string> tx = Runs(x), ty = Runs(y);
            if (tx.Count == ty.Count)
            {
                bool sameLetters = true;
                for (int i = 0; i < tx.Count && sameLetters; i++)
                {
                    bool digits = char.IsDigit(tx[i][0]);
                    sameLetters = digits == char.IsDigit(ty[i][0]) && (digits || tx[i] == ty[i]);
                }
                if (sameLetters) return 0.9f;
            }
            // One name is the other with a few characters added: G17 and G17L. A shorter suffix
            // on a longer name scores a little higher, but stays under the number variants.
            string shorter = x.Length < y.Length ? x : y, longer = x.Length < y.Length ? y : x;
            int extra = longer.Length - shorter.Length;
            if (extra <= MaxSuffix && (longer.StartsWith(shorter, StringComparison.Ordinal) || longer.EndsWith(shorter, StringComparison.Ordinal)))
                return 0.85f + 0.04f * (1f - (float)extra / longer.Length);
            // Anything else only counts how alike the spelling is, kept under 0.8.
            return 0.8f * (1f - (float)Distance(x, y) / longer.Length);
        }

        // Lower case, letters and digits only, so "Glock_17" and "glock 17" compare equal.
        private static string Normalise(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        // Splits into runs of digits and runs of anything else: "g17l" gives g, 17, l.
        private static List<string> Runs(string s)
        {
            List<string> runs = new List<string>();
            int start = 0;
            for (int i = 1; i <= s.Length; i++)
            {
                if (i == s.Length || char.IsDigit(s[i]) != char.IsDigit(s[i - 1]))
                {
                    runs.Add(s.Substring(start, i - start));
                    start = i;
                }
            }
            return runs;
        }

        // Levenshtein distance with two rows.
        private static int Distance(string a, string b)
        {
            int[] prev = new int[b.Length + 1], cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                int[] t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }
    }
}
