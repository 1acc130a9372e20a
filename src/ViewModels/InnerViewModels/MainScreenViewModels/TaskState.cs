/*
 * Defines six task states; Preparing has value 0, so it is the default.
 */
namespace Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels
{
    public enum TaskState
    {
        Preparing,
        Queued,
        Scanning,
        Completed,
        Failed,
        NeverScan
    }
}
