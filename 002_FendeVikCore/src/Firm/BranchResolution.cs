using System.Text.Json;
using System.Text.Json.Serialization;

namespace FendeVik.Core.Firm;

/// <summary>Şube seçim sonucu.</summary>
public enum BranchResolution
{
    /// <summary>Tek şube — otomatik seçildi.</summary>
    AutoSelected,
    /// <summary>Önceki seçim hâlâ geçerli — korundu.</summary>
    KeptPrevious,
    /// <summary>Birden fazla şube, seçilmiş şube yok — kullanıcı seçmeli.</summary>
    NeedsChoice,
    /// <summary>Şube yok.</summary>
    Empty
}
