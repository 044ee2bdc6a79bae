/*
 * A bindable list of user rows that can swap all its rows in one step.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Pelnelio.ViewModels
{
    public class UserListObservableCollection : ObservableCollection<UserListItem>
    {
        /// <summary>
        /// Replaces the rows with the given ones.
        /// </summary>
        public void UpdateItemsList(List<UserListItem> items)
        {
            // Changing the wrapped Items list directly skips the per-item add and remove events.
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            // One Reset event tells bound views to reload the whole list once instead of once per
            // row.
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}
