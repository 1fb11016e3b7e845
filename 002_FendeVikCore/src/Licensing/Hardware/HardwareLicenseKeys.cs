namespace FendeVik.Core.Licensing.Hardware;

/// <summary>
/// Donanımdan üretilen kayıt anahtarı ve lisans doğrulamasında denenecek aday anahtarlar.
/// </summary>
public sealed record HardwareLicenseKeys(string RegistrationKey, IReadOnlyList<string> Candidates);
