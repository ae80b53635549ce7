// Stands in for Actipro's WPF controls, written from this project's calls: the shared controls
// (HorizontalListBox, AnimatedExpander, PopupButton) as plain WPF controls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ActiproSoftware.Windows.Controls
{
    /// <summary>A list box that lays its items out in a row.</summary>
    public class HorizontalListBox : ListBox
    {
        public HorizontalListBox()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }

    /// <summary>An expander (shown without animation).</summary>
    public class AnimatedExpander : Expander
    {
    }

    public enum PopupButtonDisplayMode
    {
        /// <summary>The whole button opens the popup menu.</summary>
        ButtonOnly
    }

    /// <summary>Routed event data that a handler can cancel.</summary>
    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public CancelRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }

        public bool Cancel { get; set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((EventHandler<CancelRoutedEventArgs>)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// A button that on click raises PopupOpening, where handlers may set PopupMenu or cancel, and
    /// then opens PopupMenu below itself.
    /// </summary>
    public class PopupButton : Button
    {
        public static readonly RoutedEvent PopupOpeningEvent = EventManager.RegisterRoutedEvent(
            "PopupOpening", RoutingStrategy.Bubble, typeof(EventHandler<CancelRoutedEventArgs>), typeof(PopupButton));

        public event EventHandler<CancelRoutedEventArgs> PopupOpening
        {
            add { AddHandler(PopupOpeningEvent, value); }
            remove { RemoveHandler(PopupOpeningEvent, value); }
        }

        public PopupButtonDisplayMode DisplayMode { get; set; }

        public ContextMenu PopupMenu { get; set; }

        /// <summary>The data the popup menu is about: the button's own DataContext.</summary>
        public object PopupMenuDataContext
        {
            get { return DataContext; }
        }

        protected override void OnClick()
        {
            base.OnClick();

            var args = new CancelRoutedEventArgs(PopupOpeningEvent, this);
            RaiseEvent(args);

            var menu = PopupMenu;
            if (args.Cancel || menu == null)
                return;

            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
