/*
 * Secondary top-level window whose content is loaded from its paired XAML when constructed.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace Jaldedor.Views
{
    public class StackContainer : Window
    {
        public StackContainer()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
