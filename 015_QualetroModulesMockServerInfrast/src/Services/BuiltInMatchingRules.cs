/*
 * Holds a fixed catalogue of default field-name rules, each tying a name pattern to a fake-data
 * generator key, a category, a remark and a sort order. InitializeRules builds the whole list once
 * through the Exact, Wildcard and Regex helpers, which differ only in the condition type they
 * stamp on the rule. The result is stored in a static field that GetAll hands out unchanged and
 * GetByCategory filters. Nothing can be added or removed after start-up, so every caller sees the
 * same rules in the same order.
 */
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// A static class with no instance state: the catalogue is fixed when the code is built, and
/// callers cannot register extra rules here.
/// </summary>
public static class BuiltInMatchingRules
{
    /// <summary>
    /// Runs once, the first time the class is used, so the list is built a single time and then
    /// shared by every caller.
    /// </summary>
    private static readonly IReadOnlyList<SmartMockMatchingRule> Rules = InitializeRules();

    /// <summary>
    /// Returns the same read-only instance on every call without copying it, in the order the
    /// entries were added: Person, Location, Internet, DateTime, Finance, Identifier, Media, then
    /// Misc.
    /// </summary>
    public static IReadOnlyList<SmartMockMatchingRule> GetAll() => Rules;

    /// <summary>
    /// Builds a new filtered copy on each call and keeps catalogue order. A category with no
    /// entries gives an empty list, not null; for example, Identifier gives the five uuid, guid,
    /// id, *_id and *Id entries.
    /// </summary>
    public static IReadOnlyList<SmartMockMatchingRule> GetByCategory(MatchingRuleCategory category) =>
        Rules.Where(r => r.Category == category).ToList().AsReadOnly();

    /// <summary>
    /// Builds the catalogue as a run of AddRange batches, one per category. Exact entries all use
    /// sort order 10, most wildcard entries use 20 or 25, and the broadest wildcard and the one
    /// regex use 30. A field name can fit several entries; for example, firstName is listed exactly
    /// at 10 and also has the shape of *name at 30. In such cases the SortOrder value is what tells
    /// the candidates apart.
    /// </summary>
    private static IReadOnlyList<SmartMockMatchingRule> InitializeRules()
    {
        // A mutable list is used only while building. It is never exposed directly, only through
        // the read-only wrapper returned at the end.
        var rules = new List<SmartMockMatchingRule>();

        rules.AddRange(
        [
            // Personal Info / PersonInfo
            Exact("firstName",      "firstname",  MatchingRuleCategory.Person, "First Name", 10),
            Exact("first_name",     "firstname",  MatchingRuleCategory.Person, "First Name (snake_case)", 10),
            Exact("lastName",       "lastname",   MatchingRuleCategory.Person, "Last Name", 10),
            Exact("last_name",      "lastname",   MatchingRuleCategory.Person, "Last Name (snake_case)", 10),
            Exact("fullName",       "fullname",   MatchingRuleCategory.Person, "Full Name", 10),
            Exact("full_name",      "fullname",   MatchingRuleCategory.Person, "Full Name (snake_case)", 10),
            Exact("username",       "username",   MatchingRuleCategory.Person, "Username", 10),
            Exact("login",          "username",   MatchingRuleCategory.Person, "Login/Username", 10),
            Exact("avatar",         "avatarurl",  MatchingRuleCategory.Person, "Avatar URL", 10),
            Exact("bio",            "sentence",   MatchingRuleCategory.Person, "Bio/About text", 10),
            Exact("jobTitle",       "jobtitle",   MatchingRuleCategory.Person, "Job Title", 10),
            Exact("job_title",      "jobtitle",   MatchingRuleCategory.Person, "Job Title (snake_case)", 10),
            Exact("age",            "age",        MatchingRuleCategory.Person, "Age (18-80)", 10, MatchingDataType.Integer),
            Exact("gender",         "gender",     MatchingRuleCategory.Person, "Gender", 10),
            Exact("prefix",         "prefix",     MatchingRuleCategory.Person, "Name Prefix (Mr./Mrs./Dr.)", 10),
            Wildcard("*email",      "email",      MatchingRuleCategory.Person, "Email Address", 20),
            Wildcard("*phone*",     "phone",      MatchingRuleCategory.Person, "Phone Number", 20),
            Wildcard("*mobile*",    "phone",      MatchingRuleCategory.Person, "Mobile Number", 20),
            Wildcard("*avatar*",    "avatarurl",  MatchingRuleCategory.Person, "Avatar URL", 25),
            Wildcard("*name",       "fullname",   MatchingRuleCategory.Person, "Name (generic)", 30),
        ]);

        // Location / AddressInfo
        rules.AddRange(
        [
            Exact("latitude",       "latitude",    MatchingRuleCategory.Location, "Latitude", 10),
            Exact("lat",            "latitude",    MatchingRuleCategory.Location, "Latitude (short)", 10),
            Exact("longitude",      "longitude",   MatchingRuleCategory.Location, "Longitude", 10),
            Exact("lng",            "longitude",   MatchingRuleCategory.Location, "Longitude (short)", 10),
            Exact("lon",            "longitude",   MatchingRuleCategory.Location, "Longitude (short alt)", 10),
            Exact("countryCode",    "countrycode", MatchingRuleCategory.Location, "Country Code (ISO)", 10),
            Exact("country_code",   "countrycode", MatchingRuleCategory.Location, "Country Code (snake_case)", 10),
            Wildcard("*city",       "city",        MatchingRuleCategory.Location, "City Name", 20),
            Wildcard("*country",    "country",     MatchingRuleCategory.Location, "Country Name", 20),
            Wildcard("*state",      "state",       MatchingRuleCategory.Location, "State/Province", 20),
            Wildcard("*address*",   "streetaddress", MatchingRuleCategory.Location, "Street Address", 20),
            Wildcard("*street*",    "streetaddress", MatchingRuleCategory.Location, "Street Address", 20),
            Wildcard("*zip*",       "zipcode",     MatchingRuleCategory.Location, "ZIP/Postal Code", 20),
            Wildcard("*postal*",    "zipcode",     MatchingRuleCategory.Location, "Postal Code", 20),
        ]);

        // Network / NetworkInfo
        rules.AddRange(
        [
            Exact("ipAddress",      "ipv4",        MatchingRuleCategory.Internet, "IPv4 Address", 10),
            Exact("ip_address",     "ipv4",        MatchingRuleCategory.Internet, "IPv4 Address (snake_case)", 10),
            Exact("ipv4",           "ipv4",        MatchingRuleCategory.Internet, "IPv4 Address", 10),
            Exact("ipv6",           "ipv6",        MatchingRuleCategory.Internet, "IPv6 Address", 10),
            Exact("mac",            "mac",         MatchingRuleCategory.Internet, "MAC Address", 10),
            Exact("macAddress",     "mac",         MatchingRuleCategory.Internet, "MAC Address", 10),
            Exact("mac_address",    "mac",         MatchingRuleCategory.Internet, "MAC Address (snake_case)", 10),
            Exact("userAgent",      "useragent",   MatchingRuleCategory.Internet, "User Agent String", 10),
            Exact("user_agent",     "useragent",   MatchingRuleCategory.Internet, "User Agent (snake_case)", 10),
            Exact("slug",           "slug",        MatchingRuleCategory.Internet, "URL Slug", 10),
            Wildcard("*url",        "url",         MatchingRuleCategory.Internet, "URL", 20),
            Wildcard("*website*",   "url",         MatchingRuleCategory.Internet, "Website URL", 20),
            Wildcard("*link*",      "url",         MatchingRuleCategory.Internet, "Link URL", 20),
            Wildcard("*domain*",    "domain",      MatchingRuleCategory.Internet, "Domain Name", 20),
            Wildcard("*ip",         "ipv4",        MatchingRuleCategory.Internet, "IP Address", 25),
            Wildcard("*password*",  "password",    MatchingRuleCategory.Internet, "Password", 20),
            Wildcard("*color*",     "color",       MatchingRuleCategory.Internet, "Hex Color (#RRGGBB)", 25),
        ]);

        // DateTime / DateTimeValue
        rules.AddRange(
        [
            Exact("timestamp",      "timestamp",     MatchingRuleCategory.DateTime, "Unix Timestamp", 10),
            Exact("date",           "date",          MatchingRuleCategory.DateTime, "Date (yyyy-MM-dd)", 10),
            Exact("time",           "time",          MatchingRuleCategory.DateTime, "Time (HH:mm:ss)", 10),
            Exact("year",           "year",          MatchingRuleCategory.DateTime, "Year (2000-2030)", 10),
            Exact("month",          "month",         MatchingRuleCategory.DateTime, "Month Name", 10),
            Exact("weekday",        "weekday",       MatchingRuleCategory.DateTime, "Weekday Name", 10),
            Exact("dayOfWeek",      "weekday",       MatchingRuleCategory.DateTime, "Day of Week", 10),
            Exact("day_of_week",    "weekday",       MatchingRuleCategory.DateTime, "Day of Week (snake_case)", 10),
            Exact("timezone",       "timezone",      MatchingRuleCategory.DateTime, "IANA Timezone", 10),
            Exact("createdAt",      "datetime",      MatchingRuleCategory.DateTime, "Created Timestamp", 10),
            Exact("created_at",     "datetime",      MatchingRuleCategory.DateTime, "Created Timestamp (snake_case)", 10),
            Exact("updatedAt",      "datetime",      MatchingRuleCategory.DateTime, "Updated Timestamp", 10),
            Exact("updated_at",     "datetime",      MatchingRuleCategory.DateTime, "Updated Timestamp (snake_case)", 10),
            Exact("deletedAt",      "datetime",      MatchingRuleCategory.DateTime, "Deleted Timestamp", 10),
            Exact("deleted_at",     "datetime",      MatchingRuleCategory.DateTime, "Deleted Timestamp (snake_case)", 10),
            Exact("modifiedAt",     "datetime",      MatchingRuleCategory.DateTime, "Modified Timestamp", 10),
            Exact("modified_at",    "datetime",      MatchingRuleCategory.DateTime, "Modified Timestamp (snake_case)", 10),
            Wildcard("*_at",        "datetime",      MatchingRuleCategory.DateTime, "Timestamp (*_at)", 25),
            Wildcard("*date*",      "date",          MatchingRuleCategory.DateTime, "Date field", 25),
            Regex("^(start|end|begin|expire)(Date|Time|_date|_time)$", "datetime", MatchingRuleCategory.DateTime, "Start/End Date", 30),
        ]);

        // Commerce / CommerceInfo
        rules.AddRange(
        [
            Exact("currency",       "currency",       MatchingRuleCategory.Finance, "Currency Code", 10),
            Exact("currencyCode",   "currency",       MatchingRuleCategory.Finance, "Currency Code", 10),
            Exact("currency_code",  "currency",       MatchingRuleCategory.Finance, "Currency Code (snake_case)", 10),
            Exact("iban",           "iban",           MatchingRuleCategory.Finance, "IBAN", 10),
            Wildcard("*price*",     "amount",         MatchingRuleCategory.Finance, "Price/Amount", 20),
            Wildcard("*amount*",    "amount",         MatchingRuleCategory.Finance, "Amount", 20),
            Wildcard("*cost*",      "amount",         MatchingRuleCategory.Finance, "Cost", 20),
            Wildcard("*balance*",   "amount",         MatchingRuleCategory.Finance, "Balance", 20),
            Wildcard("*creditCard*", "creditcard",    MatchingRuleCategory.Finance, "Credit Card Number", 20),
            Wildcard("*credit_card*", "creditcard",   MatchingRuleCategory.Finance, "Credit Card (snake_case)", 20),
        ]);

        // Identity / IdentityVal
        rules.AddRange(
        [
            Exact("uuid",           "uuid",     MatchingRuleCategory.Identifier, "UUID", 10),
            Exact("guid",           "uuid",     MatchingRuleCategory.Identifier, "GUID", 10),
            Exact("id",             "id",       MatchingRuleCategory.Identifier, "Numeric ID", 10),
            Wildcard("*_id",        "id",       MatchingRuleCategory.Identifier, "Foreign Key ID (*_id)", 20),
            Wildcard("*Id",         "id",       MatchingRuleCategory.Identifier, "Foreign Key ID (*Id)", 20, MatchingDataType.String, caseSensitive: true),
        ]);

        // Media / Media
        rules.AddRange(
        [
            Exact("icon",           "imageurl",  MatchingRuleCategory.Media, "Icon URL", 10),
            Exact("logo",           "imageurl",  MatchingRuleCategory.Media, "Logo URL", 10),
            Exact("fileName",       "filename",  MatchingRuleCategory.Media, "File Name", 10),
            Exact("file_name",      "filename",  MatchingRuleCategory.Media, "File Name (snake_case)", 10),
            Exact("mimeType",       "mimetype",  MatchingRuleCategory.Media, "MIME Type", 10),
            Exact("mime_type",      "mimetype",  MatchingRuleCategory.Media, "MIME Type (snake_case)", 10),
            Exact("contentType",    "mimetype",  MatchingRuleCategory.Media, "Content Type", 10),
            Exact("content_type",   "mimetype",  MatchingRuleCategory.Media, "Content Type (snake_case)", 10),
            Wildcard("*image*",     "imageurl",  MatchingRuleCategory.Media, "Image URL", 20),
            Wildcard("*photo*",     "imageurl",  MatchingRuleCategory.Media, "Photo URL", 20),
            Wildcard("*picture*",   "imageurl",  MatchingRuleCategory.Media, "Picture URL", 20),
            Wildcard("*thumbnail*", "imageurl",  MatchingRuleCategory.Media, "Thumbnail URL", 20),
        ]);

        // Text / TextContent
        rules.AddRange(
        [
            Exact("company",        "company",   MatchingRuleCategory.Misc, "Company Name", 10),
            Wildcard("*company*",   "company",   MatchingRuleCategory.Misc, "Company Name", 20),
            Wildcard("*organization*", "company", MatchingRuleCategory.Misc, "Organization Name", 20),
            Wildcard("*description*", "sentence", MatchingRuleCategory.Misc, "Description Text", 20),
            Wildcard("*summary*",    "sentence",  MatchingRuleCategory.Misc, "Summary Text", 20),
            Wildcard("*comment*",    "sentence",  MatchingRuleCategory.Misc, "Comment Text", 20),
            Wildcard("*about*",      "sentence",  MatchingRuleCategory.Misc, "About Text", 20),
            Wildcard("*content*",    "paragraph", MatchingRuleCategory.Misc, "Content Text", 20),
            Wildcard("*body",        "paragraph", MatchingRuleCategory.Misc, "Body Text", 25, MatchingDataType.String),
            Wildcard("*title*",      "title",     MatchingRuleCategory.Misc, "Title", 20),
        ]);

        // AsReadOnly wraps the list rather than copying it. Callers receive a view they cannot
        // change, and because the local list goes out of scope here, nothing else can change it
        // either.
        return rules.AsReadOnly();
    }

    /// <summary>
    /// The data type defaults to String. In this catalogue only "age" overrides it, with Integer.
    /// Every rule from these helpers is created enabled; a built-in rule is told apart by coming
    /// from this catalogue.
    /// </summary>
    private static SmartMockMatchingRule Exact(string conditionDetails, string fakerType, MatchingRuleCategory category, string remark, int sortOrder, MatchingDataType dataType = MatchingDataType.String, bool caseSensitive = false) =>
        new(dataType, MatchingConditionType.Exact, conditionDetails, caseSensitive, fakerType, category, remark, isEnabled: true, sortOrder);

    /// <summary>
    /// Builds a rule with condition type Wildcard, with the pattern passed in unchanged. It takes
    /// the same parameters and defaults as Exact, so an entry can switch between the two kinds by
    /// changing only the helper name and the pattern text.
    /// </summary>
    private static SmartMockMatchingRule Wildcard(string conditionDetails, string fakerType, MatchingRuleCategory category, string remark, int sortOrder, MatchingDataType dataType = MatchingDataType.String, bool caseSensitive = false) =>
        new(dataType, MatchingConditionType.Wildcard, conditionDetails, caseSensitive, fakerType, category, remark, isEnabled: true, sortOrder);

    /// <summary>
    /// Builds a rule with condition type Regex. Unlike Exact and Wildcard, this helper has no
    /// caseSensitive parameter and always passes false, so a regex rule from this catalogue can
    /// never be marked case sensitive.
    /// </summary>
    private static SmartMockMatchingRule Regex(string conditionDetails, string fakerType, MatchingRuleCategory category, string remark, int sortOrder, MatchingDataType dataType = MatchingDataType.String) =>
        new(dataType, MatchingConditionType.Regex, conditionDetails, false, fakerType, category, remark, isEnabled: true, sortOrder);
}
