/*
 * Card user control whose content is loaded from its paired XAML when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jaldedor.Views.Cards
{
    public class ResultItem : UserControl
    {
        public ResultItem()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
