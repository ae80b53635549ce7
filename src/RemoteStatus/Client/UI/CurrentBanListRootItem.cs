/*
 * Wraps the ban list items as the Children of a single root object that can raise property change
 * notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Obvilin.RemoteStatus.Client.Annotations;

namespace Obvilin.RemoteStatus.Client.UI
{
    internal class CurrentBanListRootItem : INotifyPropertyChanged
    {
        public ObservableCollection<CurrentBanListItem> Children { get; set; } = new ObservableCollection<CurrentBanListItem>();

        public CurrentBanListRootItem(ObservableCollection<CurrentBanListItem> banListItems)
        {
            // Replaces the initializer's empty collection with the caller's instance, so both
            // sides share one collection.
            Children = banListItems;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
