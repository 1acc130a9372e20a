/*
 * Common base for the view models, adding nothing to ReactiveUI's ReactiveObject.
 */
using ReactiveUI;

namespace Jaldedor.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
