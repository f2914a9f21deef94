/*
 * Declares capture actions: camera or library picture, AddMiscTag, image removal and reset.
 */
namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public interface ICaptureViewModel
    {
        void TakePictureFromCamera();
        void TakePictureFromLibrary();
        void AddMiscTag();
        void RemoveImage();
        void Reset();
    }
}
