// Declares the namespace that request files of this part name in their usings. No type of it is
// used by them (the DbContext lives in Infrastructure.Data of part 017), so the declaration stays empty.
namespace Qualetro.Modules.Testing.Infrastructure.Persistence
{
}
