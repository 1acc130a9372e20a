/*
 * Toggle switch style collection whose rules come from the paired XAML, loaded once when the
 * object is constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Jaldedor.Views.Styles
{
    public class ToggleSwitchStyle : Avalonia.Styling.Styles
    {
        public ToggleSwitchStyle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

    }
}
