/*
 * Wraps a titled set of shelf thumbnails, stored newest first by FirstAnnotatedTimestamp; items
 * holding no picture report DateTime.MinValue and therefore sort last.
 */
using System.Collections.Generic;
using System.Linq;

using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfGroupViewModel : PropertyChangedBase
    {
        public BindableCollection<PictureShelfGroupItemViewModel> Items { get; set; } 

        public string Title { get; set; }

        public PictureShelfGroupViewModel(string title, ICollection<PictureShelfGroupItemViewModel> images)
        {
            Title = title;
            Items = new BindableCollection<PictureShelfGroupItemViewModel>(
                images.OrderByDescending(i=> i.FirstAnnotatedTimestamp)
            );
        }
        
    }

}
