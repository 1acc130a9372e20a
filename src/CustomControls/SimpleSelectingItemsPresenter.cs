/*
 * Extends the stock items presenter with a selected index and fixed logical-scroll sizes that
 * bindings and styles can read; nothing in this class acts on selection or scrolling itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Input.Platform;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Data;
using Avalonia.Controls.Generators;
using Avalonia.Utilities;

namespace Jaldedor.CustomControls
{
    public class SimpleSelectingItemsPresenter : ItemsPresenter
    {
        /// <summary>
        /// Reuses the selecting control's SelectedIndex property key, so both types share one
        /// property and the accessors route through the field below.
        /// </summary>
        public static readonly DirectProperty<SimpleSelectingItemsPresenter, int> SelectedIndexProperty =
            SelectingItemsControl.SelectedIndexProperty.AddOwner<SimpleSelectingItemsPresenter>(
                o => o.SelectedIndex,
                (o, v) => o.SelectedIndex = v);

        private bool _isLogicalScrolling;

        private int _selectedIndex;

        public bool IsLogicalScrollEnabled => _isLogicalScrolling;

        /// <summary>
        /// Fixed step sizes: a line step moves one unit each way, and a page step moves one unit
        /// across and two down.
        /// </summary>
        public Size ScrollSize => new Size(1, 1);

        public Size PageScrollSize => new Size(1, 2);

        /// <summary>
        /// Registered with a getter only, so bindings can observe this value but cannot set it.
        /// </summary>
        public static readonly DirectProperty<SimpleSelectingItemsPresenter, bool> IsLogicalScrollEnabledProperty =
            AvaloniaProperty.RegisterDirect<SimpleSelectingItemsPresenter, bool>(
                nameof(IsLogicalScrollEnabled),
                o => o.IsLogicalScrollEnabled);

        public int SelectedIndex
        {
            get => _selectedIndex;
            // SetAndRaise stores the value and raises a change notification only when it differs,
            // so setting 3 twice notifies once.
            set => SetAndRaise(SelectedIndexProperty, ref _selectedIndex, value);
        }
    }
}
