using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Fenvoria.Dedup;

/// <summary>
/// Normalises each line to a fingerprint (lowercased, everything that isn't a
/// letter or digit stripped) and suppresses lines that have already been sent,
/// either as an exact fingerprint match or as a near-duplicate of a
/// fingerprint that has already been recorded (substring, or a close
/// in-order character match whose endings agree).
///
/// Membership is checked against <i>every</i> fingerprint recorded since the
/// last <see cref="Reset"/>, not just the last emission, so repeats separated
/// by unrelated lines are still caught. Suppressed near-duplicates are recorded
/// too. Call <see cref="Reset"/> between sentences so a genuinely repeated line
/// later on is preserved.
/// </summary>
public sealed class TextDeduper
{
    /// <summary>
    /// The list and the set always hold the same fingerprints: the set answers exact matches, the
    /// list is scanned for near-duplicates.
    /// </summary>
    private readonly List<string> _seenFingerprints = new();
    private readonly HashSet<string> _seenFingerprintSet = new(StringComparer.Ordinal);

    public void Reset()
    {
        _seenFingerprints.Clear();
        _seenFingerprintSet.Clear();
    }

    /// <summary>
    /// Returns trimmed lines in input order. Null, blank and letter-less lines are skipped without
    /// being recorded; repeats inside the same batch are suppressed too.
    /// </summary>
    public List<string> FilterNovel(IEnumerable<string> lines, List<string>? suppressed = null)
    {
        var kept = new List<string>();
        foreach (var raw in lines)
        {
            var trimmed = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(trimmed)) continue;

            var fp = Normalise(trimmed);
            if (fp.Length == 0) continue;

            if (_seenFingerprintSet.Contains(fp))
            {
                suppressed?.Add(trimmed);
                continue;
            }

            if (IsSimilarToAny(fp))
            {
                suppressed?.Add(trimmed);
                // Recording the variant means a later identical copy is caught by the exact check
                // without another similarity scan.
                _seenFingerprintSet.Add(fp);
                _seenFingerprints.Add(fp);
                continue;
            }

            _seenFingerprintSet.Add(fp);
            _seenFingerprints.Add(fp);
            kept.Add(trimmed);
        }
        return kept;
    }

    private bool IsSimilarToAny(string candidate)
    {
        for (int i = _seenFingerprints.Count - 1; i >= 0; i--)
            if (IsSimilar(_seenFingerprints[i], candidate)) return true;
        return false;
    }

    // Near-duplicates may differ by up to ~35% of their length (the shorter
    // string must be at least 65% of the longer one). The LCS-tail guard keeps
    // the rule from firing when two distinct sentences share long boilerplate
    // but diverge at the ending, where the trailing chars must still agree.
    private static bool IsSimilar(string a, string b)
    {
        if (a == b) return true;
        var (shorter, longer) = a.Length < b.Length ? (a, b) : (b, a);
        // Containment wins regardless of length ratio, e.g. "hello" inside "hellothere".
        if (shorter.Length >= 4 && longer.Contains(shorter, StringComparison.Ordinal))
            return true;
        // The shorter must be at least 65% of the longer: a 20-char fingerprint only matches ones
        // of 13 chars or more.
        if (shorter.Length * 100 < longer.Length * 65) return false;
        if (shorter.Length < 5) return false;

        // The LCS must cover at least 80% of the shorter string: with 10 chars, at least 8 must
        // appear in order.
        if (LongestCommonSubsequenceLength(a, b) * 100 < shorter.Length * 80) return false;

        return TailsAgree(a, b, shorter.Length);
    }

    private static bool TailsAgree(string a, string b, int shorterLen)
    {
        const double TailRatio = 0.25;
        // A quarter of the shorter length, clamped to 2–6: 10 chars give 2, 16 give 4, 40 give 6.
        // Tails pass with an edit distance of at most half that.
        int tailLen = Math.Min(6, Math.Max(2, (int)(shorterLen * TailRatio)));
        if (a.Length < tailLen || b.Length < tailLen) return true;
        var aTail = a[^tailLen..];
        var bTail = b[^tailLen..];
        int dist = LevenshteinBounded(aTail, bTail, tailLen);
        return dist <= tailLen / 2;
    }

    public static string Normalise(string s)
    {
        // NFKC folds full-width and other compatibility forms to their plain letters before
        // lowercasing; invariant lowercasing keeps the result independent of the UI culture.
        // Surrogate halves are not letters, so emoji are dropped.
        var folded = s.Normalize(NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture);
        var sb = new StringBuilder(folded.Length);
        foreach (var ch in folded)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        }
        return sb.ToString();
    }

    // Longest common subsequence of two short fingerprint strings. LCS/min(len) is
    // the fraction of the shorter string's characters that appear in order inside
    // the longer one, allowing skips, so an occasional dropped character mid-line
    // doesn't break detection.
    private static int LongestCommonSubsequenceLength(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        // Swapping keeps the two rolling rows sized by the shorter string.
        if (a.Length < b.Length) (a, b) = (b, a);

        int m = a.Length, n = b.Length;
        var prev = new int[n + 1];
        var curr = new int[n + 1];

        for (int i = 1; i <= m; i++)
        {
            for (int j = 1; j <= n; j++)
                curr[j] = a[i - 1] == b[j - 1] ? prev[j - 1] + 1 : Math.Max(prev[j], curr[j - 1]);
            (prev, curr) = (curr, prev);
        }
        // The swap at the end of each row leaves the final row in prev.
        return prev[n];
    }

    // Levenshtein with an early-exit ceiling — bails as soon as a row's minimum
    // distance exceeds the cap, which keeps the tail-agreement check cheap when
    // the strings are obviously different.
    private static int LevenshteinBounded(string a, string b, int ceiling)
    {
        int m = a.Length, n = b.Length;
        if (m == 0) return n;
        if (n == 0) return m;
        // The length difference alone is a lower bound on the distance.
        if (Math.Abs(m - n) > ceiling) return ceiling + 1;

        var prev = new int[n + 1];
        var curr = new int[n + 1];
        for (int j = 0; j <= n; j++) prev[j] = j;

        for (int i = 1; i <= m; i++)
        {
            curr[0] = i;
            int rowMin = curr[0];
            for (int j = 1; j <= n; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                if (curr[j] < rowMin) rowMin = curr[j];
            }
            // Row minima never decrease in later rows, so exceeding the ceiling here is final;
            // ceiling + 1 means "more than ceiling".
            if (rowMin > ceiling) return ceiling + 1;
            (prev, curr) = (curr, prev);
        }
        return prev[n];
    }
}
