namespace Torbeno
{
    /// <summary>
    /// The members of a project ("getUsersInfo"). A company (Level 0) is followed by its people
    /// (Level greater than 0).
    /// </summary>
    public class UserInfo
    {
        public UserItem[] Users { get; set; }
    }
}
