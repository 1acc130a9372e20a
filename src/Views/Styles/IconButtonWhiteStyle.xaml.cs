/*
 * White icon button style collection; its rules are read from the paired XAML when the object is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Jaldedor.Views.Styles
{
    public class IconButtonWhiteStyle : Avalonia.Styling.Styles
    {
        public IconButtonWhiteStyle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

    }
}
