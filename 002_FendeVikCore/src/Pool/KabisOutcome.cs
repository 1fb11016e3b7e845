namespace FendeVik.Core.Pool;

/// <summary>Bir KABİS gönderiminin sonucu.</summary>
public enum KabisOutcome
{
    /// <summary>Çalıştı.</summary>
    Success,

    /// <summary>Zaten yapılmıştı.</summary>
    AlreadyDone,

    /// <summary>KABİS reddetti.</summary>
    Rejected,

    /// <summary>Oturum uçtu.</summary>
    SessionLost,

    /// <summary>İptal.</summary>
    Cancelled,
}
