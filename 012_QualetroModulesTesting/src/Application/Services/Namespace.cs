// Declares the namespace that request files of this part name in their usings. No type of it is
// used by them, so the declaration stays empty.
namespace Qualetro.Modules.Testing.Application.Services
{
}
