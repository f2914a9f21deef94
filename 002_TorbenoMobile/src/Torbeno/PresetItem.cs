using System.Collections.Generic;

namespace Torbeno
{
    /// <summary>
    /// A snag preset: values by field name (Intern), e.g. "treeName" or "Char007".
    /// </summary>
    public class PresetItem
    {
        public Dictionary<string, string> dicFields { get; set; }
    }
}
