// Embedded PetStore sample content used by onboarding, as YAML strings.
namespace Qualetro.Modules.Projects.Infrastructure.Onboarding;

/// <summary>
/// Holds five related YAML collections as compile-time constants. Each raw string literal drops the
/// indentation of its closing quotes, so every item starts at column zero and parses as a top-level
/// sequence.
/// </summary>
internal static class PetStoreSampleContent
{
    /// <summary>
    /// Holds eight pets. Each ownerId points at an id in OwnersYaml, and one owner can have several
    /// pets, for example 101 on pets 1 and 5.
    /// </summary>
    public const string PetsYaml = """
        - id: 1
          name: Buddy
          species: dog
          breed: Golden Retriever
          ageYears: 4
          ownerId: 101
        - id: 2
          name: Whiskers
          species: cat
          breed: Maine Coon
          ageYears: 7
          ownerId: 102
        - id: 3
          name: Nibbles
          species: rabbit
          breed: Holland Lop
          ageYears: 2
          ownerId: 103
        - id: 4
          name: Rex
          species: dog
          breed: German Shepherd
          ageYears: 6
          ownerId: 104
        - id: 5
          name: Luna
          species: cat
          breed: Persian
          ageYears: 3
          ownerId: 101
        - id: 6
          name: Koi
          species: fish
          breed: Butterfly Koi
          ageYears: 5
          ownerId: 105
        - id: 7
          name: Polly
          species: bird
          breed: Macaw
          ageYears: 12
          ownerId: 102
        - id: 8
          name: Shadow
          species: dog
          breed: Labrador
          ageYears: 1
          ownerId: 103
        """;

    /// <summary>
    /// Owner ids 101 to 105 are the targets of the ownerId fields in PetsYaml and OrdersYaml. Phone
    /// values are quoted so a YAML reader keeps them as strings.
    /// </summary>
    public const string OwnersYaml = """
        - id: 101
          name: Alice Smith
          email: alice@example.com
          phone: "+1-555-0100"
        - id: 102
          name: Bob Johnson
          email: bob@example.com
          phone: "+1-555-0101"
        - id: 103
          name: Carol Williams
          email: carol@example.com
          phone: "+1-555-0102"
        - id: 104
          name: David Brown
          email: david@example.com
          phone: "+1-555-0103"
        - id: 105
          name: Eve Davis
          email: eve@example.com
          phone: "+1-555-0104"
        """;

    /// <summary>
    /// Vet ids 201 to 203 are the targets of vetId in AppointmentsYaml.
    /// </summary>
    public const string VetsYaml = """
        - id: 201
          name: Dr. Jane Mitchell
          specialty: Small animals
          yearsExperience: 12
        - id: 202
          name: Dr. Marcus Lee
          specialty: Exotic pets
          yearsExperience: 8
        - id: 203
          name: Dr. Sara Patel
          specialty: Surgery
          yearsExperience: 15
        """;

    /// <summary>
    /// Each appointment joins a pet and a vet by id, and every petId and vetId used here exists in
    /// the lists above. Dates are quoted so a YAML reader keeps them as strings instead of
    /// converting them to date values. Status is either scheduled or confirmed.
    /// </summary>
    public const string AppointmentsYaml = """
        - id: 301
          petId: 1
          vetId: 201
          date: "2026-05-15"
          reason: Annual checkup
          status: scheduled
        - id: 302
          petId: 2
          vetId: 201
          date: "2026-05-16"
          reason: Vaccination
          status: scheduled
        - id: 303
          petId: 6
          vetId: 202
          date: "2026-05-18"
          reason: Fin inspection
          status: scheduled
        - id: 304
          petId: 4
          vetId: 203
          date: "2026-05-20"
          reason: Post-op followup
          status: scheduled
        - id: 305
          petId: 7
          vetId: 202
          date: "2026-05-22"
          reason: Beak trimming
          status: confirmed
        - id: 306
          petId: 3
          vetId: 201
          date: "2026-05-25"
          reason: Dental cleaning
          status: scheduled
        """;

    /// <summary>
    /// Each total equals the sum of quantity times unitPrice over its items, so changing a price
    /// means changing the total too. For example, order 401 is 2 × 24.99 + 1 × 8.50 = 58.48, and
    /// order 404 is 4 × 9.99 = 39.96.
    /// </summary>
    public const string OrdersYaml = """
        - id: 401
          ownerId: 101
          items:
            - sku: FOOD-DOG-L
              quantity: 2
              unitPrice: 24.99
            - sku: TOY-ROPE
              quantity: 1
              unitPrice: 8.50
          total: 58.48
        - id: 402
          ownerId: 102
          items:
            - sku: FOOD-CAT-M
              quantity: 3
              unitPrice: 18.99
          total: 56.97
        - id: 403
          ownerId: 103
          items:
            - sku: HAY-PREMIUM
              quantity: 1
              unitPrice: 12.00
            - sku: CHEW-WOOD
              quantity: 2
              unitPrice: 4.50
          total: 21.00
        - id: 404
          ownerId: 105
          items:
            - sku: FISH-PELLETS
              quantity: 4
              unitPrice: 9.99
          total: 39.96
        """;
}
