/*
 * Builds the image edit models for a snag's feedback images, using the same editability rule as
 * the plain snag image list plus an assignment check.
 */
using Android.Provider;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.ViewModels;
using NLog;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    public class ImagesFeedbackEditViewModel : EditViewModelBase<IEnumerable<ImageInfo>>
    {
        private BindableCollection<ImageEditViewModel> _Images;
        public BindableCollection<ImageEditViewModel> Images
        {
            get { return _Images; }
            set
            {
                _Images = value;
                NotifyOfPropertyChange(() => Images);
            }
        }

        public ImagesFeedbackEditViewModel(IFragmentNavigationService fragmentNavigation, IEnumerable<Tree3Value<ImageInfo>> imageValues, AppContext context,
            SnagRecord snag, bool isSnagUserRolle,
            bool isAssignedToSelf
            ) : base(null)
        {
            // The extra term makes a field flagged IsReadOnlyWhenNotAssignedToSelf editable only
            // when isAssignedToSelf is true; unflagged fields ignore assignment. For example, an
            // Editable flagged field on an unsynced snag that is not assigned to self is
            // read-only.
            var res = imageValues.
                Select(ii => new ImageEditViewModel(fragmentNavigation, ii, context, snag.IsLocalOnly, ii.FieldInfo.Access == Torbeno.Tree3Info.Field.AccEnum.Editable && (!isSnagUserRolle || (isSnagUserRolle && (!snag.Synced))) && ( ii.FieldInfo.IsReadOnlyWhenNotAssignedToSelf ? isAssignedToSelf: true )));
                Images = new BindableCollection<ImageEditViewModel>(res);
        }
    }
}
