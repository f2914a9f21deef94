using System.Collections.Generic;

namespace Torbeno
{
    /// <summary>
    /// A named group of snag presets (Tree3Info.Presets).
    /// </summary>
    public class PresetGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<PresetItem> Items { get; set; }
    }
}
