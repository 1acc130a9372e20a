/*
 * Button style collection whose rules are loaded from the paired XAML when the object is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Jaldedor.Views.Styles
{
    public class ButtonStyle : Avalonia.Styling.Styles
    {
        public ButtonStyle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
