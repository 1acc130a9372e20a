/*
 * Icon button style collection; its rules are read from the paired XAML file when the object is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Jaldedor.Views.Styles
{
    public class IconButtonStyle : Avalonia.Styling.Styles
    {
        public IconButtonStyle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

    }
}
