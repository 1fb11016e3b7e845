/*
 * Builds rental and return forms from pool records and checks the helpers those builders rely on.
 * Record supplies one valid default row, and each test overrides a few of its fields. Countries
 * gives BuildRental a small normaliser that keeps the codes "1" and "7" and maps the dial codes 90
 * and 34 onto them. Each assertion pins a form's kind, field names and values, or the refusal text
 * a bad record produces.
 */
using FendeVik.Core.Pool;

namespace FendeVik.Tests;

public sealed class FormTests
{
    private const string Tc = "10000000146";

    /// <summary>
    /// The defaults make a valid rental. The plate "34 abc 123" is expected as "34ABC123", the
    /// double space in FullName collapses to the given names "Anna Maria" with the surname "Lopez",
    /// and BirthPlace is trimmed to "Madrid".
    /// </summary>
    private static PoolRecord Record(string? identity = Tc, string? nationality = null, string? licenseCountry = null,
        string? country = null, int? outKm = 1500, string plate = "34 abc 123") => new()
    {
        Sn = 1, Plate = plate, Status = "0", Operation = "0", Identity = identity, OutKm = outKm,
        Nationality = nationality, LicenseCountryCode = licenseCountry, CountryCode = country,
        LicenseNo = "EH-1", FullName = "Anna  Maria Lopez", BirthYear = "1990", BirthPlace = " Madrid ",
    };

    /// <summary>
    /// The first argument lists codes that are kept as they are, and the second maps dial codes
    /// onto them. Any other value normalises to null, as the last test checks.
    /// </summary>
    private static readonly CountryCodeMap Countries = new(
        new HashSet<string> { "1", "7" }, new Dictionary<string, string> { ["90"] = "1", ["34"] = "7" });

    [Fact]
    public void Each_customer_kind_fills_only_its_own_fields()
    {
        // A valid identity with no nationality and no licence country is inferred as a Turkish
        // citizen. Fields then holds only the identity and the out km, with nothing from the name
        // or birth fields.
        var turk = KabisFormBuilder.BuildRental(Record(), Countries.Normalize).Form!;
        Assert.Equal((CustomerType.TurkishCitizen, "34ABC123", "list_vatandas_0", "btn_turk"), (turk.Type, turk.Plate, turk.RadioId, turk.SubmitName));
        Assert.Equal(new Dictionary<string, string> { ["txt_tcno"] = Tc, ["txt_cikiskm_turk"] = "1500" }, turk.Fields);

        // The licence country "+34" loses its plus, maps through the dial table to "7" and changes
        // the kind. The form then gains list_ulke2, and its summary shows the licence number.
        var foreignLicence = KabisFormBuilder.BuildRental(Record(licenseCountry: "+34"), Countries.Normalize).Form!;
        Assert.Equal(CustomerType.CitizenWithForeignLicense, foreignLicence.Type);
        Assert.Equal("7", foreignLicence.Fields["list_ulke2"]);
        Assert.Contains("Ehliyet no: EH-1", foreignLicence.Summary());

        // A non-numeric identity makes the record a foreigner. The last word of FullName becomes
        // the surname and the rest becomes the given names.
        var foreigner = KabisFormBuilder.BuildRental(Record(identity: "P1234567", country: "34"), Countries.Normalize).Form!;
        Assert.Equal(("list_vatandas_1", "Anna Maria", "Lopez", "Madrid", "7"),
            (foreigner.RadioId, foreigner.Fields["txt_yabanciadi"], foreigner.Fields["txt_yabancisoyadi"],
             foreigner.Fields["txt_yabancidogyeri"], foreigner.Fields["list_ulke"]));

        // The kind recorded in the pool wins over inference.
        Assert.Equal(CustomerType.Foreigner, KabisFormBuilder.InferCustomerType(Record(nationality: "1"), Countries.Normalize));
    }

    /// <summary>
    /// Each row makes the builder refuse one field: a short plate, an out km of 0 (treated as
    /// empty), an identity that fails the check, an unmapped licence country "99", country 90
    /// (which normalises to "1") for a passport holder, a 16-character passport, and an 8-digit km.
    /// </summary>
    [Theory]
    [InlineData("34 A1", 1500, Tc, null, null, "Plaka")]
    [InlineData("34ABC123", 0, Tc, null, null, "Çıkış KM boş")]
    [InlineData("34ABC123", 1500, Tc, "0", null, "TC kimlik no geçersiz")]
    [InlineData("34ABC123", 1500, Tc, "2", "99", "Ehliyet ülke kodu")]
    [InlineData("34ABC123", 1500, "P1", null, "90", "Uyruk")]
    [InlineData("34ABC123", 1500, "1234567890123456", null, "34", "Pasaport")]
    [InlineData("34ABC123", 12345678, "P1", null, "34", "7 hane")]
    public void Rental_refuses_records_the_portal_would_reject(string plate, int km, string identity, string? nationality, string? country, string error)
    {
        // country feeds both CountryCode and LicenseCountryCode. For nationality "0" the identity
        // is replaced by "10000000147", which differs from Tc only in its last digit and so fails
        // the check.
        var record = Record(identity: identity, nationality: nationality, outKm: km, plate: plate, country: country, licenseCountry: country) with
        {
            Identity = nationality == "0" ? "10000000147" : identity,
        };
        var result = KabisFormBuilder.BuildRental(record, Countries.Normalize);
        Assert.Null(result.Form);
        Assert.Contains(error, result.Error);
    }

    [Fact]
    public void Return_form_and_tc_rules()
    {
        // Dashes are dropped just like spaces, and a ReturnKm of 0 becomes a null km rather than
        // "0".
        Assert.Equal(new ReturnForm("06XY111", null), KabisFormBuilder.BuildReturn(Record(plate: "06-xy-111") with { ReturnKm = 0 }).Form);
        Assert.Equal("Plaka: 06XY111\nDönüş KM: (boş)", new ReturnForm("06XY111", null).Summary());
        // An empty plate gives no return form.
        Assert.Null(KabisFormBuilder.BuildReturn(Record(plate: "")).Form);
        Assert.True(KabisFormBuilder.IsValidTc(Tc));
        // Changing only the first digit to 0 fails the check, and so does a full-width "６" as the
        // last digit.
        Assert.False(KabisFormBuilder.IsValidTc("00000000146"));
        Assert.False(KabisFormBuilder.IsValidTc("1000000014６"));
        // Upper-casing follows Turkish rules, so "i" becomes the dotted "İ".
        Assert.Equal("İSTANBUL1", KabisFormBuilder.NormalizePlate("istanbul 1"));
    }

    [Fact]
    public void Masked_identity_is_found_and_compared_by_its_visible_ends()
    {
        // The 11-character mask is found, while shorter masked tokens such as "A**12" and "x1***2"
        // are passed over.
        Assert.Equal("123*****901", RentedCustomer.FindMaskedIdentity("Kiracı: 123*****901 (A**12)"));
        Assert.Null(RentedCustomer.FindMaskedIdentity("A**12 ve x1***2"));
        Assert.Equal(CustomerMatch.Same, RentedCustomer.Compare("123*****901", "12345678901"));
        Assert.Equal(CustomerMatch.Different, RentedCustomer.Compare("123*****901", "12345678900"));
        // Both visible ends must match, and here the candidate ends in "018", not "901".
        Assert.Equal(CustomerMatch.Different, RentedCustomer.Compare("123*****901", "1239018"));
        // Case and separator characters are ignored when the visible ends are compared.
        Assert.Equal(CustomerMatch.Same, RentedCustomer.Compare("ab**cd", "AB-99-CD"));
        // A value with no mask, or a null mask, cannot be compared, so the result is Unknown
        // rather than Same.
        Assert.Equal(CustomerMatch.Unknown, RentedCustomer.Compare("12345", "12345"));
        Assert.Equal(CustomerMatch.Unknown, RentedCustomer.Compare(null, "1"));
    }

    [Fact]
    public void Country_codes_keep_known_codes_map_dial_codes_and_never_guess()
    {
        // Whitespace and a leading plus are stripped before the lookup. Minimal maps 90 to "1"
        // without any table.
        Assert.Equal("1", CountryCodeMap.Minimal.Normalize(" +90 "));
        Assert.Equal("7", Countries.Normalize("7"));
        Assert.Null(Countries.Normalize("0"));
        Assert.Null(Countries.Normalize("49"));
        // The bundled code list holds exactly one code, "1", and that code has a non-empty name.
        Assert.Equal("1", Assert.Single(EgmCodes.CountryCodes));
        Assert.False(string.IsNullOrEmpty(EgmCodes.CountryNames["1"]));
    }
}
