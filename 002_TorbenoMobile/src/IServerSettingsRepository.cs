namespace Torbeno.Mobile
{
    /// <summary>
    /// Server settings stored in a space (ServerSettingss.json).
    /// </summary>
    public interface IServerSettingsRepository : IWriteableRepository<ServerSettings>
    {
    }
}
