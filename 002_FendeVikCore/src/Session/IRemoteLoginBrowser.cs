namespace FendeVik.Core.Session;

/// <summary>
/// KABİS web'inde giriş yapan tarayıcının, uzaktan kod yollamak için kullanılan yüzü.
/// </summary>
public interface IRemoteLoginBrowser
{
    /// <summary>Kullanıcı adı/şifre/kurum üçlüsüyle giriş denemesi yapar.</summary>
    Task<LoginAttempt> SubmitCredentialsAsync(FendeVik.Remote.RemoteCredentials credentials, System.Threading.CancellationToken ct);

    /// <summary>Girişten sonra gelen kodu girer.</summary>
    Task<LoginAttempt> SubmitCodeAsync(string code, System.Threading.CancellationToken ct);

    /// <summary>Şu anda ekranda hangi adımın olduğuna bakar.</summary>
    Task<LoginStep> CurrentStepAsync(System.Threading.CancellationToken ct);

    /// <summary>Sıkışmış/yarım kalmış bir login akışını baştan başlatır.</summary>
    Task RestartAsync(System.Threading.CancellationToken ct);
}

/// <summary>Giriş akışında hangi noktada olduğumuz.</summary>
public enum LoginStep { Credentials, Code, LoggedIn, Message, Unknown }

/// <summary>Bir giriş denemesinden sonra ekrandaki adım ve sayfanın gösterdiği mesaj.</summary>
public sealed record LoginAttempt(LoginStep Step, string? PageMessage);
