using System.Collections.Concurrent;
using System.Globalization;
using Bogus;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Bogus-backed <see cref="IFakerService"/>. Faker types are the lower-case keywords of the Smart
/// Mock catalogue ("email", "firstname", "uuid", ...); a template form ("{{faker.email}}"), a
/// "faker." prefix and faker.js paths ("name.fullName", "datatype.number") are accepted too.
/// Names, cities, countries, companies, job titles and prefixes come from
/// <see cref="FakerLocaleData"/> for the settings' locale; dates follow its time format and zone.
/// </summary>
public sealed class FakerService : IFakerService
{
    /// <summary>
    /// Keys are compared case-insensitively against the path left after StripTemplate. Every value
    /// is an entry of KnownTypes, so Resolve returns it without another check.
    /// </summary>
    private static readonly Dictionary<string, string> PathAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["name.fullname"] = "fullname", ["name.findname"] = "fullname", ["name.firstname"] = "firstname",
        ["name.lastname"] = "lastname", ["name.jobtitle"] = "jobtitle", ["name.prefix"] = "prefix",
        ["name.sex"] = "gender", ["name.gender"] = "gender", ["internet.username"] = "username",
        ["internet.avatar"] = "avatarurl", ["internet.ip"] = "ipv4", ["internet.domainname"] = "domain",
        ["internet.useragent"] = "useragent", ["phone.number"] = "phone", ["phone.phonenumber"] = "phone",
        ["address.streetaddress"] = "streetaddress", ["address.zipcode"] = "zipcode",
        ["company.name"] = "company", ["company.companyname"] = "company", ["lorem.word"] = "word",
        ["lorem.words"] = "word", ["datatype.number"] = "integer", ["datatype.float"] = "decimal",
        ["datatype.boolean"] = "boolean", ["datatype.uuid"] = "uuid", ["string.uuid"] = "uuid",
        ["date.past"] = "datetime", ["date.recent"] = "datetime", ["date.future"] = "datetime",
        ["image.url"] = "imageurl", ["image.imageurl"] = "imageurl", ["finance.creditcardnumber"] = "creditcard",
        ["finance.currencycode"] = "currency", ["system.filename"] = "filename", ["system.mimetype"] = "mimetype",
    };

    /// <summary>
    /// Comparison is ordinal because Resolve lower-cases the keyword first. An entry with no case
    /// in GenerateCore still resolves, but the default branch gives it a lorem word, as happens for
    /// "word".
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        "age", "amount", "avatarurl", "boolean", "city", "color", "company", "country", "countrycode",
        "creditcard", "currency", "date", "datetime", "decimal", "domain", "email", "filename", "firstname",
        "fullname", "gender", "iban", "id", "imageurl", "integer", "ipv4", "ipv6", "jobtitle", "lastname",
        "latitude", "longitude", "mac", "mimetype", "month", "paragraph", "password", "phone", "prefix",
        "sentence", "slug", "state", "streetaddress", "time", "timestamp", "timezone", "title", "url",
        "useragent", "username", "uuid", "weekday", "word", "year", "zipcode",
    };

    /// <summary>Bogus' Faker is not thread-safe: one instance per locale, used under its lock.</summary>
    private readonly ConcurrentDictionary<string, Faker> _fakers = new();

    public string Generate(string fakerType, FakerSettings? settings = null)
    {
        settings ??= new FakerSettings();
        // A missing locale means English. An unknown or blank type becomes "word" rather than
        // failing.
        var locale = FakerLocaleData.NormalizeLocale(settings.Locale ?? "en");
        var type = Resolve(fakerType) ?? "word";
        // Under a race GetOrAdd may call CreateFaker more than once for a locale. Only one
        // instance is stored, and every caller gets that one.
        var faker = _fakers.GetOrAdd(locale, CreateFaker);

        // All generation for one locale is serialised on its Faker instance. Different locales do
        // not block each other.
        lock (faker)
        {
            return GenerateCore(faker, type, locale, settings);
        }
    }

    /// <summary>
    /// This uses the same resolution as Generate, so it is true exactly when Generate does not fall
    /// back to "word".
    /// </summary>
    public bool IsKnownType(string fakerType) => Resolve(fakerType) is not null;

    public bool RendersAsUnquotedJson(string fakerType)
    {
        // This checks the raw path, not the resolved keyword. Only these faker.js forms render
        // unquoted, while keywords such as "integer" or "boolean" are quoted.
        var path = StripTemplate(fakerType);
        return path.Equals("datatype.boolean", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("datatype.number", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a faker type in any accepted form to its catalogue keyword, or null when unknown.
    /// </summary>
    private static string? Resolve(string? fakerType)
    {
        if (string.IsNullOrWhiteSpace(fakerType))
            return null;

        // The order is: alias table, then exact keyword, then last path segment, then the synonyms
        // below.
        var path = StripTemplate(fakerType);
        if (PathAliases.TryGetValue(path, out var alias))
            return alias;

        var keyword = path.ToLowerInvariant();
        if (KnownTypes.Contains(keyword))
            return keyword;

        // faker.js paths not listed above resolve by their last segment ("internet.email").
        var lastDot = keyword.LastIndexOf('.');
        if (lastDot >= 0 && KnownTypes.Contains(keyword[(lastDot + 1)..]))
            return keyword[(lastDot + 1)..];

        // The synonyms match only a bare keyword. For example, "datatype.int" resolves to null.
        return keyword switch
        {
            "number" or "int" => "integer",
            "float" or "double" => "decimal",
            "bool" => "boolean",
            "guid" => "uuid",
            "name" => "fullname",
            "address" => "streetaddress",
            _ => null
        };
    }

    private static string StripTemplate(string fakerType)
    {
        var path = fakerType.Trim();
        // Braces are removed before the prefix, so "{{ faker.email }}" becomes "email". Only one
        // "faker." prefix is removed.
        if (path.StartsWith("{{", StringComparison.Ordinal) && path.EndsWith("}}", StringComparison.Ordinal))
            path = path[2..^2].Trim();
        if (path.StartsWith("faker.", StringComparison.OrdinalIgnoreCase))
            path = path["faker.".Length..];
        return path;
    }

    private static Faker CreateFaker(string locale)
    {
        try
        {
            return new Faker(locale);
        }
        catch (BogusException)
        {
            // An unsupported locale gets an English Faker. It is cached under the requested key,
            // so the fallback happens once per locale string.
            return new Faker("en");
        }
    }

    private static string GenerateCore(Faker f, string type, string locale, FakerSettings settings)
    {
        // Numbers use '.' as the decimal separator whatever the server culture is.
        var inv = CultureInfo.InvariantCulture;
        switch (type)
        {
            case "firstname": return f.PickRandom(FakerLocaleData.GetFirstNames(locale));
            case "lastname": return f.PickRandom(FakerLocaleData.GetLastNames(locale));
            case "fullname":
                return $"{f.PickRandom(FakerLocaleData.GetFirstNames(locale))} {f.PickRandom(FakerLocaleData.GetLastNames(locale))}";
            case "prefix": return f.PickRandom(FakerLocaleData.GetPrefixes(locale));
            case "jobtitle": return f.PickRandom(FakerLocaleData.GetJobTitles(locale));
            case "company": return f.PickRandom(FakerLocaleData.GetCompanies(locale));
            case "city": return f.PickRandom(FakerLocaleData.GetCities(locale));
            case "country": return f.PickRandom(FakerLocaleData.GetCountries(locale));
            case "username": return f.Internet.UserName();
            case "email": return f.Internet.Email();
            case "gender": return f.PickRandom("male", "female");
            case "age": return f.Random.Int(18, 80).ToString(inv);
            case "phone": return f.Phone.PhoneNumber();
            case "avatarurl": return f.Internet.Avatar();
            case "imageurl": return f.Image.PicsumUrl();
            case "url": return f.Internet.Url();
            case "domain": return f.Internet.DomainName();
            case "ipv4": return f.Internet.Ip();
            case "ipv6": return f.Internet.Ipv6();
            case "mac": return f.Internet.Mac();
            case "useragent": return f.Internet.UserAgent();
            case "password": return f.Internet.Password();
            case "streetaddress": return f.Address.StreetAddress();
            case "state": return f.Address.State();
            case "zipcode": return f.Address.ZipCode();
            case "countrycode": return f.Address.CountryCode();
            case "latitude": return f.Address.Latitude().ToString("F6", inv);
            case "longitude": return f.Address.Longitude().ToString("F6", inv);
            case "timezone": return f.Date.TimeZoneString();
            // A value between 1 and 10000 always shown with two decimals, e.g. "1234.50".
            case "amount": return Math.Round(f.Random.Decimal(1, 10000), 2).ToString("F2", inv);
            case "currency": return f.Finance.Currency().Code;
            case "creditcard": return f.Finance.CreditCardNumber();
            case "iban": return f.Finance.Iban();
            case "color": return f.Commerce.Color();
            case "filename": return f.System.FileName();
            case "mimetype": return f.System.MimeType();
            case "slug": return f.Lorem.Slug();
            // The trailing period is removed so the sentence reads as a title.
            case "title": return f.Lorem.Sentence(3, 2).TrimEnd('.');
            case "sentence": return f.Lorem.Sentence();
            case "paragraph": return f.Lorem.Paragraph();
            case "uuid": return f.Random.Guid().ToString();
            case "id": return f.Random.Int(1, 100000).ToString(inv);
            case "integer": return f.Random.Int(1, 1000).ToString(inv);
            // The default format drops trailing zeros, so 12.50 prints as "12.5", unlike "amount".
            case "decimal": return Math.Round(f.Random.Double(0, 1000), 2).ToString(inv);
            case "boolean": return f.Random.Bool() ? "true" : "false";
            case "month": return f.Date.Month();
            case "weekday": return f.Date.Weekday();
            case "year": return f.Date.Past(30).Year.ToString(inv);
            case "date": return ToZone(f.Date.Past(), settings.TimeZone).ToString("yyyy-MM-dd", inv);
            case "time": return ToZone(f.Date.Recent(), settings.TimeZone).ToString("HH:mm:ss", inv);
            // Unix seconds do not depend on the zone, so settings.TimeZone is not applied.
            case "timestamp": return new DateTimeOffset(f.Date.Recent()).ToUnixTimeSeconds().ToString(inv);
            // Only "datetime" honours TimeFormat. Unix seconds ignore the zone, RFC 1123 ("r")
            // prints the UTC value as GMT, and every other format becomes ISO 8601 with the zone
            // offset.
            case "datetime": return FormatDateTime(ToZone(f.Date.Recent(30), settings.TimeZone), settings.TimeFormat);
            default: return f.Lorem.Word();
        }
    }

    private static DateTimeOffset ToZone(DateTime utc, string? timeZone)
    {
        // The value is pinned to a UTC instant with offset zero before any conversion.
        var value = new DateTimeOffset(DateTime.SpecifyKind(utc.ToUniversalTime(), DateTimeKind.Utc));
        if (string.IsNullOrWhiteSpace(timeZone) || timeZone.Equals("UTC", StringComparison.OrdinalIgnoreCase))
            return value;
        try
        {
            // Ids are the operating system's time zone ids. An unknown or invalid id keeps the UTC
            // value instead of failing.
            return TimeZoneInfo.ConvertTime(value, TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return value;
        }
    }

    /// <summary>
    /// Custom has no format string in <see cref="FakerSettings"/>, so it renders as ISO 8601.
    /// </summary>
    private static string FormatDateTime(DateTimeOffset value, TimeFormat format) => format switch
    {
        TimeFormat.UnixTimestamp => value.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
        TimeFormat.Rfc2822 => value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture),
        _ => value.ToString("o", CultureInfo.InvariantCulture)
    };
}
