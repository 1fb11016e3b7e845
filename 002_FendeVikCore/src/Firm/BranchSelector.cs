namespace FendeVik.Core.Firm;

/// <summary>şube seçiminin kuralları — veritabanından ve UI'dan ayrık, testi kolay.</summary>
public static class BranchSelector
{
    /// <summary>
    /// Şube listesinden kullanılacak şubeyi belirler: liste boşsa seçim yok,
    /// tek şube varsa o seçilir, birden çok şube varsa önceki seçim hâlâ
    /// listedeyse korunur, değilse kullanıcıya seçtirilir.
    /// </summary>
    /// <param name="branches">Veritabanından okunan şubeler.</param>
    /// <param name="previousCode">
    /// Ayardan okunan önceki seçim, yoksa null. Önceki seçim korunur, o artık
    /// yoksa seçtirilir.
    /// </param>
    public static (BranchResolution Kind, Branch? Selected) Resolve(
        IReadOnlyList<Branch> branches, string? previousCode)
    {
        if (branches.Count == 0)
            return (BranchResolution.Empty, null);

        // A lone branch is picked even when it differs from the previous code.
        if (branches.Count == 1)
            return (BranchResolution.AutoSelected, branches[0]);

        // The code match is ordinal and case-sensitive, so "a1" does not keep "A1". With two or
        // more branches, a null previous code always ends in NeedsChoice.
        Branch? previous = previousCode is null
            ? null
            : branches.FirstOrDefault(b => string.Equals(b.Code, previousCode, StringComparison.Ordinal));

        return previous is not null
            ? (BranchResolution.KeptPrevious, previous)
            : (BranchResolution.NeedsChoice, null);
    }
}
