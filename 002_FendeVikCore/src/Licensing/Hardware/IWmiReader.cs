namespace FendeVik.Core.Licensing.Hardware;

/// <summary>
/// WMI okuyucu soyutlaması — WMI erişilemeyen bilgisayarlarda boş döner ve
/// yedeğe düşülür (PLAN §5.5).
/// </summary>
public interface IWmiReader
{
    /// <summary>
    /// Bir WMI sınıfındaki tüm örneklerden belirtilen özelliğin değerlerini döndürür.
    /// Erişilemezse boş koleksiyon.
    /// </summary>
    IReadOnlyList<string> ReadAll(string wmiClass, string property);
}
