/*
 * Reads four hardware identifiers (BIOS serial, processor id, baseboard serial and physical media
 * serial) through an IWmiReader and joins them into license key strings. GetKeys queries each WMI
 * class once. It builds the registration key from the first value of each class with DelphiFirst,
 * and builds the other candidates from the trimmed, non-blank values picked by LoaderFirstNonEmpty
 * and LoaderAllDiskSerials. Query turns any exception into a WmiResult holding error text.
 * DelphiFirst and LoaderFirstNonEmpty put that text into the key where a value would go, while
 * LoaderAllDiskSerials yields nothing for it.
 */
namespace FendeVik.Core.Licensing.Hardware;

/// <summary>
/// BIOS, işlemci, anakart ve disk seri numaralarından lisans anahtarlarını üretir.
/// </summary>
public sealed class HardwareKeyService
{
    private const string BiosClass = "Win32_BIOS";
    private const string CpuClass = "Win32_Processor";
    private const string BoardClass = "Win32_BaseBoard";
    private const string DiskClass = "Win32_PhysicalMedia";

    private readonly IWmiReader _wmi;

    public HardwareKeyService(IWmiReader wmi)
    {
        _wmi = wmi;
    }

    public HardwareKeyService() : this(new WmiReader())
    {
    }

    /// <summary>
    /// Kayıt anahtarını ve lisans doğrulamasında denenecek boş olmayan, tekrarsız aday anahtarları hesaplar.
    /// </summary>
    public HardwareLicenseKeys GetKeys()
    {
        WmiResult bios = Query(BiosClass, "SerialNumber");
        WmiResult cpu = Query(CpuClass, "ProcessorId");
        WmiResult board = Query(BoardClass, "SerialNumber");
        WmiResult disk = Query(DiskClass, "SerialNumber");

        // Only element 0 of each result is used, even when it is blank, and the processor id keeps
        // its surrounding whitespace; e.g. BIOS " A1 ", CPU "BF ", board "B2" and no disk rows
        // give "A1BF B2".
        string firstBoardKey = DelphiFirst(bios, trim: true) + DelphiFirst(cpu, trim: false) + DelphiFirst(board, trim: true) + DelphiFirst(disk, trim: true);

        string biosValue = LoaderFirstNonEmpty(bios);
        string cpuValue = LoaderFirstNonEmpty(cpu);
        string boardValue = LoaderFirstNonEmpty(board);
        string cpuBiosBoard = biosValue + cpuValue + boardValue;

        // Candidates run in this order: the registration key, the prefix plus the first non-blank
        // disk serial, the prefix plus each distinct disk serial, then the prefix alone. Empty
        // strings are dropped and Distinct keeps first occurrences, so disks "D1" and " D2" give
        // [key, P+D1, P+D2, P].
        List<string> candidates = [firstBoardKey];
        candidates.Add(cpuBiosBoard + LoaderFirstNonEmpty(disk));
        foreach (string diskSerial in LoaderAllDiskSerials(disk))
        {
            candidates.Add(cpuBiosBoard + diskSerial);
        }
        candidates.Add(cpuBiosBoard);

        return new HardwareLicenseKeys(
            RegistrationKey: firstBoardKey,
            Candidates: [.. candidates.Where(key => key.Length > 0).Distinct(StringComparer.Ordinal)]);
    }

    /// <summary>Delphi <c>Trim</c>'i gibi baştaki ve sondaki, kodu boşluk (' ') ve altında olan tüm karakterleri kırpar.</summary>
    public static string DelphiTrim(string value)
    {
        int start = 0;
        int end = value.Length - 1;
        // An empty or all-blank input ends with start past end and returns an empty string; a null
        // input throws.
        while (start <= end && value[start] <= ' ')
        {
            start++;
        }
        while (end >= start && value[end] <= ' ')
        {
            end--;
        }
        return value[start..(end + 1)];
    }

    private WmiResult Query(string wmiClass, string property)
    {
        try
        {
            return new WmiResult(_wmi.ReadAll(wmiClass, property), Error: null);
        }
        catch (Exception exception)
        {
            return new WmiResult(Array.Empty<string>(), Error: "Hata: " + exception.Message);
        }
    }

    private static string DelphiFirst(WmiResult result, bool trim) =>
        result.Error is { } error ? error
        : result.Values.Count == 0 ? string.Empty
        : trim ? DelphiTrim(result.Values[0] ?? string.Empty)
        : result.Values[0] ?? string.Empty;

    private static string LoaderFirstNonEmpty(WmiResult result) =>
        result.Error is { } error ? error
        : result.Values.Select(static value => value?.Trim()).FirstOrDefault(static value => !string.IsNullOrEmpty(value)) ?? string.Empty;

    private static IEnumerable<string> LoaderAllDiskSerials(WmiResult result) =>
        result.Error is not null
            ? []
            : result.Values
                .Select(static value => value?.Trim())
                .Where(static value => !string.IsNullOrEmpty(value))
                .Select(static value => value!)
                .Distinct(StringComparer.Ordinal);

    private sealed record WmiResult(IReadOnlyList<string> Values, string? Error);
}
