/*
 * Settings store: read-only checks and default values by setting name, plus reload and save.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IBaseSettings
    {
        bool IsReadOnlySettings(string settingName);

        object GetDefaultValue(string settingName);

        void Reload();

        void Save();
    }
}
