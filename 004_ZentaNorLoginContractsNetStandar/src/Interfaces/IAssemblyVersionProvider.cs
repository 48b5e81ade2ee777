/*
 * Supplies the assembly version as a string.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IAssemblyVersionProvider
    {
        string GetAssemblyVersion();
    }
}
