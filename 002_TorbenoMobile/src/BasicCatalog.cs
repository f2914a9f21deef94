/*
 * A catalog that does no lookup: GetString returns the message unchanged, and GetPluralString uses
 * the plural text only when n is above 1, so 0 gets the singular.
 */
using System;
using Newtonsoft.Json;
using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
    public class BasicCatalog : ICatalog
    {
        public string GetString(string message)
        {

            var val = message;
            if (!String.IsNullOrEmpty(val))
            {
                return val;
            }

            return message;
        }

        public string GetPluralString(string singularMessage, string pluralMessage, int n)
        {
            return n > 1 ? GetString(pluralMessage) : GetString(singularMessage);
        }
    }
}
