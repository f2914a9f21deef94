/*
 * Stores ServerSettings through the base JsonBackedRespository, adding no behaviour of its own.
 */
namespace Torbeno.Mobile
{
	public class SettingsRepository : JsonBackedRespository<ServerSettings>, IServerSettingsRepository
	{

		public SettingsRepository(ITextSerializer serializer, Space space)
			: base(serializer, space)
		{ }

	}
}
