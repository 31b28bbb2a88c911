/*
 * A link row that attaches one header component to a header policy, with a sort order. Only the
 * sort order can change after creation.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class HeaderPolicyHeader : Entity
{
    public long HeaderPolicyId { get; private set; }
    public long HeaderComponentId { get; private set; }
    public int SortOrder { get; private set; }

    public HeaderPolicy HeaderPolicy { get; private set; } = null!;
    public HeaderComponent HeaderComponent { get; private set; } = null!;

    private HeaderPolicyHeader() { }

    public static HeaderPolicyHeader Create(
        long headerPolicyId,
        long headerComponentId,
        int sortOrder = 0)
    {
        // Nothing is validated here. Zero or negative ids and any sort order are accepted, and
        // duplicate pairs are not detected.
        return new HeaderPolicyHeader
        {
            HeaderPolicyId = headerPolicyId,
            HeaderComponentId = headerComponentId,
            SortOrder = sortOrder
        };
    }

    public void UpdateSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
    }
}
