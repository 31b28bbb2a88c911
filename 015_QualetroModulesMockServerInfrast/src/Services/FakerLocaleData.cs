/*
 * Supplies fixed word lists in English, German, French and Spanish for generating fake data: first
 * and last names, cities, countries, companies, job titles and name prefixes. Each getter reduces
 * the requested locale to its lower-case language part with NormalizeLocale, looks that up in the
 * matching dictionary, and falls back to the English list when the language has no entry. The
 * getters return the stored arrays themselves rather than copies, so every caller sees the same
 * array instances. A language missing from a dictionary simply resolves to English.
 */
namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Locale-specific data for the faker.
/// </summary>
public static class FakerLocaleData
{
    /// <summary>
    /// The fallback argument indexes the "en" entry on every call, even when the locale matches, so
    /// each dictionary must keep an "en" key or every lookup throws KeyNotFoundException. For
    /// example, "de-AT" becomes "de" and returns the German list, while "pt-BR" becomes "pt" and
    /// gets the English one.
    /// </summary>
    public static string[] GetFirstNames(string locale) => FirstNamesByLocale.GetValueOrDefault(NormalizeLocale(locale), FirstNamesByLocale["en"]);
    public static string[] GetLastNames(string locale) => LastNamesByLocale.GetValueOrDefault(NormalizeLocale(locale), LastNamesByLocale["en"]);
    public static string[] GetCities(string locale) => CitiesByLocale.GetValueOrDefault(NormalizeLocale(locale), CitiesByLocale["en"]);
    public static string[] GetCountries(string locale) => CountriesByLocale.GetValueOrDefault(NormalizeLocale(locale), CountriesByLocale["en"]);
    public static string[] GetCompanies(string locale) => CompaniesByLocale.GetValueOrDefault(NormalizeLocale(locale), CompaniesByLocale["en"]);
    public static string[] GetJobTitles(string locale) => JobTitlesByLocale.GetValueOrDefault(NormalizeLocale(locale), JobTitlesByLocale["en"]);
    public static string[] GetPrefixes(string locale) => PrefixesByLocale.GetValueOrDefault(NormalizeLocale(locale), PrefixesByLocale["en"]);

    /// <summary>
    /// Splits at the first underscore or hyphen and lower-cases the leading segment with invariant
    /// rules, so "en_US", "EN-gb" and "en" all give "en". Region parts are discarded, so regional
    /// variants share one list. A null locale throws NullReferenceException from Split before any
    /// dictionary lookup.
    /// </summary>
    public static string NormalizeLocale(string locale) => locale.Split('_', '-')[0].ToLowerInvariant();

    /// <summary>
    /// Keys are lower-case language codes that match NormalizeLocale output; a key with capitals or
    /// a region suffix would never be found. Each of the four lists holds 32 first names.
    /// </summary>
    private static readonly Dictionary<string, string[]> FirstNamesByLocale = new()
    {
        ["en"] =
        [
            "James", "Mary", "John", "Patricia", "Robert", "Jennifer", "Michael", "Linda",
            "William", "Elizabeth", "David", "Barbara", "Richard", "Susan", "Joseph", "Jessica",
            "Thomas", "Sarah", "Charles", "Karen", "Emma", "Oliver", "Ava", "Elijah",
            "Sophia", "Lucas", "Isabella", "Mason", "Mia", "Ethan", "Charlotte", "Alexander"
        ],
        ["de"] =
        [
            "Maximilian", "Sophia", "Alexander", "Marie", "Paul", "Emma", "Leon", "Hannah",
            "Lukas", "Mia", "Felix", "Anna", "Jonas", "Lena", "Elias", "Laura", "Noah", "Lea",
            "Ben", "Clara", "Finn", "Lina", "Tim", "Emilia", "Moritz", "Johanna", "Jan", "Katharina",
            "Niklas", "Julia", "David", "Sarah"
        ],
        ["fr"] =
        [
            "Jean", "Marie", "Pierre", "Isabelle", "Michel", "Catherine", "François", "Sophie",
            "Philippe", "Nathalie", "Nicolas", "Camille", "Julien", "Léa", "Antoine", "Chloé",
            "Thomas", "Emma", "Lucas", "Manon", "Hugo", "Louise", "Louis", "Alice",
            "Raphaël", "Jade", "Gabriel", "Lina", "Arthur", "Rose", "Léo", "Juliette"
        ],
        ["es"] =
        [
            "Carlos", "María", "Juan", "Ana", "José", "Carmen", "Miguel", "Laura",
            "Antonio", "Isabel", "Francisco", "Lucía", "Pedro", "Elena", "Diego", "Sofía",
            "Pablo", "Marta", "Alejandro", "Paula", "Daniel", "Claudia", "Javier", "Sara",
            "Rafael", "Valentina", "Manuel", "Natalia", "Fernando", "Andrea", "Luis", "Gabriela"
        ]
    };

    /// <summary>
    /// These lists differ in length from the first-name lists and from each other: 31 English names
    /// and 30 each for German, French and Spanish. Code picking an element should index by the
    /// chosen array's own Length, not a shared count.
    /// </summary>
    private static readonly Dictionary<string, string[]> LastNamesByLocale = new()
    {
        ["en"] =
        [
            "Smith", "Johnson", "Williams", "Brown", "Jones", "Garcia", "Miller", "Davis",
            "Rodriguez", "Martinez", "Hernandez", "Lopez", "Gonzalez", "Wilson", "Anderson",
            "Thomas", "Taylor", "Moore", "Jackson", "Martin", "Lee", "Perez", "Thompson",
            "White", "Harris", "Sanchez", "Clark", "Ramirez", "Lewis", "Robinson", "Walker"
        ],
        ["de"] =
        [
            "Müller", "Schmidt", "Schneider", "Fischer", "Weber", "Meyer", "Wagner", "Becker",
            "Schulz", "Hoffmann", "Schäfer", "Koch", "Bauer", "Richter", "Klein", "Wolf",
            "Schröder", "Neumann", "Schwarz", "Zimmermann", "Braun", "Krüger", "Hofmann",
            "Hartmann", "Lange", "Schmitt", "Werner", "Schmitz", "Krause", "Meier"
        ],
        ["fr"] =
        [
            "Martin", "Bernard", "Dubois", "Thomas", "Robert", "Richard", "Petit", "Durand",
            "Leroy", "Moreau", "Simon", "Laurent", "Lefebvre", "Michel", "Garcia", "David",
            "Bertrand", "Roux", "Vincent", "Fournier", "Morel", "Girard", "André", "Mercier",
            "Dupont", "Lambert", "Bonnet", "François", "Martinez", "Legrand"
        ],
        ["es"] =
        [
            "García", "Rodríguez", "Martínez", "López", "González", "Hernández", "Pérez", "Sánchez",
            "Ramírez", "Torres", "Flores", "Rivera", "Gómez", "Díaz", "Cruz", "Morales",
            "Reyes", "Gutiérrez", "Ortiz", "Ramos", "Jiménez", "Ruiz", "Alvarez", "Mendoza",
            "Castillo", "Romero", "Vargas", "Herrera", "Castro", "Medina"
        ]
    };

    /// <summary>
    /// Each list ends with cities from other countries that share the language, such as Wien,
    /// Zürich and Bern under "de" and Buenos Aires and Lima under "es". German has 26 entries and
    /// the other languages 24.
    /// </summary>
    private static readonly Dictionary<string, string[]> CitiesByLocale = new()
    {
        ["en"] =
        [
            "New York", "Los Angeles", "Chicago", "Houston", "Phoenix", "Philadelphia", "San Antonio",
            "San Diego", "Dallas", "San Jose", "Austin", "Jacksonville", "Fort Worth", "Columbus",
            "Charlotte", "San Francisco", "Indianapolis", "Seattle", "Denver", "Boston",
            "London", "Toronto", "Sydney", "Melbourne"
        ],
        ["de"] =
        [
            "Berlin", "München", "Hamburg", "Köln", "Frankfurt", "Stuttgart", "Düsseldorf", "Leipzig",
            "Dortmund", "Essen", "Bremen", "Dresden", "Hannover", "Nürnberg", "Duisburg", "Bochum",
            "Wuppertal", "Bielefeld", "Bonn", "Münster", "Wien", "Zürich", "Salzburg", "Graz",
            "Bern", "Basel"
        ],
        ["fr"] =
        [
            "Paris", "Marseille", "Lyon", "Toulouse", "Nice", "Nantes", "Strasbourg", "Montpellier",
            "Bordeaux", "Lille", "Rennes", "Reims", "Toulon", "Saint-Étienne", "Le Havre", "Grenoble",
            "Dijon", "Angers", "Nîmes", "Clermont-Ferrand", "Bruxelles", "Genève", "Lausanne", "Liège"
        ],
        ["es"] =
        [
            "Madrid", "Barcelona", "Valencia", "Sevilla", "Zaragoza", "Málaga", "Murcia", "Palma",
            "Las Palmas", "Bilbao", "Alicante", "Córdoba", "Valladolid", "Vigo", "Gijón", "Granada",
            "A Coruña", "Vitoria", "Santa Cruz", "Pamplona", "Buenos Aires", "México", "Bogotá", "Lima"
        ]
    };

    /// <summary>
    /// Country names are written in the list's own language, so "de" yields "Deutschland" and
    /// "Vereinigte Staaten" rather than the English forms. Every list holds 13 entries.
    /// </summary>
    private static readonly Dictionary<string, string[]> CountriesByLocale = new()
    {
        ["en"] = ["United States", "Canada", "United Kingdom", "Germany", "France", "Australia", "Japan", "Italy", "Spain", "Netherlands", "Switzerland", "Sweden", "Austria"],
        ["de"] = ["Deutschland", "Österreich", "Schweiz", "Frankreich", "Italien", "Spanien", "Niederlande", "Vereinigtes Königreich", "Vereinigte Staaten", "Kanada", "Japan", "Australien", "Schweden"],
        ["fr"] = ["France", "Belgique", "Suisse", "Canada", "Allemagne", "Italie", "Espagne", "Pays-Bas", "Royaume-Uni", "États-Unis", "Japon", "Australie", "Autriche"],
        ["es"] = ["España", "México", "Argentina", "Colombia", "Chile", "Perú", "Venezuela", "Ecuador", "Guatemala", "Cuba", "Estados Unidos", "Alemania", "Francia"]
    };

    /// <summary>
    /// English has 13 company names and the other languages 12 each. The German, French and Spanish
    /// names use the legal suffixes and partner forms typical of that language.
    /// </summary>
    private static readonly Dictionary<string, string[]> CompaniesByLocale = new()
    {
        ["en"] = ["Acme Corp", "TechFlow Inc", "DataSphere", "CloudNine Systems", "Quantum Labs", "Digital Dynamics", "Innovate Solutions", "Peak Performance", "Global Tech", "Future Systems", "Alpha Industries", "Beta Solutions", "Gamma Technologies"],
        ["de"] = ["Schmidt & Partner GmbH", "TechWerk AG", "Müller Consulting", "Bauer Industries", "DataStar GmbH", "Fischer & Söhne", "Innovativ GmbH", "Weber Solutions AG", "Schneider Technik", "Hofmann Digital", "Braun Systems", "Krüger & Co"],
        ["fr"] = ["Dupont & Associés", "TechFrance SA", "Martin Consulting", "Bernard Industries", "DataStar SARL", "Leroy & Fils", "Innovation Groupe", "Petit Solutions", "Moreau Technologies", "Laurent Digital", "Dubois Systèmes", "Fournier & Cie"],
        ["es"] = ["García & Asociados", "TechHispano SA", "Martínez Consulting", "López Industries", "DataStar SL", "González & Hijos", "Innovación Grupo", "Rodríguez Soluciones", "Torres Tecnología", "Sánchez Digital", "Hernández Sistemas", "Pérez & Cía"]
    };

    /// <summary>
    /// Every list holds 12 titles, translated for each language rather than copied from English.
    /// </summary>
    private static readonly Dictionary<string, string[]> JobTitlesByLocale = new()
    {
        ["en"] = ["Software Engineer", "Product Manager", "Data Analyst", "UX Designer", "DevOps Engineer", "Backend Developer", "Frontend Developer", "Full Stack Developer", "QA Engineer", "System Administrator", "Technical Lead", "Project Manager"],
        ["de"] = ["Softwareentwickler", "Produktmanager", "Datenanalyst", "UX-Designer", "DevOps-Ingenieur", "Backend-Entwickler", "Frontend-Entwickler", "Systemadministrator", "Technischer Leiter", "Projektmanager", "Qualitätsingenieur", "Geschäftsführer"],
        ["fr"] = ["Ingénieur logiciel", "Chef de produit", "Analyste de données", "Designer UX", "Ingénieur DevOps", "Développeur backend", "Développeur frontend", "Administrateur système", "Directeur technique", "Chef de projet", "Ingénieur qualité", "Directeur général"],
        ["es"] = ["Ingeniero de software", "Gerente de producto", "Analista de datos", "Diseñador UX", "Ingeniero DevOps", "Desarrollador backend", "Desarrollador frontend", "Administrador de sistemas", "Líder técnico", "Gerente de proyecto", "Ingeniero de calidad", "Director general"]
    };

    /// <summary>
    /// Five honorifics per language. "Dr." and "Prof." repeat across languages, while the rest are
    /// language-specific forms of address.
    /// </summary>
    private static readonly Dictionary<string, string[]> PrefixesByLocale = new()
    {
        ["en"] = ["Mr.", "Mrs.", "Ms.", "Dr.", "Prof."],
        ["de"] = ["Herr", "Frau", "Dr.", "Prof.", "Dipl.-Ing."],
        ["fr"] = ["M.", "Mme", "Mlle", "Dr.", "Prof."],
        ["es"] = ["Sr.", "Sra.", "Srta.", "Dr.", "Prof."]
    };
}
