/*
 * Builds a style collection whose rules come from the paired XAML, loaded once when the object is
 * constructed.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Jaldedor.Controls.Styles
{
    public class SpinnerStyles : Avalonia.Styling.Styles
    {
        public SpinnerStyles()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
