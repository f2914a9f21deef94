
/*
 * Plain holder of the snag text fields used for searching, with no logic.
 */
namespace Torbeno.Mobile.NorroTor
{
    public class SnagSearchBase
    {
        public string Name { get; set; }
        public string NameShort { get; set; }

        public string Remarks { get; set; }

        public string HintLocation { get; set; }

        public string FeedbackComment { get; set; }
    }
}
