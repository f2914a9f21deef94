using System.Collections.Generic;

namespace Torbeno.Mobile
{
    /// <summary>
    /// The photos of the photo shelf in the order they are shown.
    /// </summary>
    public class AnnotatedPictures : List<AnnotatedPicture>
    {
        public AnnotatedPictures(IEnumerable<AnnotatedPicture> pictures)
            : base(pictures)
        {
        }
    }
}
