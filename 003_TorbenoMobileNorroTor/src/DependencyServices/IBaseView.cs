namespace Torbeno.Mobile.NorroTor.DependencyServices
{
    /// <summary>
    /// Marks an activity that shows a screen view model of type TViewModel.
    /// </summary>
    public interface IBaseView<TViewModel>
    {
    }
}
