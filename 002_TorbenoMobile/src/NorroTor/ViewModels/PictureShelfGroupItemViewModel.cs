/*
 * Holds the thumbnail data for one annotated picture in the shelf list and opens the slide view
 * for it when its command fires. The owner supplies the Navigate callback, which can be assigned
 * after construction.
 */
using System;
using System.Windows.Input;

using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfGroupItemViewModel : PropertyChangedBase, ISwitchableView
    {
        /// <summary>
        /// Public and settable because the home view model creates items with null here and assigns
        /// the real callback afterwards; OpenSlideView needs it to be set.
        /// </summary>
        public Action<AnnotatedPicture> Navigate;
        AnnotatedPicture Picture;
        Uri _ImageUri;

        public Uri ImageUri
        {
            get
            {
                return _ImageUri;
            }
            set
            {
                _ImageUri = value;
                NotifyOfPropertyChange(() => ImageUri);
            }
        }
        
        /// <summary>
        /// Used by the group view model to sort newest first; returns MinValue when no picture is
        /// held.
        /// </summary>
        public DateTime FirstAnnotatedTimestamp
        {
            get
            {
                return Picture == null ? DateTime.MinValue : Picture.FirstAnnotatedTimestamp;
            }
        }

        public string Freitext { get; set; }
        public string LiableContractor { get; set; }

        public String RoomId { get; set; }
        public string SiteViewName { get; set; }
        
        public PictureShelfGroupItemViewModel(
            AppContext context,
            Action<AnnotatedPicture> navigate, 
            AnnotatedPicture picture,
            ImageInfo ii,
            Mobile.NorroTor.ViewModels.Tree3.Pair<int?> SelectedLiableMemberId,
            Mobile.NorroTor.ViewModels.Tree3.RoomEditViewModel RoomPicker)
        {
            Navigate = navigate;
            this.Picture = picture;

            // Without ImageInfo the preview Uri stays null. With it, the preview path of size 215
            // is resolved in the current space.
            if (ii != null)
                this.ImageUri = context.CurrentSpace.GetLocalUri(ii.GetPreviewRelativePath(215));
            SiteViewName = "Default";
            Freitext = picture.Text;
            // Room and liable contractor text are copied once from the pickers, so later picker
            // changes do not update these properties.
            RoomId = RoomPicker.Value;
            LiableContractor = SelectedLiableMemberId.Title;
        }

        public void OpenSlideView()
        {
            Navigate(Picture);
        }
        public ICommand OpenSlideViewCommand
        {
            get
            {
                // A new MvxCommand wrapping OpenSlideView is built on every read.
                return new MvxCommand(this.OpenSlideView);
            }
        }
        
    }
}
