/*
 * Dashboard view: a user control that builds its whole layout by loading its paired XAML file in
 * its constructor.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ReactiveUI;
using Jaldedor.ViewModels;

namespace Jaldedor.Views
{
    public class Dashboard : UserControl
    {
        public Dashboard()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
