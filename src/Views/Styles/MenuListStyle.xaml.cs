/*
 * Menu list style collection whose rules come from the paired XAML, loaded once when the object is
 * constructed.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Jaldedor.Views.Styles
{
    public class MenuListStyle : Avalonia.Styling.Styles
    {
        public MenuListStyle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
