namespace FendeVik.Core.Pool;

/// <summary>Havuz işlenirken bekleme verilen noktalar.</summary>
public enum PaceStep
{
    /// <summary>Forma gidiş.</summary>
    Navigate,

    /// <summary>Tek bir alan.</summary>
    Field,

    /// <summary>Gönderim.</summary>
    Submit,

    /// <summary>Kayıtlar arası.</summary>
    BetweenRecords,
}
