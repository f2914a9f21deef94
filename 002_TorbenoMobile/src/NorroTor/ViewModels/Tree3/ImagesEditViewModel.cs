/*
 * Builds one ImageEditViewModel per image field value of a snag or diary record, collects them in
 * the bindable Images list, and decides for each image whether it can be edited.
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
    public class ImagesEditViewModel : EditViewModelBase<IEnumerable<ImageInfo>>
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

        public ImagesEditViewModel(IFragmentNavigationService fragmentNavigation, IEnumerable<Tree3Value<ImageInfo>> imageValues, AppContext context,
            SnagRecord snag, bool isSnagUserRolle
            ) : base(null)
        {
            // A snag image is editable only when its field access is Editable and, for a user in
            // the snag-user role, the snag is not yet synced. For example, role true with Synced
            // true gives a read-only image, while role false gives an editable one regardless of
            // Synced.
            var res = imageValues.
                Select(ii => new ImageEditViewModel(fragmentNavigation, ii, context, snag.IsLocalOnly, ii.FieldInfo.Access == Torbeno.Tree3Info.Field.AccEnum.Editable && (!isSnagUserRolle || (isSnagUserRolle && (!snag.Synced)))));
                Images = new BindableCollection<ImageEditViewModel>(res);
        }

        public ImagesEditViewModel(IFragmentNavigationService fragmentNavigation, IEnumerable<Tree3Value<ImageInfo>> imageValues, AppContext context,
    DiaryRecord diaryRec
    ) : base(null)
        {
            // For diary records, field access alone decides editability; IsLocalOnly is passed
            // through from the record.
            var res = imageValues.
                Select(ii => new ImageEditViewModel(fragmentNavigation, ii, context, diaryRec.IsLocalOnly, ii.FieldInfo.Access == Torbeno.Tree3Info.Field.AccEnum.Editable));
            Images = new BindableCollection<ImageEditViewModel>(res);
        }
    }
}
