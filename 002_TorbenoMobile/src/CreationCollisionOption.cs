/*
 * Lists four options with explicit values 0 to 3, so their numbers stay fixed even if members are
 * reordered.
 */
namespace Torbeno.Mobile
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3
    }
}
