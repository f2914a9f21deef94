namespace Torbeno
{
    /// <summary>
    /// The project's start-page information from the server ("getHomePageInfo", cached as
    /// HomePageInfo.json): module switches, photo rules, help, styling and the user's member id.
    /// </summary>
    public class HomePageInfo
    {
        // The mode of the annotated-picture screens. Standard is the full interface a project
        // gets when the server names no mode.
        public enum AnPiEnum
        {
            Standard = 0,
            AaNoPic_FreeHandOnly = 1,
        }

        public bool ModulMaengel { get; set; }
        public bool ModulMaengelRueckmeldung { get; set; }
        public bool ModulSiteDiary { get; set; }
        public bool ModulQRScan { get; set; }
        public bool ModulAnnoPictures { get; set; }
        public AnPiEnum AnnoPicMode { get; set; }
        public bool Foto_RoomIsRequired { get; set; }
        public bool Foto_LocationPinpointingOnPlan { get; set; }
        public bool Snag_RoomIsRequired { get; set; }
        public bool IsExtendendBTBPicFieldsEnabled { get; set; }
        public bool IsSnagUserRolle { get; set; }

        public int MemberId { get; set; }
        public string ProjNameLong { get; set; }
        public bool ShowLongNameInTitle { get; set; }
        public string FileName { get; set; }
        public string LogoFileName { get; set; }
        public string HelpTextAlt { get; set; }
        public string HelpDirectoryPath { get; set; }
        public string ColorOfMarkingPoint { get; set; }

        public int? MoCoVersion { get; set; }
        public StylingApp AppStyling { get; set; }
        public ProjectSettingsInfo ProjectSettingsInfo { get; set; }
    }
}
