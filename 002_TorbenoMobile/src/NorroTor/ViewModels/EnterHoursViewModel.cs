/*
 * Supplies the hour-entry screen with two fixed project lists and two start and stop time strings
 * for binding. The constructor fills Projects and ProjectPhases with hard-coded entries, and the
 * time strings stay null until something sets them.
 */
using System;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class EnterHoursViewModel
    {
        public BindableCollection<string> Projects { get; set; }
        public BindableCollection<string> ProjectPhases { get; set; }
        public string EntryStartTime { get; set; }
        public string EntryStopTime { get; set; }

        public EnterHoursViewModel(AppContext context, IFragmentNavigationService navigation)
        {
            var projectList = new BindableCollection<string>() {
            "101-Torbeno",
            "200-Beispiel"
        };
            Projects = projectList;

            var projectPhaseList = new BindableCollection<string>() {
            "A1-Allgemein",
            "S1-Sonder"
        };
            ProjectPhases = projectPhaseList;
        }
    }
}
