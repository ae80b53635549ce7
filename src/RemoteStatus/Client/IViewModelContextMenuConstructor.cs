using System;
using System.Windows.Controls;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// Builds the context menu for view models of one type.
    /// </summary>
    public interface IViewModelContextMenuConstructor
    {
        Type Type { get; }

        ContextMenu ConstructContextMenu(object o);
    }
}
