/*
 * Check box style collection; its rules are read from the paired XAML file when the object is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Jaldedor.Views.Styles
{
    public class CheckBoxStyle : Avalonia.Styling.Styles
    {
        public CheckBoxStyle()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

    }
}
