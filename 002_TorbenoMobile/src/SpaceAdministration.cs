using System;
using System.Linq;
using System.Threading.Tasks;
using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Removes, resets and checks the local project rooms (spaces) of the known logins. A space's
    /// data lives in its root folder; the folders with data from the server ("files",
    /// "filesDownload", "images/remote") may sit on the SD card, so they are deleted on their own
    /// before the root folder.
    /// </summary>
    public class SpaceAdministration : ISpaceAdministration
    {
        private static readonly string[] ServerDataFolders = { "files", "filesDownload", "images/remote" };

        private readonly AppContext Context;

        public SpaceAdministration(AppContext context)
        {
            Context = context;
        }

        /// <summary>
        /// The same rule AppState.DeleteCredentials enforces (the last project login stays), and
        /// the active login cannot be removed while it is in use.
        /// </summary>
        public string GetDeletionErrorMessageOrNull(ServerSettings settings)
        {
            if (Context.State.GetActualServerSettings().Count() <= 1)
            {
                return "Der einzige Projektzugang kann nicht entfernt werden.";
            }
            if (Context.State.ServerSettingsId == settings.Id)
            {
                return "Der aktive Projektzugang kann nicht entfernt werden. Bitte wählen Sie zuvor einen anderen Projektzugang aus.";
            }
            return null;
        }

        /// <summary>
        /// The login is removed first, so a refused removal leaves the local data untouched.
        /// </summary>
        public async Task DeleteAsync(ServerSettings settings)
        {
            await Context.State.DeleteCredentials(settings);
            await DeleteSpaceDataAsync(settings);
        }

        public Task DeleteFolderAsync(ServerSettings settings, string relativePath)
        {
            return GetSpace(settings).DeleteFolderAsync(relativePath);
        }

        /// <summary>
        /// Deletes all local data of the space, unsynchronised changes included; the login stays.
        /// </summary>
        public Task ResetAsync(ServerSettings settings)
        {
            return DeleteSpaceDataAsync(settings);
        }

        public Task CheckPreviewPicsAsync(ServerSettings settings, AppContext context)
        {
            var pds = context.GetDataSource(settings, RetrievalMode.Local);
            return pds.Space.CheckPreviewPicsAsync(pds);
        }

        public Space GetSpace(ServerSettings settings)
        {
            return new Space(Context.State, settings, Context.FileSystemFactory(), Context.Serializer);
        }

        /// <summary>
        /// Deletes the server data of every project room at the storage place the context's file
        /// system factory points to (the caller points it at the place being given up).
        /// </summary>
        public async Task ClearOldStoragePlaceAsync()
        {
            foreach (var settings in Context.State.GetActualServerSettings().ToList())
            {
                foreach (var folder in ServerDataFolders)
                {
                    await DeleteFolderAsync(settings, folder);
                }
            }
        }

        private async Task DeleteSpaceDataAsync(ServerSettings settings)
        {
            var space = GetSpace(settings);
            foreach (var folder in ServerDataFolders)
            {
                await space.DeleteFolderAsync(folder);
            }
            await space.DeleteFolderAsync("");
        }
    }
}
