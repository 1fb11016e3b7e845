namespace FendeVik.Core.Session;

/// <summary>Bir KABİS web oturumunun hâli.</summary>
public enum SessionState { WaitingForLogin, LoggedIn, Dropped }
