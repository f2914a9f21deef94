/*
 * Returns translated text for a string, plus a plural-aware lookup driven by the count n.
 */
namespace Torbeno.Mobile
{
    public interface ICatalog
	{
		string GetString(string nonLocalizedText);
        string GetPluralString(string singularMessage, string pluralMessage, int n);
    }
}
