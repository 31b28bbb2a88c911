/*
 * Names optional sample content sets, with None meaning no sample data.
 */
namespace Qualetro.Modules.Projects.Domain.Enums;

public enum SampleDataSet
{
    None,
    HelloWorld,
    PetStore
}
