namespace Torbeno
{
    public class UserItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Role { get; set; }
        public int Level { get; set; }
        public bool IsFirma { get; set; }

        // The kind of member as the server numbers it; the photo shelf offers kinds 1, 2 and 7.
        public int Type { get; set; }

        // The member's details as HTML, shown on the member page.
        public string Html { get; set; }
    }
}
