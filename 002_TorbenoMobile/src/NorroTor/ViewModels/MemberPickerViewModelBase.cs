/*
 * Base for screens that pick a member. It holds the user list, the currently chosen member id and
 * the callback that writes a new choice back.
 */
using Cirrious.MvvmCross.ViewModels;
using System;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class MemberPickerViewModelBase : FrameViewModelBase
	{
		protected UserInfo MemberInfo;
		protected int? MemberIdentifier;
		protected Action<int?> SetValue;

		BindableCollection<MemberSelectionListItemViewModel> _Members;
		public BindableCollection<MemberSelectionListItemViewModel> Members
		{
			get { return _Members; }
			set { _Members = value; NotifyOfPropertyChange(() => Members); }
		}

		public MemberPickerViewModelBase(
			AppContext context,
			IFragmentNavigationService navigation,
			UserInfo memberInfo, int? memberIdentifier, Action<int?> setValue, string title)
			: base(context, navigation)
		{

			MemberInfo = memberInfo;
			MemberIdentifier = memberIdentifier;
			SetValue = setValue;


		}

		public static bool IsValidUserInfo(UserInfo userInfo)
		{
			// True only for a non-null UserInfo whose Users array has at least one entry.
			return userInfo != null && userInfo.Users.Length > 0;
		}
	}
}
