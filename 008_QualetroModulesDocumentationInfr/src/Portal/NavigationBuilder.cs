/*
 * Builds the portal navigation for one documentation version. It loads tree rows, pages, folders
 * and API spec snapshots, assembles a nested menu, and lifts top-level section folders and spec
 * snapshots into sections. Each spec snapshot is expanded into tag, folder and endpoint items from
 * the renderer's index, shaped by the documentation's API navigation mode. Indexes are cached per
 * spec id in instance state that each build clears first, so ApiReferenceIndexes reflects only the
 * latest build. Static helpers then flatten the model into page lists, find landing slugs, prune
 * conflicting legacy aliases and build breadcrumbs by searching item paths by slug.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Every build clears and refills _apiReferenceIndexes, which is instance state, so concurrent
/// builds on one instance would share it.
/// </summary>
public class NavigationBuilder : INavigationBuilder
{
    private readonly DocumentationDbContext _dbContext;
    private readonly IApiReferenceRenderer _apiReferenceRenderer;
    private readonly ILogger<NavigationBuilder> _logger;

    /// <summary>
    /// In singlePage mode, a spec with more endpoints than this switches to perEndpoint navigation.
    /// For example, 151 endpoints switch and exactly 150 stay on one page.
    /// </summary>
    public const int SinglePageEndpointLimit = 150;

    /// <summary>
    /// Filled by BuildSpecSnapshotNavItem, keyed by spec id. A spec whose index build throws gets
    /// no entry, but a spec with no tags or endpoints still gets one.
    /// </summary>
    private readonly Dictionary<long, ApiReferenceIndexModel> _apiReferenceIndexes = [];
    public IReadOnlyDictionary<long, ApiReferenceIndexModel> ApiReferenceIndexes => _apiReferenceIndexes;

    /// <summary>
    /// These projection records make the queries read only the columns the menu needs, not whole
    /// entities.
    /// </summary>
    private record TreeItemRow(
        long Id,
        DocTreeItemType Type,
        long? ParentFolderId,
        int SortOrder,
        long ReferenceId);

    private record PageRow(long Id, string Title, string Slug, DocPageType PageType);

    private record FolderRow(long Id, string Name, string Slug, string? Icon, bool IsSection);

    public NavigationBuilder(
        DocumentationDbContext dbContext,
        IApiReferenceRenderer apiReferenceRenderer,
        ILogger<NavigationBuilder> logger)
    {
        _dbContext = dbContext;
        _apiReferenceRenderer = apiReferenceRenderer;
        _logger = logger;
    }

    public async Task<NavigationModel> BuildNavigationAsync(
        long docVersionId,
        IReadOnlyCollection<ApiSpecSnapshot>? preloadedSpecs = null,
        CancellationToken ct = default)
    {
        // Cleared first so indexes from an earlier build, possibly for another version, are not
        // returned alongside this one.
        _apiReferenceIndexes.Clear();

        var treeItems = await _dbContext.DocTreeItems
            .Where(t => t.DocVersionId == docVersionId && !t.IsDeleted)
            .OrderBy(t => t.SortOrder)
            .Select(t => new TreeItemRow(t.Id, t.Type, t.ParentFolderId, t.SortOrder, t.ReferenceId))
            .ToListAsync(ct);

        var pages = await _dbContext.DocPages
            .Where(p => p.DocVersionId == docVersionId && !p.IsDeleted)
            .Select(p => new PageRow(p.Id, p.Title, p.Slug, p.PageType))
            .ToListAsync(ct);

        var folders = await _dbContext.DocFolders
            .Where(f => f.DocVersionId == docVersionId && !f.IsDeleted)
            .Select(f => new FolderRow(f.Id, f.Name, f.Slug, f.Icon, f.IsSection))
            .ToListAsync(ct);

        // A non-null preloadedSpecs replaces the database query entirely, even when it is empty.
        // ToList copies it so the caller's collection is not enumerated again.
        var specs = preloadedSpecs?.ToList()
            ?? await _dbContext.ApiSpecSnapshots
                .Where(s => s.DocVersionId == docVersionId && !s.IsDeleted)
                .AsNoTracking()
                .ToListAsync(ct);

        // ToDictionary throws on a duplicate key, so a preloaded spec list holding the same id
        // twice fails at the spec lookup.
        var pageLookup = pages.ToDictionary(p => p.Id);
        var folderLookup = folders.ToDictionary(f => f.Id);
        var specLookup = specs.ToDictionary(s => s.Id);

        // Reads ApiNavigationMode from the documentation that owns this version. A missing version
        // or a null mode yields "perEndpoint", and any value the spec builder does not recognise
        // also takes the per-endpoint path.
        var apiNavigationMode = await _dbContext.DocVersions
            .Join(_dbContext.Documentations,
                v => v.DocumentationId,
                d => d.Id,
                (v, d) => new { v, d })
            .Where(x => x.v.Id == docVersionId)
            .Select(x => x.d.ApiNavigationMode)
            .FirstOrDefaultAsync(ct) ?? "perEndpoint";

        // Rows whose page, folder or spec is missing are dropped here, so rows in topLevel line up
        // by position with the menu items BuildChildren returns for the same parent.
        treeItems = treeItems
            .Where(t => t.Type switch
            {
                DocTreeItemType.Page => pageLookup.ContainsKey(t.ReferenceId),
                DocTreeItemType.Folder => folderLookup.ContainsKey(t.ReferenceId),
                DocTreeItemType.SpecSnapshot => specLookup.ContainsKey(t.ReferenceId),
                _ => true
            })
            .ToList();

        // Root rows group under the null key, and indexing a lookup with an absent key yields an
        // empty sequence rather than throwing.
        var itemsByParent = treeItems.ToLookup(t => t.ParentFolderId);
        // OrderBy is stable and BuildChildren sorts the same filtered rows the same way, so
        // topLevel[i] and allMenuItems[i] refer to the same row.
        var topLevel = itemsByParent[null].OrderBy(t => t.SortOrder).ToList();

        var allMenuItems = BuildChildren(null, itemsByParent, pageLookup, folderLookup, specLookup, apiNavigationMode);

        var sections = new List<SectionModel>();
        var navItems = new List<NavigationItemModel>();

        for (var i = 0; i < topLevel.Count && i < allMenuItems.Count; i++)
        {
            var tree = topLevel[i];
            var menu = allMenuItems[i];

            // Only folders flagged IsSection become sections. Other folders and pages stay in the
            // flat item list.
            if (tree.Type == DocTreeItemType.Folder
                && folderLookup.TryGetValue(tree.ReferenceId, out var folder)
                && folder.IsSection)
            {
                sections.Add(new SectionModel
                {
                    Title = menu.Title,
                    Slug = menu.Slug,
                    Icon = menu.Icon,
                    Type = "folder",
                    Items = menu.Children,
                    LandingSlug = FindFirstPageSlug(menu.Children) ?? menu.Slug
                });
            }
            else if (tree.Type == DocTreeItemType.SpecSnapshot)
            {
                // A spec section lands on its root page api/{specSlug}, which is also the prefix
                // FindSectionForPage matches on.
                sections.Add(new SectionModel
                {
                    Title = menu.Title,
                    Slug = menu.Slug,
                    Icon = menu.Icon,
                    Type = "specSnapshot",
                    Items = menu.Children,
                    LandingSlug = menu.Slug
                });
            }
            else
            {
                navItems.Add(menu);
            }
        }

        // The first section in sort order becomes the default, and FindSectionForPage falls back
        // to it for unmatched slugs.
        if (sections.Count > 0)
            sections[0].IsDefault = true;

        // Pruning runs over sections and loose items together, so an alias claimed in two
        // different sections is also dropped.
        var allPages = new List<NavigationItemModel>();
        allPages.AddRange(sections.SelectMany(s => s.Items));
        allPages.AddRange(navItems);
        DropAmbiguousLegacySlugs(allPages);

        return new NavigationModel { Sections = sections, Items = navItems };
    }

    /// <summary>
    /// Lists pages in menu order, sections first and then loose items. A spec section adds its own
    /// root page before its children because that slug is not one of its Items. A folder section
    /// adds no entry for itself.
    /// </summary>
    public List<PageLinkModel> BuildFlatPageList(NavigationModel navigation)
    {
        var list = new List<PageLinkModel>();
        foreach (SectionModel section in navigation.Sections)
        {
            if (section.Type == "specSnapshot")
                list.Add(new PageLinkModel { Title = section.Title, Slug = section.Slug });
            FlattenItems(section.Items, list);
        }
        FlattenItems(navigation.Items, list);
        return list;
    }

    /// <summary>
    /// Recurses through folders. A folder's children are looked up by the folder's ReferenceId, so
    /// ParentFolderId on tree rows is matched against folder ids, not tree row ids. Rows whose
    /// lookup misses produce no item.
    /// </summary>
    private List<NavigationItemModel> BuildChildren(
        long? parentFolderId,
        ILookup<long?, TreeItemRow> itemsByParent,
        Dictionary<long, PageRow> pageLookup,
        Dictionary<long, FolderRow> folderLookup,
        Dictionary<long, ApiSpecSnapshot> specLookup,
        string apiNavigationMode)
    {
        var raw = itemsByParent[parentFolderId].OrderBy(t => t.SortOrder).ToList();
        if (raw.Count == 0) return [];

        var result = new List<NavigationItemModel>();

        foreach (var item in raw)
        {
            NavigationItemModel? navItem = null;

            switch (item.Type)
            {
                case DocTreeItemType.Page:
                    if (pageLookup.TryGetValue(item.ReferenceId, out var page))
                    {
                        navItem = new NavigationItemModel
                        {
                            Title = page.Title,
                            Slug = page.Slug,
                            Type = "page",
                            PageType = page.PageType.ToString().ToLowerInvariant()
                        };
                    }
                    break;

                case DocTreeItemType.Folder:
                    if (folderLookup.TryGetValue(item.ReferenceId, out var folder))
                    {
                        List<NavigationItemModel> folderChildren = BuildChildren(item.ReferenceId, itemsByParent, pageLookup, folderLookup, specLookup, apiNavigationMode);
                        navItem = new NavigationItemModel
                        {
                            Title = folder.Name,
                            Slug = folder.Slug,
                            Type = "folder",
                            Icon = folder.Icon,
                            IsExpanded = true,
                            Children = folderChildren,
                            LandingSlug = FindFirstPageSlug(folderChildren)
                        };
                    }
                    break;

                case DocTreeItemType.SpecSnapshot:
                    if (specLookup.TryGetValue(item.ReferenceId, out var spec))
                    {
                        navItem = BuildSpecSnapshotNavItem(spec, apiNavigationMode);
                    }
                    break;
            }

            if (navItem is not null)
                result.Add(navItem);
        }

        return result;
    }

    /// <summary>
    /// Turns one spec snapshot into a parent item whose children depend on granularity. Folder
    /// groups take precedence when present; otherwise singlePage uses anchors on one page,
    /// perFolder gives one page per tag, and anything else gives one page per endpoint.
    /// </summary>
    private NavigationItemModel BuildSpecSnapshotNavItem(ApiSpecSnapshot spec, string apiNavigationMode)
    {
        var specSlug = GenerateSlug(spec.SpecName);
        var legacySpecSlug = GenerateLegacySlug(spec.SpecName);

        var parent = new NavigationItemModel
        {
            Title = spec.SpecName,
            Slug = $"api/{specSlug}",
            Type = "specSnapshot",
            Icon = "api",
            IsExpanded = true
        };

        ApiReferenceIndexModel index;
        try
        {
            index = _apiReferenceRenderer.BuildIndex(spec);
        }
        catch (Exception ex)
        {
            // On failure the spec still shows as a plain link to api/{specSlug}, with no children
            // and no cached index.
            _logger.LogWarning(ex, "Failed to build index for spec {SpecName} (Id={SpecId}), falling back to flat link", spec.SpecName, spec.Id);
            return parent;
        }

        _apiReferenceIndexes[spec.Id] = index;

        // An index with no tags or no endpoints is still cached above, but the menu shows only the
        // link.
        if (index.Tags.Count == 0 || index.TotalEndpoints == 0)
            return parent;

        parent.EndpointCount = index.TotalEndpoints;

        // "nestedFolders" is handled exactly like "perFolder".
        if (apiNavigationMode == "nestedFolders") apiNavigationMode = "perFolder";

        // The limit applies only to singlePage. For example, singlePage with 200 endpoints becomes
        // perEndpoint, and perFolder stays perFolder at any size.
        var granularity = apiNavigationMode == "singlePage"
            && index.TotalEndpoints > SinglePageEndpointLimit
                ? "perEndpoint"
                : apiNavigationMode;

        if (index.FolderGroups is { Count: > 0 })
        {
            parent.Children = BuildFolderGroupNavItems(
                index.FolderGroups, $"api/{specSlug}", $"api/{legacySpecSlug}", specSlug, legacySpecSlug, granularity);
            // Only perFolder gives folder groups their own slugs, and AssignLegacySlugs collects
            // only slugged folder groups.
            if (granularity == "perFolder")
                AssignLegacySlugs(parent.Children, $"api/{specSlug}", $"api/{legacySpecSlug}");
            return parent;
        }

        if (granularity == "singlePage")
        {
            // A lone tag named "Default" adds no tag level, so its endpoints sit directly under
            // the spec as anchors.
            if (index.Tags.Count == 1 && index.Tags[0].Name == "Default")
            {
                parent.Children = BuildEndpointAnchorItems(index.Tags[0].Endpoints, $"api/{specSlug}");
                return parent;
            }
            // Every singlePage tag group points at the same spec page and is told apart only by
            // its TagAnchor.
            foreach (TagGroupModel tag in index.Tags)
            {
                parent.Children.Add(new NavigationItemModel
                {
                    Title = tag.Name,
                    Slug = $"api/{specSlug}",
                    Type = "apiTagGroup",
                    Anchor = TagAnchor(tag.Name),
                    EndpointCount = tag.Endpoints.Count,
                    IsExpanded = true,
                    Children = BuildEndpointAnchorItems(tag.Endpoints, $"api/{specSlug}")
                });
            }
            return parent;
        }

        if (granularity == "perFolder")
        {
            // Slugs are de-duplicated case-insensitively across this spec's tags. If three tags
            // slug to the same base, they get base, base-2 and base-3. If base-2 is already taken
            // by another tag, a colliding tag moves on to base-3, and tagDup records that suffix.
            var usedSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TagGroupModel tag in index.Tags)
            {
                string baseTagSlug = GenerateSlug(tag.Name);
                string tagSlug = baseTagSlug;
                int tagDup = 0;
                int nextTagDup = 2;
                while (!usedSlugs.Add(tagSlug))
                {
                    tagSlug = $"{baseTagSlug}-{nextTagDup}";
                    tagDup = nextTagDup++;
                }
                string tagLegacyBase = GenerateLegacySlug(tag.Name);
                // The legacy slug reuses the real slug's numeric suffix instead of being
                // de-duplicated on its own.
                string tagLegacySlug = tagDup == 0 ? tagLegacyBase : $"{tagLegacyBase}-{tagDup}";
                string tagPageSlug = $"api/{specSlug}/{tagSlug}";

                var item = new NavigationItemModel
                {
                    Title = tag.Name,
                    Slug = tagPageSlug,
                    Type = "apiTagGroup",
                    EndpointCount = tag.Endpoints.Count,
                    IsExpanded = true,
                    Children = BuildEndpointAnchorItems(tag.Endpoints, tagPageSlug)
                };
                AddLegacySlug(item, $"api/{legacySpecSlug}/{tagLegacySlug}");
                parent.Children.Add(item);
            }
            return parent;
        }

        // Per-endpoint layout. A single tag puts endpoints directly under the spec. Several tags
        // get group items that share the spec slug without an anchor, while each endpoint gets its
        // own page.
        if (index.Tags.Count == 1)
        {
            parent.Children = BuildEndpointNavItems(index.Tags[0].Endpoints, specSlug, legacySpecSlug);
        }
        else
        {
            foreach (TagGroupModel tag in index.Tags)
            {
                parent.Children.Add(new NavigationItemModel
                {
                    Title = tag.Name,
                    Slug = $"api/{specSlug}",
                    Type = "apiTagGroup",
                    EndpointCount = tag.Endpoints.Count,
                    IsExpanded = true,
                    Children = BuildEndpointNavItems(tag.Endpoints, specSlug, legacySpecSlug)
                });
            }
        }

        return parent;
    }

    private static List<NavigationItemModel> BuildFolderGroupNavItems(
        List<FolderGroupModel> groups,
        string parentSlug,
        string legacyParentSlug,
        string specSlug,
        string legacySpecSlug,
        string granularity)
    {
        // Each folder slug is de-duplicated case-insensitively among its siblings;
        // a duplicate appends -2, -3, ...
        var usedSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<NavigationItemModel>();
        foreach (FolderGroupModel group in groups)
        {
            // The base slug is de-duplicated here, and the legacy folder slug below reuses the
            // same numeric suffix.
            string baseSlug = GenerateSlug(group.Name);
            string folderSlug = baseSlug;
            int folderDup = 0;
            int nextFolderDup = 2;
            while (!usedSlugs.Add(folderSlug))
            {
                folderSlug = $"{baseSlug}-{nextFolderDup}";
                folderDup = nextFolderDup++;
            }
            string legacyBase = GenerateLegacySlug(group.Name);
            string legacyFolderSlug = folderDup == 0 ? legacyBase : $"{legacyBase}-{folderDup}";
            string folderSlugPath = $"{parentSlug}/{folderSlug}";
            string legacyFolderPath = $"{legacyParentSlug}/{legacyFolderSlug}";

            // A folder holding only subfolders keeps an empty slug, so it is a grouping node and
            // not a page.
            bool folderHasEndpoints = group.Endpoints.Count > 0;
            var item = new NavigationItemModel
            {
                Title = group.Name,
                Type = "apiTagGroup",
                FolderPath = group.Path,
                EndpointCount = CountFolderEndpoints(group),
                IsExpanded = true,
                Slug = string.Empty
            };

            if (folderHasEndpoints)
            {
                switch (granularity)
                {
                    case "perFolder":
                        item.Slug = folderSlugPath;
                        AddLegacySlug(item, legacyFolderPath);
                        item.Children.AddRange(BuildEndpointAnchorItems(group.Endpoints, folderSlugPath));
                        break;
                    case "singlePage":
                        item.Slug = $"api/{specSlug}";
                        item.Anchor = FolderAnchor(group.Path);
                        item.Children.AddRange(BuildEndpointAnchorItems(group.Endpoints, $"api/{specSlug}"));
                        break;
                    // In per-endpoint mode the folder keeps an empty slug, and its endpoints get
                    // spec-level pages that do not include the folder path.
                    default:
                        item.Children.AddRange(BuildEndpointNavItems(group.Endpoints, specSlug, legacySpecSlug));
                        break;
                }
            }

            // Subfolders follow direct endpoints. folderSlugPath is passed even when this folder
            // has no slug, so nested paths still include every ancestor's name.
            item.Children.AddRange(BuildFolderGroupNavItems(
                group.Children, folderSlugPath, legacyFolderPath, specSlug, legacySpecSlug, granularity));

            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Recursive total. For example, 2 direct endpoints plus subfolders with 3 and 1 gives 6.
    /// </summary>
    private static int CountFolderEndpoints(FolderGroupModel group) =>
        group.Endpoints.Count + group.Children.Sum(CountFolderEndpoints);

    /// <summary>
    /// Gives each slugged folder page an alias directly under the spec, as {spec}/{title slug} plus
    /// the legacy form. For example, a nested folder at api/s/shop/orders gains api/s/orders.
    /// Titles whose slugs collide case-insensitively with another collected folder get no alias.
    /// </summary>
    private static void AssignLegacySlugs(List<NavigationItemModel> items, string specSlugPrefix, string legacySpecSlugPrefix)
    {
        var pages = new List<NavigationItemModel>();
        Collect(items, pages);

        foreach (var group in pages.GroupBy(p => GenerateSlug(p.Title), StringComparer.OrdinalIgnoreCase))
        {
            // Only a title slug held by exactly one folder page gets the alias; otherwise the
            // alias would be ambiguous.
            NavigationItemModel? page = group.Count() == 1 ? group.First() : null;
            if (page is null) continue;
            AddLegacySlug(page, $"{specSlugPrefix}/{group.Key}");
            AddLegacySlug(page, $"{legacySpecSlugPrefix}/{GenerateLegacySlug(page.Title)}");
        }

        static void Collect(List<NavigationItemModel> source, List<NavigationItemModel> into)
        {
            foreach (NavigationItemModel item in source)
            {
                // Only folder groups with a slug are collected, which in practice means perFolder
                // groups with direct endpoints.
                if (item.Type == "apiTagGroup" && item.FolderPath is not null && !string.IsNullOrEmpty(item.Slug))
                    into.Add(item);
                Collect(item.Children, into);
            }
        }
    }

    /// <summary>
    /// An alias equal to the item's own slug, ignoring case, is skipped, and repeats are added
    /// once.
    /// </summary>
    private static void AddLegacySlug(NavigationItemModel item, string legacySlug)
    {
        if (string.Equals(legacySlug, item.Slug, StringComparison.OrdinalIgnoreCase))
            return;
        if (!item.LegacySlugs.Contains(legacySlug, StringComparer.OrdinalIgnoreCase))
            item.LegacySlugs.Add(legacySlug);
    }

    internal static void DropAmbiguousLegacySlugs(List<NavigationItemModel> roots)
    {
        // No alias may shadow a slug a page really has, and no alias may be claimed by more than one page.
        var pages = new List<NavigationItemModel>();
        // Counts each alias across all collected pages. For example, if api/x/orders appears on
        // two pages its count is 2 and both lose it, and an alias equal to any page's real slug is
        // removed wherever it appears.
        FlattenPageItems(roots, pages);

        var realSlugs = new HashSet<string>(
            pages.Select(p => p.Slug).Where(s => !string.IsNullOrEmpty(s)),
            StringComparer.OrdinalIgnoreCase);

        var claims = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var alias in pages.SelectMany(p => p.LegacySlugs))
            claims[alias] = claims.TryGetValue(alias, out var c) ? c + 1 : 1;

        foreach (var page in pages)
            page.LegacySlugs.RemoveAll(alias => claims[alias] > 1 || realSlugs.Contains(alias));
    }

    /// <summary>
    /// Recursion also enters skipped items, so endpoint pages under slugless folders are still
    /// collected.
    /// </summary>
    private static void FlattenPageItems(List<NavigationItemModel> items, List<NavigationItemModel> into)
    {
        foreach (NavigationItemModel item in items)
        {
            // Only standalone pages qualify: anchor items and folder groups without a slug are skipped.
            if (item.Anchor is null && !string.IsNullOrEmpty(item.Slug))
                into.Add(item);
            FlattenPageItems(item.Children, into);
        }
    }

    /// <summary>
    /// Each endpoint gets its own page. The alias swaps in the legacy spec slug but keeps the
    /// endpoint slug, so when both spec slugs match it equals the real slug and AddLegacySlug drops
    /// it.
    /// </summary>
    private static List<NavigationItemModel> BuildEndpointNavItems(
        List<EndpointModel> endpoints, string specSlug, string legacySpecSlug) =>
        [.. endpoints.Select(ep =>
        {
            var item = new NavigationItemModel
            {
                Title = GetEndpointDisplayTitle(ep),
                Slug = $"api/{specSlug}/{ep.Slug}",
                Type = "apiEndpoint",
                HttpMethod = ep.Method.ToUpperInvariant()
            };
            AddLegacySlug(item, $"api/{legacySpecSlug}/{ep.Slug}");
            return item;
        })];

    /// <summary>
    /// All anchor items share pageSlug and are told apart by Anchor, which is the endpoint slug.
    /// </summary>
    private static List<NavigationItemModel> BuildEndpointAnchorItems(List<EndpointModel> endpoints, string pageSlug) =>
        [.. endpoints.Select(ep => new NavigationItemModel
        {
            Title = GetEndpointDisplayTitle(ep),
            Slug = pageSlug,
            Anchor = ep.Slug,
            Type = "apiEndpointAnchor",
            HttpMethod = ep.Method.ToUpperInvariant()
        })];

    /// <summary>
    /// Only lower-cases and turns spaces into hyphens; other characters are kept. For example,
    /// "User Accounts" becomes "user-accounts".
    /// </summary>
    private static string TagAnchor(string tagName) => tagName.ToLowerInvariant().Replace(' ', '-');

    /// <summary>
    /// Keeps lower-case ASCII letters and digits and collapses each run of other characters into
    /// one hyphen. Leading runs are skipped and a trailing hyphen is trimmed. For example,
    /// "Admin/User Roles" becomes "admin-user-roles", and an input with no ASCII letters or digits
    /// gives an empty string.
    /// </summary>
    internal static string FolderAnchor(string folderPath)
    {
        var sb = new System.Text.StringBuilder(folderPath.Length);
        foreach (char c in folderPath.ToLowerInvariant())
        {
            if (char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    private static void FlattenItems(List<NavigationItemModel> items, List<PageLinkModel> list)
    {
        foreach (NavigationItemModel item in items)
        {
            // Matches perFolder tag pages, whose children are all anchors. Anchored singlePage
            // groups and perEndpoint groups, whose children are apiEndpoint pages, do not match.
            bool isEndpointTag = item.Type == "apiTagGroup"
                && item.Anchor is null
                && item.Children.All(c => c.Type == "apiEndpointAnchor");

            // A folder group page (folder name slug) groups endpoints; it is a navigable page.
            bool isFolderGroup = item.Type == "apiTagGroup" && item.FolderPath is not null
                && item.Anchor is null && !string.IsNullOrEmpty(item.Slug);

            // Plain "folder" items are never listed themselves; only their children are.
            if (item.Type is "page" or "specSnapshot" or "apiEndpoint" || isEndpointTag || isFolderGroup)
                list.Add(new PageLinkModel { Title = item.Title, Slug = item.Slug });
            if (item.Children.Count > 0)
                FlattenItems(item.Children, list);
        }
    }

    /// <summary>
    /// Depth-first and first match wins. Only page and specSnapshot items count, so a folder
    /// holding nothing but API endpoints yields null.
    /// </summary>
    internal static string? FindFirstPageSlug(List<NavigationItemModel> items)
    {
        foreach (NavigationItemModel item in items)
        {
            if (item.Type is "page" or "specSnapshot" && !string.IsNullOrEmpty(item.Slug))
                return item.Slug;
            if (item.Children.Count > 0)
            {
                string? childRoot = FindFirstPageSlug(item.Children);
                if (childRoot is not null) return childRoot;
            }
        }
        return null;
    }

    /// <summary>
    /// Exact ordinal match on Slug only, so anchor items sharing a page's slug also match, and
    /// legacy aliases are never consulted.
    /// </summary>
    internal static bool ContainsPage(List<NavigationItemModel> items, string pageSlug)
    {
        foreach (NavigationItemModel item in items)
        {
            if (item.Slug == pageSlug) return true;
            if (item.Children.Count > 0 && ContainsPage(item.Children, pageSlug))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Without sections, the path is searched in Items. Each folder ancestor adds a crumb linking
    /// to its first page, or an empty slug if it has none. Non-folder ancestors such as tag groups
    /// are skipped, and the matched item comes last. An unfound slug yields an empty list.
    /// </summary>
    internal static List<BreadcrumbModel>? BuildBreadcrumbs(string pageSlug, NavigationModel navigation)
    {
        var crumbs = new List<BreadcrumbModel>();

        if (!navigation.HasSections)
        {
            List<NavigationItemModel>? fullPath = FindPathToPage(navigation.Items, pageSlug);
            if (fullPath is not null)
            {
                for (int i = 0; i < fullPath.Count - 1; i++)
                {
                    NavigationItemModel folder = fullPath[i];
                    if (folder.Type != "folder") continue;
                    string? folderSlug = FindFirstPageSlug(folder.Children);
                    crumbs.Add(new BreadcrumbModel
                    {
                        Title = folder.Title,
                        Slug = folderSlug ?? string.Empty
                    });
                }

                NavigationItemModel current = fullPath[^1];
                crumbs.Add(new BreadcrumbModel { Title = current.Title, Slug = pageSlug });
            }
            return crumbs;
        }

        SectionModel? section = FindSectionForPage(pageSlug, navigation);
        if (section is null) return crumbs;

        // A section's landing page shows only the section crumb.
        if (pageSlug == section.LandingSlug)
        {
            crumbs.Add(new BreadcrumbModel { Title = section.Title, Slug = pageSlug });
            return crumbs;
        }

        crumbs.Add(new BreadcrumbModel { Title = section.Title, Slug = section.LandingSlug });

        if (section.Type == "folder")
        {
            List<NavigationItemModel>? fullPath = FindPathToPage(section.Items, pageSlug);
            if (fullPath is not null)
            {
                for (int i = 0; i < fullPath.Count - 1; i++)
                {
                    NavigationItemModel folder = fullPath[i];
                    if (folder.Type != "folder") continue;
                    string? folderSlug = FindFirstPageSlug(folder.Children);
                    crumbs.Add(new BreadcrumbModel
                    {
                        Title = folder.Title,
                        Slug = folderSlug ?? string.Empty
                    });
                }

                NavigationItemModel current = fullPath[^1];
                crumbs.Add(new BreadcrumbModel { Title = current.Title, Slug = pageSlug });
            }
        }
        else
        {
            // Spec sections use the matched item's title without intermediate crumbs. The first
            // match depth-first is a tag group before its anchors, and an unmatched slug shows the
            // slug itself.
            string title = FindPathToPage(section.Items, pageSlug)?.LastOrDefault()?.Title ?? pageSlug;
            crumbs.Add(new BreadcrumbModel { Title = title, Slug = pageSlug });
        }

        return crumbs;
    }

    /// <summary>
    /// Sections are checked in order. Spec sections match a case-insensitive prefix of the slug,
    /// folder sections need an exact item match, and anything else falls back to the default
    /// section.
    /// </summary>
    private static SectionModel? FindSectionForPage(string pageSlug, NavigationModel navigation)
    {
        foreach (SectionModel section in navigation.Sections)
        {
            if (section.Type == "specSnapshot" && pageSlug.StartsWith(section.Slug, StringComparison.OrdinalIgnoreCase))
                return section;
            if (section.Type == "folder" && ContainsPage(section.Items, pageSlug))
                return section;
        }
        return navigation.Sections.FirstOrDefault(s => s.IsDefault);
    }

    /// <summary>
    /// Returns the chain from a top-level item down to the first exact match, found depth-first. It
    /// is built by inserting each ancestor at the front while unwinding.
    /// </summary>
    internal static List<NavigationItemModel>? FindPathToPage(List<NavigationItemModel> items, string pageSlug)
    {
        foreach (NavigationItemModel item in items)
        {
            if (item.Slug == pageSlug)
                return [item];

            if (item.Children.Count > 0)
            {
                List<NavigationItemModel>? childPath = FindPathToPage(item.Children, pageSlug);
                if (childPath is not null)
                {
                    childPath.Insert(0, item);
                    return childPath;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Falls back from Summary to OperationId to method and path. For example, with neither set it
    /// returns "GET /pets".
    /// </summary>
    internal static string GetEndpointDisplayTitle(EndpointModel endpoint)
    {
        if (!string.IsNullOrWhiteSpace(endpoint.Summary))
            return endpoint.Summary;
        if (!string.IsNullOrWhiteSpace(endpoint.OperationId))
            return endpoint.OperationId;
        return $"{endpoint.Method.ToUpperInvariant()} {endpoint.Path}";
    }

    internal static string GenerateSlug(string text) => Shared.Text.SlugGenerator.Generate(text, "item");

    /// <summary>
    /// Pre-migration slug algorithm; legacy URLs and bookmarks still resolve by it.
    /// </summary>
    internal static string GenerateLegacySlug(string text) => Shared.Text.SlugGenerator.GenerateLegacy(text, "item");
}
