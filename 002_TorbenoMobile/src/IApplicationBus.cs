/*
 * Coordinates jumps between FrameScreen types: JumpToAsync returns an awaitable SnagPinpointResult
 * for a TSource and TTarget pair, and IsSubscribedTo, NotifyOfResult and Cancel take the same
 * pair.
 */
using System;
using System.Threading.Tasks;
using Torbeno.Mobile.NorroTor;

namespace Torbeno.Mobile
{
    public interface IApplicationBus
    {
        void ActivateModule(Type type);
        Task<SnagPinpointResult> JumpToAsync<TSource, TTarget>()
            where TSource : FrameScreen
            where TTarget : FrameScreen;
        bool IsSubscribedTo<TSource, TTarget>()
            where TSource : FrameScreen
            where TTarget : FrameScreen;
        /// <summary>
        /// Unlike JumpToAsync and IsSubscribedTo, this method has no FrameScreen constraint on its
        /// type pair.
        /// </summary>
        void NotifyOfResult<TSource, TTarget>(SnagPinpointResult result);
        void Cancel<TSource, TTarget>();    // Can cancel a JumpToAsync
        SnagPinpointResult PointForNewSnag { get; set; }
    }
}
