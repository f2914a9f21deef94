/*
 * Administers stored spaces per ServerSettings: a deletion error message, deletion, folder
 * deletion, reset, preview picture checks and Space lookup; only CheckPreviewPicsAsync also needs
 * an AppContext.
 */
using PageFiles;
using System;
using Torbeno.Mobile.Data;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public interface ISpaceAdministration
    {
        String GetDeletionErrorMessageOrNull(ServerSettings settings);

        Task DeleteAsync(ServerSettings settings);
        Task DeleteFolderAsync(ServerSettings settings, string relativePath);
        Task ResetAsync(ServerSettings settings);
        Task CheckPreviewPicsAsync(ServerSettings settings, AppContext context);
        Space GetSpace(ServerSettings settings);
    }
}
