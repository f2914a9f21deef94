/*
 * Collects host, project name, user name and password for a new project account, optionally
 * prefilled from a login query string, and saves it after checks. The constructor seeds Host from
 * saved office credentials, then lets a non-blank login string overwrite all four fields. Save
 * builds a ServerSettings through GetCurrentlyEnteredCredentials, rejects office credentials and
 * duplicates, and verifies the login with the server before storing it and opening the space
 * editor. Results are reported through Message and CheckErrorText, and the title properties supply
 * localized labels from three text variants passed to context.Tr.
 */
using System;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;


namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SettingsAddAccountViewModel : AccountViewModelBase
    {
        #region private
        /// <summary>
        /// Kept so the space editor opened after a successful save can receive the composed
        /// navigation service.
        /// </summary>
        private IComposedNavigationService ComposedNavigation;

        #endregion

        #region properties
        private string _Host;
        public string Host
        {
            get
            {
                return _Host;
            }
            set
            {
                _Host = value;
                // Each setter raises a change notification, so bound input fields update when the
                // constructor or GetCurrentlyEnteredCredentials writes the value in code.
                NotifyOfPropertyChange(() => Host);
            }
        }
        

        private string _ProjectName;
        public string ProjectName
        {
            get
            {
                return _ProjectName;
            }
            set
            {
                _ProjectName = value;
                NotifyOfPropertyChange(() => ProjectName);
            }
        }

        private string _UserName;
        public string UserName
        {
            get
            {
                return _UserName;
            }
            set
            {
                _UserName = value;
                NotifyOfPropertyChange(() => UserName);
            }
        }

        private string _Password;
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
                NotifyOfPropertyChange(() => Password);
            }
        }

        public string ServerTitle
        {
            get
            {
                // Every label in this class passes an empty first variant to Tr, so only the
                // second and third carry text.
                return context.Tr("", "Server", "Serveur");
            }
        }

        public string ProjectTitle
        {
            get
            {
                return context.Tr("", "Projekt", "Projet");
            }
        }

        public string UserTitle
        {
            get
            {
                return context.Tr("", "User", "Utilisateur");
            }
        }

        public string PasswordTitle
        {
            get
            {
                return context.Tr("", "Password", "Mot de passe");
            }
        }

        public string CheckTitle
        {
            get
            {
                return context.Tr("", "Überprüfen", "Vérifier");
            }
        }

        public string SaveTitle
        {
            get
            {
                return context.Tr("", "Speichern", "Sauver");
            }
        }

        public string UserHint
        {
            get
            {
                return context.Tr("", @"z.B. testarchitekt", @"par ex. testarchitekt");
            }
        }

        public string HostHint
        {
            get
            {
                return context.Tr("", @"z.B. buero.projectserver.example", @"par ex. buero.projectserver.example");
            }
        }

        #endregion properties

        #region construction

        //empty string, if no qr code string used
        public SettingsAddAccountViewModel(AppContext context, IFragmentNavigationService navigation, IComposedNavigationService composedNavigation, string loginString)
            : base(context, navigation)
        {
            ComposedNavigation = composedNavigation;

            // Host starts from the last saved office credentials, if any, so a new project on the
            // same server needs no retyping.
            var lastServerSettings = context.State.GetOfficeCredentials();

            if (lastServerSettings != null)
            {
                Host = lastServerSettings.Host;
            }

            // A non-blank login string overrides all four fields, including the Host taken from
            // the office credentials; an empty string, as the plain add button passes, keeps the
            // fields as they are.
            if (!String.IsNullOrWhiteSpace(loginString))
            {
                Torbeno.QueryStringParser qsp = new Torbeno.QueryStringParser(loginString);
                string host = qsp["server"];
                string wsname = qsp["workspace"];
                string user = qsp["userName"];
                string pass = qsp["password"];

                Host = host;
                ProjectName = wsname;
                UserName = user;
                Password = pass;
            }

            Title = "Projektzugang";
        }

        #endregion construction

        
        #region event handlers

        private void saveButton_Click(object sender, EventArgs e)
        {
            Save();
        }

        #endregion

        #region commands

        /// <summary>
        /// Runs as async void from the bound command, so nothing awaits it; outcomes appear only
        /// through Message, CheckErrorText and navigation.
        /// </summary>
        public async void Save()
        {
            ServerSettings cred = GetCurrentlyEnteredCredentials();

            if (!cred.AreDirectOfficeCredentials) //projektname is nicht office
            {

                //check if already exists
                if (Context.State.IsUniqueCredentials(cred))
                {
                    // Reached only for credentials that IsUniqueCredentials accepts; the server
                    // login is checked before anything is stored, so credentials that fail the
                    // check are not saved.
                    CheckLoginResult r = await context.CheckLoginAsync(cred);

                    if (r.Success)
                    {
                        CheckErrorText = "";
                        // SaveCredentials is awaited before the lookup below, which reads the
                        // saved entry back through ActualSavedCredentialsId and hands it to the
                        // space editor.
                        await Context.State.SaveCredentials(cred);
                        Message = "Zugangsdaten wurden gespeichert.";
                        // The add form is left via GoBack before gcn.Go opens the space editor.
                        gcn.GoBack();

                        ServerSettings sset = Context.State.GetCredentials(Context.State.ActualSavedCredentialsId);

                        gcn.Go(new SettingsSpaceEditViewModel(Context, ComposedNavigation, sset, gcn, "Zugangsdaten wurden gespeichert.", new SpaceAdministration(Context)));


                    }
                    else
                    {
                        Message = "";

                        // Message is cleared first and set only when the server was reached, so a
                        // reachable server with a failed login is told apart from an unreachable
                        // one.
                        if (r.ServerIsAccessible)
                        {
                            Message = "Der Server wurde gefunden.";
                        }

                        CheckErrorText = "Nicht gespeichert: " + r.ErrorMessage;

                    }
                }
                else
                {
                    Message = "";
                    // The doubled single quotes are literal in a regular string, so the project
                    // name appears between two pairs of apostrophes, as in ''Alpha''.
                    CheckErrorText = "Die Zugangsdaten wurden nicht gespeichert, da der Projektraum ''" + cred.ProjectName + "''" + " bereits angelegt wurde.";
                }
            }
            else
            {
                Message = "";
                CheckErrorText = "Projektname ''" + "Office" + "''" + " ist hier nicht erlaubt! " + "Falls Sie einen Bürozugang einrichten wollen, gehen Sie bitte zurück und wählen Sie im Menu den Punkt ''Bürozugang'' aus." ;
            }
        }

        #endregion commands

        protected override ServerSettings GetCurrentlyEnteredCredentials()
        {
            // Trimming writes back through the Host setter, so the field shows the trimmed text
            // too; for example " host.example " becomes "host.example".
            if(Host != null)
                Host = Host.Trim();

            // Null fields become empty strings, so callers get a ServerSettings with no null text
            // values.
            return new ServerSettings()
            {
                Host = Host ?? "",
                UserName = UserName ?? "",
                Password = Password ?? "",
                ProjectName = ProjectName ?? ""
            };
        }

        /// <summary>
        /// Each read creates a new MvxCommand; CheckCommand binds to the inherited Check,
        /// SaveCommand to Save above.
        /// </summary>
        public System.Windows.Input.ICommand CheckCommand
        {
            get
            {
                return new MvxCommand(Check);
            }
        }

        public System.Windows.Input.ICommand SaveCommand
        {
            get
            {
                return new MvxCommand(Save);
            }
        }
    }
}
