/*
 * Log card user control whose content is loaded from its paired XAML on construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jaldedor.Views.Cards
{
    public class LogItem : UserControl
    {
        public LogItem()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
