using System.Globalization;

namespace FendeVik.Core.Pool;

/// <summary>
/// A KABİS araç-kiralama form submit: the customer kind is one radio
/// (<c>list_vatandas_*</c>), the act is its submit button, and only the fields of
/// that kind are filled.
/// </summary>
public sealed record RentalForm(
    CustomerType Type,
    string Plate,
    string RadioId,
    string SubmitName,
    IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>The kind-specific identity + exit-km block for this form.</summary>
    public string Summary(string identityLabel = "Kimlik") => Type switch
    {
        CustomerType.TurkishCitizen
            => $"Plaka: {Plate}\nMüşteri: Türk vatandaşı, Türk ehliyetli\nTC: {Fields["txt_tcno"]}\nÇıkış KM: {Fields["txt_cikiskm_turk"]}",
        CustomerType.CitizenWithForeignLicense
            => $"Plaka: {Plate}\nMüşteri: Türk vatandaşı, yabancı ehliyetli\nTC: {Fields["txt_yabancitcno"]}\nEhliyet ülkesi kodu: {Fields["list_ulke2"]}\n" +
               $"Ehliyet no: {Fields["txt_yabanciehliyetno"]}\nÇıkış KM: {Fields["txt_cikiskm_turk_yabehl"]}",
        _ => $"Plaka: {Plate}\nMüşteri: Yabancı uyruklu\nPasaport: {Fields["txt_pasaportno"]}\nUyruk kodu: {Fields["list_ulke"]}\n" +
               $"Ad Soyad: {Fields["txt_yabanciadi"]} {Fields["txt_yabancisoyadi"]}\nDoğum yılı: {Fields["txt_yabancidogyili"]}\nÇıkış KM: {Fields["txt_cikiskm_yabanci"]}",
    };
}

/// <summary>A KABİS iade (aracTeslim) submit: plaka = <c>txt_guncellenecekTescilNo</c>,
/// dönüş KM = <c>txt_cikiskm</c>.</summary>
public sealed record ReturnForm(string Plate, string? ReturnKm)
{
    public string Summary() => "Plaka: " + Plate + "\nDönüş KM: " + (ReturnKm ?? "(boş)");
}

/// <summary>A built form, or why the record can't be sent as one.</summary>
public sealed record FormResult<T>(T? Form, string? Error) where T : class
{
    public static FormResult<T> Ok(T form) => new(form, null);
    public static FormResult<T> Fail(string error) => new(null, error);
}

/// <summary>
/// Maps a Pool request's identity onto the KABİS form fields of the customer kind
/// inferred for it. Every path fills only its kind's fields.
/// </summary>
public static class KabisFormBuilder
{
    /// <summary>
    /// The EGM select code for Turkey; it is the value CountryCodeMap.Minimal maps both "1" and
    /// dial code "90" to.
    /// </summary>
    public const string TurkeyCode = "1";

    /// <summary>Keeps only letters and digits of the plate and uppercases them
    /// (Turkish culture).</summary>
    public static string NormalizePlate(string? plate) =>
        new string((plate ?? string.Empty).Where(char.IsLetterOrDigit).ToArray())
            .ToUpper(new CultureInfo("tr-TR"));

    /// <summary>TCKN shape: 11 digits, first digit non-zero, both check-digit rules.</summary>
    public static bool IsValidTc(string? value)
    {
        // Any null, wrong-length, leading-zero or non-ASCII-digit value returns false before the
        // digit arithmetic, so the indexing below can assume eleven digits.
        if (value is null || value.Length != 11 || value[0] == '0' || !value.All(char.IsAsciiDigit))
            return false;
        var d = value.Select(c => c - '0').ToArray();
        var oddSum = d[0] + d[2] + d[4] + d[6] + d[8];
        var evenSum = d[1] + d[3] + d[5] + d[7];
        // C# % keeps the sign of the dividend, so when evenSum outweighs oddSum*7 the remainder is
        // negative and gets lifted into 0–9 by adding ten.
        var tenth = (oddSum * 7 - evenSum) % 10;
        if (tenth < 0) tenth += 10;
        // Worked example: digits 1,0,0,0,0,0,0,0,1,4,6 give oddSum 2 and evenSum 0, so the tenth
        // digit is 14 % 10 = 4, and the first ten digits sum to 6, matching the eleventh.
        return d[9] == tenth && d[10] == d.Take(10).Sum() % 10;
    }

    /// <summary>
    /// The kind Pool recorded in <c>Nationality</c> ("0", "1", "2") when present.
    /// Otherwise inference: an identity that fails <see cref="IsValidTc"/> →
    /// <see cref="CustomerType.Foreigner"/>; a valid TC with a non-Turkish license
    /// country → <see cref="CustomerType.CitizenWithForeignLicense"/>; else
    /// <see cref="CustomerType.TurkishCitizen"/>.
    /// </summary>
    public static CustomerType InferCustomerType(PoolRecord r, Func<string?, string?> normalizeCountry) =>
        r.Nationality?.Trim() switch
        {
            "0" => CustomerType.TurkishCitizen,
            "1" => CustomerType.Foreigner,
            "2" => CustomerType.CitizenWithForeignLicense,
            _ => IsValidTc(r.Identity?.Trim()) && normalizeCountry(r.LicenseCountryCode) is { } c && c != TurkeyCode
                ? CustomerType.CitizenWithForeignLicense
                : IsValidTc(r.Identity?.Trim())
                    ? CustomerType.TurkishCitizen
                    : CustomerType.Foreigner,
        };

    /// <summary>The kiralama form for one request, in whichever of the three kinds
    /// was inferred for it — or the reason the record can't be one (no plate, no
    /// exit KM, a field KABİS would reject). Each path fills only its kind's fields.</summary>
    public static FormResult<RentalForm> BuildRental(PoolRecord r, Func<string?, string?> normalizeCountry)
    {
        // Plates shorter than five characters after normalization are rejected by both builders
        // with the same message.
        var plate = NormalizePlate(r.Plate);
        if (plate.Length < 5) return FormResult<RentalForm>.Fail("Plaka boş veya geçersiz.");
        // "is not > 0" rejects null, zero and negative values in one test, so OutKm.Value below is
        // always positive.
        if (r.OutKm is not > 0) return FormResult<RentalForm>.Fail("Çıkış KM boş (KABİS'te zorunlu).");
        // Invariant culture keeps the number free of group separators, so the seven-digit check on
        // the foreigner path counts digits only.
        var outKm = r.OutKm.Value.ToString(CultureInfo.InvariantCulture);
        var identity = r.Identity?.Trim() ?? string.Empty;
        // The kind is inferred after plate and KM are checked, so those two failures take
        // precedence over any identity error.
        var type = InferCustomerType(r, normalizeCountry);

        static RentalForm form(CustomerType type, string plate, string radio, string submit,
            Dictionary<string, string> f) =>
            new(type, plate, radio, submit, f);

        switch (type)
        {
            case CustomerType.TurkishCitizen:
                if (!IsValidTc(identity))
                    return FormResult<RentalForm>.Fail($"TC kimlik no geçersiz: '{identity}'.");
                return FormResult<RentalForm>.Ok(form(
                    type, plate, "list_vatandas_0", "btn_turk",
                    new()
                    {
                        ["txt_tcno"] = identity,
                        ["txt_cikiskm_turk"] = outKm,
                    }));

            case CustomerType.CitizenWithForeignLicense:
                if (!IsValidTc(identity))
                    return FormResult<RentalForm>.Fail($"TC kimlik no geçersiz: '{identity}'.");
                var country = normalizeCountry(r.LicenseCountryCode);
                if (country is null)
                    return FormResult<RentalForm>.Fail($"Ehliyet ülke kodu tanınmadı: '{r.LicenseCountryCode}'.");
                var licenseNo = (r.LicenseNo ?? string.Empty).Trim();
                if (licenseNo.Length == 0)
                    return FormResult<RentalForm>.Fail("Yabancı ehliyet no boş (KABİS'te zorunlu).");
                return FormResult<RentalForm>.Ok(form(
                    type, plate, "list_vatandas_2", "btn_diger",
                    new()
                    {
                        ["txt_yabancitcno"] = identity,
                        ["list_ulke2"] = country,
                        ["txt_yabanciehliyetno"] = licenseNo,
                        ["txt_cikiskm_turk_yabehl"] = outKm,
                    }));

            // Here the identity is treated as a passport number, so no TC check is made; up to
            // fifteen characters are accepted.
            default: // CustomerType.Foreigner
                var passport = identity;
                if (passport.Length is 0 or > 15)
                    return FormResult<RentalForm>.Fail($"Pasaport no boş veya 15 karakterden uzun: '{passport}'.");
                var nationality = normalizeCountry(r.CountryCode);
                // Turkey's own code is refused as a nationality because a Turkish national belongs
                // in one of the other two kinds.
                if (nationality is null or TurkeyCode)
                    return FormResult<RentalForm>.Fail($"Uyruk (ülke) kodu tanınmadı: '{r.CountryCode}'.");
                var (first, last) = SplitName(r);
                if (first.Length == 0 || last.Length == 0)
                    return FormResult<RentalForm>.Fail("Yabancı müşterinin adı / soyadı boş (KABİS'te zorunlu).");
                var birthYear = (r.BirthYear ?? string.Empty).Trim();
                if (birthYear.Length != 4 || !birthYear.All(char.IsAsciiDigit))
                    return FormResult<RentalForm>.Fail($"Doğum yılı 4 rakam olmalı: '{birthYear}'.");
                if (outKm.Length > 7)
                    return FormResult<RentalForm>.Fail("Çıkış KM en fazla 7 hane olabilir.");
                return FormResult<RentalForm>.Ok(form(
                    type, plate, "list_vatandas_1", "btn_yabanci",
                    new()
                    {
                        ["txt_pasaportno"] = passport,
                        ["list_ulke"] = nationality,
                        ["txt_yabanciadi"] = first,
                        ["txt_yabancisoyadi"] = last,
                        ["txt_yabancidogyeri"] = (r.BirthPlace ?? string.Empty).Trim(),
                        ["txt_yabancidogyili"] = birthYear,
                        ["txt_cikiskm_yabanci"] = outKm,
                    }));
        }
    }

    /// <summary>The iade (aracTeslim) form's fields for one open record: plaka =
    /// <c>txt_guncellenecekTescilNo</c>, dönüş KM = <c>txt_cikiskm</c>.</summary>
    public static FormResult<ReturnForm> BuildReturn(PoolRecord r)
    {
        var plate = NormalizePlate(r.Plate);
        if (plate.Length < 5) return FormResult<ReturnForm>.Fail("Plaka boş veya geçersiz.");
        // A missing or non-positive return KM does not fail the form; it is sent as null and shown
        // as "(boş)" in the summary.
        return FormResult<ReturnForm>.Ok(new ReturnForm(plate,
            r.ReturnKm is > 0 ? r.ReturnKm.Value.ToString(CultureInfo.InvariantCulture) : null));
    }

    /// <summary>
    /// First/last name the way the portal form's two separate inputs want them —
    /// taken from firstName/lastName when both are present; the split at the last
    /// space is a fallback for fullName-only rows.
    /// </summary>
    public static (string First, string Last) SplitName(PoolRecord r)
    {
        var first = (r.FirstName ?? string.Empty).Trim();
        var last = (r.LastName ?? string.Empty).Trim();
        if (first.Length > 0 && last.Length > 0) return (first, last);
        // Splitting and rejoining collapses runs of spaces, so LastIndexOf finds a real word
        // boundary; "Ana  Maria Lopez" becomes ("Ana Maria", "Lopez").
        var joined = string.Join(' ', (r.FullName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var split = joined.LastIndexOf(' ');
        // A single word or an empty name yields an empty last name, which BuildRental then rejects
        // for foreigners.
        return split <= 0 ? (joined, string.Empty) : (joined[..split], joined[(split + 1)..]);
    }
}
