/*
 * Builds views for view models by naming convention, and claims only ViewModelBase instances.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Jaldedor.ViewModels;

namespace Jaldedor
{
    /// <summary>
    /// Finds the view of a view model by name: Jaldedor.ViewModels.XViewModel shows
    /// Jaldedor.Views.XView.
    /// </summary>
    public class ViewLocator : IDataTemplate
    {
        public Control Build(object data)
        {
            // Replace changes every occurrence, so the namespace changes too:
            // Jaldedor.ViewModels.MainWindowViewModel gives Jaldedor.Views.MainWindowView.
            var name = data.GetType().FullName.Replace("ViewModel", "View");
            var type = Type.GetType(name);

            if (type != null)
            {
                return (Control)Activator.CreateInstance(type);
            }
            // When no type matches, the result is a text block with the name that was tried, not
            // an exception.
            return new TextBlock { Text = "Not Found: " + name };
        }

        public bool Match(object data)
        {
            return data is ViewModelBase;
        }
    }
}
