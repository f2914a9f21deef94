using System;
using System.Collections.Generic;
using System.Linq;
using Cirrious.MvvmCross.ViewModels;
using PageFiles.Tree;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System.Windows;
using System.Windows.Input;
using System.Reactive;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Reactive.Threading.Tasks;
using System.IO;
using System.Globalization;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class FileTreeListItemViewModel : PropertyChangedBase, ISwitchableView
	{
		IFragmentNavigationService Navigation;

		AppContext Context;
		public Node Node;
		Tree3Info SnagTree;
		FileTreeListViewModel Parent;

		string _RowBackgroundColor;
		public string RowBackgroundColor
		{
			get { return _RowBackgroundColor; }

			set
			{
				_RowBackgroundColor = value;

				NotifyOfPropertyChange(() => this.RowBackgroundColor);

			}
		}

		int _ThumbImageSize = 40;

		public int ThumbImageSize
		{
			get { return _ThumbImageSize; }

			set
			{
				_ThumbImageSize = value;

				NotifyOfPropertyChange(() => this.ThumbImageSize);
				// The icon path depends on ThumbImageSize, so bindings to IconUri must refresh
				// too.
				NotifyOfPropertyChange(() => this.IconUri);



			}
		}

		int _ThumbContainerSize = 40;

		public int ThumbContainerSize
		{
			get { return _ThumbContainerSize; }

			set
			{
				_ThumbContainerSize = value;

				NotifyOfPropertyChange(() => this.ThumbContainerSize);

			}
		}

		Task<FileInfo> GetFileInfoAsync(string relativePath)
		{
			return Task.Run(() =>
			{
				return Context.CurrentSpace.GetFileInfoAsync(relativePath);
			});
		}


		private Task<bool> GetFileExistsAsync(string relativePath)
		{
			return Task.Run(() =>
			{
				return Context.CurrentSpace.ExistsAsync(relativePath);
			});
		}

		public string IconUri
		{
			get
			{
				string uri;

				if (Node is FileNode)
				{

					uri = "/Content/Icons/appbar.page.bold.png";

					uri = "/Content/Icons/appbar.page.bold.big.png";

					var fileNode = (FileNode)Node;

					ImageInfo img = new ImageInfo(false, fileNode.Id, ".png", ImageSize.Low);

					// Reading IconUri also sets ThumbContainerSize, so the container always
					// matches the current thumbnail size.
					ThumbContainerSize = ThumbImageSize;

					// Both .Result calls block the calling thread until the data source and
					// file-existence tasks finish. The bundled page icon stays in use unless a
					// display URI exists and the preview file for this thumbnail size is stored
					// locally.
					Uri displayUrl = Context.DataSource.GetDisplayFileUri(fileNode.Id, System.IO.Path.GetExtension(fileNode.Name)).Result;
					string imgPath = img.GetPreviewRelativePath(ThumbImageSize);

					if (displayUrl != null && GetFileExistsAsync(imgPath).Result)
					{
						uri = Context.CurrentSpace.GetLocalUri(imgPath).AbsolutePath;
					}

				}
				else
				{
					string color;

					if (Node.FolderType == (int)ItfPlanFolderType.PlanFolder)
					{
						color = "orange";
					}
					else if (Node.FolderType == (int)ItfPlanFolderType.TaskFolder)
					{
						color = "green";
					}
					else
					{
						color = "blue";
					}

					ThumbContainerSize = ThumbImageSize;
					uri = "/Content/Icons/appbar.folder." + color + ".png";
				}

				return uri;

			}
		}

		bool? _SyncIsChecked;
		public bool? SyncIsChecked
		{
			get { return _SyncIsChecked; }

			set
			{
				// The nullable state is stored before the Android flag is updated, so the null
				// value survives when the change comes from this setter.
				_SyncIsChecked = value;

				if (!_SyncBlock)
				{
					_SyncBlock = true;
					// A null (mixed) state counts as unchecked for the two-state Android checkbox.
					if (_SyncIsChecked.HasValue && _SyncIsChecked.Value == true)
					{
						SyncIsCheckedAndroid = true;
					}
					else
					{
						SyncIsCheckedAndroid = false;
					}
					_SyncBlock = false;
				}

				NotifyOfPropertyChange(() => this.SyncIsChecked);

			}
		}

		bool _SyncIsCheckedAndroid;
		public bool SyncIsCheckedAndroid
		{
			get { return _SyncIsCheckedAndroid; }

			set
			{
				_SyncIsCheckedAndroid = value;


				// _SyncBlock stops the SyncIsChecked setter from writing back into this property,
				// which would recurse without end.
				if (!_SyncBlock)
				{
					_SyncBlock = true;
					SyncIsChecked = _SyncIsCheckedAndroid;
					_SyncBlock = false;
				}


				NotifyOfPropertyChange(() => this.SyncIsCheckedAndroid);

			}
		}

		Visibility _SyncVisibility = Visibility.Collapsed;
		public Visibility SyncVisibility
		{
			get { return _SyncVisibility; }

			set
			{
				_SyncVisibility = value;

				// The status marker is shown only when the sync checkbox is hidden and the entry
				// is marked for sync. SyncIsCheckedAndroid must already be set before this setter
				// runs.
				if ((value == Visibility.Collapsed) && SyncIsCheckedAndroid)
				{
					SyncStatusVisibility = Visibility.Visible;
				}
				else
				{
					SyncStatusVisibility = Visibility.Collapsed;
				}

				NotifyOfPropertyChange(() => this.SyncVisibility);
				NotifyOfPropertyChange(() => this.Title);



			}
		}

		Visibility _SyncStatusVisibility;
		public Visibility SyncStatusVisibility
		{
			get { return _SyncStatusVisibility; }

			set
			{
				_SyncStatusVisibility = value;


				NotifyOfPropertyChange(() => this.SyncStatusVisibility);



			}
		}

		string _Title;
		public string Title
		{
			get
			{
				return _Title;
			}

			set
			{
				_Title = value;

				NotifyOfPropertyChange(() => this.Title);

			}
		}

		public static string ToScaledByteString(long source)
		{
			long kb = 1024;
			long mb = kb * kb;
			long gb = mb * kb;
			long tb = gb * kb;
			long pb = tb * kb;
			long eb = pb * kb;

			float tmp;
			string measure;

			// Each branch picks the largest unit not above the source, e.g. 5 * 1024 * 1024 + 1
			// falls in MB and prints "5.00 MB".
			if (source < kb)
			{
				tmp = 1;
				measure = " Bytes";
			}
			else if (source < mb)
			{
				tmp = kb;
				measure = " KB";
			}
			else if (source < gb)
			{
				tmp = mb;
				measure = " MB";
			}
			else if (source < tb)
			{
				tmp = gb;
				measure = " GB";
			}
			else if (source < pb)
			{
				tmp = tb;
				measure = " TB";
			}
			else if (source < eb)
			{
				tmp = pb;
				measure = " PB";
			}
			else
			{
				// Sources of 1 EB or more stay in EB; long.MaxValue is just under 8 EB, so the
				// value never reaches the next unit.
				tmp = eb;
				measure = " EB";
			}

			// The division is done in float because tmp is float, so 1536 gives "1.50 KB" rather
			// than a truncated "1 KB". The decimal separator follows the current culture.
			var result = (source / tmp).ToString("0.00", CultureInfo.CurrentCulture);

			return result + measure;
		}

		public string Size
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					if (!fileNode.Size.HasValue)
						return "";
					else
						return ToScaledByteString(fileNode.Size.Value);
				}
				else if (this.Node is DirectoryNode dirNode)
				{
					// The count of files found by TraverseFiles is worked out on every read.
					return dirNode.TraverseFiles().Count().ToString() + " Dateien";
				}
				else
					return "";
			}
		}

		public string Date
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					return fileNode.Date.ToShortDateString();
				}
				return "";
			}
		}

		public string Status
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					return fileNode.Status ?? "";
				}
				return "";
			}
		}

		public string StatusColor
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					return fileNode.StatusColor ?? "";
				}
				return "";
			}
		}

		public string Comment
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					return fileNode.Comment ?? "";
				}
				return "";
			}
		}

		public Visibility CommentVisibility
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					if (!string.IsNullOrWhiteSpace(Comment))
					{
						return Visibility.Visible;
					}
					else
					{
						return Visibility.Collapsed;
					}
				}
				return Visibility.Collapsed;
			}
		}

		public string FileExt
		{
			get
			{
				if (this.Node is FileNode fileNode)
				{
					if (!string.IsNullOrWhiteSpace(fileNode.FullName))
					{
						return System.IO.Path.GetExtension(fileNode.FullName).Replace(".", "").ToUpper();
					}
				}
				return "";
			}
		}

		public string SiteViewName { get; set; }

		public FileTreeListItemViewModel(AppContext context, IFragmentNavigationService navigation, Node node, bool? syncIsChecked, FileTreeListViewModel parent, HomePageInfo hpi, Tree3Info snagTree, RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel, TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel)
		{
			Context = context;
			Navigation = navigation;
			GetPickerViewModel = getPickerViewModel;
			GetMemberPickerViewModel = getMemberPickerViewModel;

			Node = node;
			Parent = parent;
			Title = node.Name;
			HPI = hpi;
			SnagTree = snagTree;

			// This runs before SyncVisibility is assigned, because that setter reads
			// SyncIsCheckedAndroid.
			this.SyncIsChecked = syncIsChecked;


			SiteViewName = "Default";

			if (context.State.FileTreeSiteViewName != null)
				SiteViewName = context.State.FileTreeSiteViewName;

			// Default is 40 px; "Large" gives 100 and "ExtraLarge" gives 215. Any other name keeps
			// 40.
			int thumbSize = 40;
			if (SiteViewName == "Large")
			{
				thumbSize = 100;
			}
			if (SiteViewName == "ExtraLarge")
			{
				thumbSize = 215;
			}
			this.ThumbImageSize = thumbSize;

			this.RowBackgroundColor = Context.PhoneBackgroundColor;

			// Reassigning the current value runs the setter, so SyncStatusVisibility is worked out
			// from the initial sync state.
			this.SyncVisibility = SyncVisibility;

		}


		HomePageInfo HPI;
		RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
		TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

		public void Browse()
		{
			Parent.SelectedItem = this;

			object viewModel;

			if (this.Node is DirectoryNode)
			{
				// switch to new directory
				viewModel = new FileTreeListViewModel(Context, Navigation,
					(DirectoryNode)Node, HPI, SnagTree, this.GetPickerViewModel, this.GetMemberPickerViewModel);
			}
			else
			{
				viewModel = new FileTreeImageViewModel(Context, Navigation,
					(FileNode)Node, HPI, SnagTree, this.GetPickerViewModel, this.GetMemberPickerViewModel);
			}

			this.Navigation.Go(viewModel);
		}

		/// <summary>
		/// async void: exceptions from the subscription store are not returned to the caller.
		/// </summary>
		public async void SyncTap(GestureEventArgs e)
		{
			e.Handled = true;

			var fss = Context.CurrentSpace.FileSubscriptions;

			// SyncTap reads SyncIsChecked after the tap has already toggled it, so true means a
			// subscription is added for this node.
			if (SyncIsChecked == true)
			{
				await fss.InsertAsync(new FileNodeSubscription(this.Node.RootFolderId, this.Node.FullName, false));
				await fss.PersistChangesAsync();
			}
			else
			{
				var folders = (await fss.GetAllAsync()).ToList();

				var foldersToDelete = new List<FileNodeSubscription>();

				// When unchecked, the subscription of this node and every one below it is removed.
				if (SyncIsChecked == false)
				{
					foldersToDelete.AddRange(folders.Where(s => s.RootFolderId == this.Node.RootFolderId && (s.Path == this.Node.FullName || s.Path.StartsWith(this.Node.FullName + "\\"))));
				}
				else
				{
					// A null (mixed) state removes only the exact subscription for this node.
					// SingleOrDefault throws if two entries match.
					var folder = folders.SingleOrDefault(s => s.RootFolderId == this.Node.RootFolderId && s.Path == this.Node.FullName);

					if (folder != null)
					{
						foldersToDelete.Add(folder);
					}
				}

				// Deletions are all applied before the single PersistChangesAsync.
				foreach (var folder in foldersToDelete)
				{
					await fss.DeleteAsync(folder);
				}

				await fss.PersistChangesAsync();
			}

		}

		public void SyncChanged(object e)
		{
		}

		public ICommand BrowseCommand
		{
			get
			{
				return new MvxCommand(() => { this.BrowseAndroid(); });
			}
		}

		void BrowseAndroid()
		{
			// In select mode a tap selects the row instead of navigating.
			if (!Parent.InSelectMode)
			{
				Browse();
			}
		}

		public ICommand SyncTapCommand
		{
			get
			{
				return new MvxCommand(() => { this.SyncTap(new GestureEventArgs()); });
			}
		}

		bool _SyncBlock = false;




		public bool IsForceSync
		{
			get
			{

				// This returns false when the directory forces sync, and true for files and for
				// directories that do not.
				if (this.Node is DirectoryNode dirNode && dirNode.ForceSync)
				{
					return false;
				}
				else
				{
					return true;
				}

			}
		}

	}
}
