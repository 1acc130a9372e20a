/*
 * Defines three sort states; None has value 0, so an unset field reads as None.
 */
namespace Jaldedor.CustomControls
{
    public enum StateOfSort
    {
        None,
        Desc,
        Asc,
    }
}
