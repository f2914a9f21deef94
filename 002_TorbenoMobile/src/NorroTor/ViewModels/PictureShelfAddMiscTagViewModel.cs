/*
 * Screen for entering one free-text photo tag. Add passes the text bound to NewMiscTagValue to the
 * caller's callback and then navigates back.
 */
using System;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfAddMiscTagViewModel : FrameViewModelBase
    {
        private readonly PictureShelfState ShelfState;

        private readonly Action<string> onNewTag;

        private string _NewMiscTagValue;
        public string NewMiscTagValue
        {
            get { return _NewMiscTagValue; }
            set
            {
                _NewMiscTagValue = value;
                this.NotifyOfPropertyChange(() => this.NewMiscTagValue);    
            }
        }

        public PictureShelfAddMiscTagViewModel(AppContext context, IFragmentNavigationService navigation, PictureShelfState shelfState, Action<string> onNewTag) : base(context, navigation)
        {
            // A null callback is rejected at construction, so Add can call it without checking.
            if (onNewTag is null)
            {
                throw new ArgumentNullException(nameof(onNewTag));
            }

            this.ShelfState = shelfState;
            this.onNewTag = onNewTag;

            this.Title = context.Tr("Photos", "Fotos", "Photos");
            
        }

        /// <summary>
        /// The callback runs before navigating back and gets the text exactly as entered, which may
        /// be null or empty.
        /// </summary>
        public void Add()
        {
            this.onNewTag(NewMiscTagValue);
            gcn.GoBack();
        }

        public ICommand AddCommand
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(this.Add);
            }
        }
    }
}
