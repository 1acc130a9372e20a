/*
 * Main window that publishes itself through a static field, then drops its height to 600 if any
 * screen is shorter than it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Jaldedor.ViewModels;

namespace Jaldedor.Views
{
    public class MainWindow : Window
    {
        public static MainWindow Current;

        public MainWindow()
        {
            Current = this;
            InitializeComponent();

            // Runs after XAML sets Height; a window 800 tall with a 720-high screen becomes 600.
            foreach (Avalonia.Platform.Screen screen in Screens.All)
            {
                if (screen.Bounds.Height < this.Height)
                {
                    this.Height = 600;
                }
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
