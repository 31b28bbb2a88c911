/*
 * Holds a second, generic set of sample YAML as constants: users, products and orders that refer
 * to one another by id.
 */
namespace Qualetro.Modules.Projects.Infrastructure.Onboarding;

internal static class SampleFixtureContent
{
    /// <summary>
    /// Unlike the list-shaped constants, users form a YAML mapping keyed by a lowercase name.
    /// SampleOrdersYaml matches the id inside each entry through userId.
    /// </summary>
    public const string SampleUsersYaml = """
        alice:
          id: 1
          email: alice@example.com
          name: Alice
          role: admin
        bob:
          id: 2
          email: bob@example.com
          name: Bob
          role: member
        carol:
          id: 3
          email: carol@example.com
          name: Carol
          role: member
        """;

    public const string SampleProductsYaml = """
        - id: 101
          sku: SKU-001
          name: Starter Widget
          price: 9.99
        - id: 102
          sku: SKU-002
          name: Pro Widget
          price: 29.99
        - id: 103
          sku: SKU-003
          name: Enterprise Widget
          price: 99.00
        - id: 104
          sku: SKU-004
          name: Widget Accessory Pack
          price: 14.50
        - id: 105
          sku: SKU-005
          name: Widget Service Plan
          price: 49.00
        """;

    /// <summary>
    /// Totals match the product prices. For example, order 5002 is 99.00 + 14.50 = 113.50 from
    /// products 103 and 104, and order 5001 is 2 × 9.99 = 19.98.
    /// </summary>
    public const string SampleOrdersYaml = """
        - id: 5001
          userId: 1
          items:
            - productId: 101
              quantity: 2
          total: 19.98
        - id: 5002
          userId: 2
          items:
            - productId: 103
              quantity: 1
            - productId: 104
              quantity: 1
          total: 113.50
        """;
}
