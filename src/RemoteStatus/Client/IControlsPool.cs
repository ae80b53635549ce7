/*
 * A generic interface limited to UIElement types; it declares no members.
 */
using System.Windows;

namespace Obvilin.RemoteStatus.Client
{
    public interface IControlsPool<T> where T : UIElement
    {
    }
}
