/*
 * Keeps events with a name, time and state in an observable collection that can be sorted in
 * place. Both Sort overloads order the items with LINQ and pass the result to ApplySort, which
 * moves items one at a time so bound views see moves rather than a reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Elyza2013
{
    public class ElyzaEvent
    {
        public string Name { get; set; }
        public DateTime Occurred { get; set; }
        public string State { get; set; }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class ElyzaEventCollection : ObservableCollection<ElyzaEvent>
    {
        public void Sort<TKey>(Func<ElyzaEvent, TKey> keySelector, ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    {
                        ApplySort(Items.OrderBy(keySelector));
                        break;
                    }
                case ListSortDirection.Descending:
                    {
                        ApplySort(Items.OrderByDescending(keySelector));
                        break;
                    }
            }
        }

        public void Sort<TKey>(Func<ElyzaEvent, TKey> keySelector, IComparer<TKey> comparer)
        {
            ApplySort(Items.OrderBy(keySelector, comparer));
        }

        private void ApplySort(IEnumerable<ElyzaEvent> sortedItems)
        {
            // The snapshot is needed because the lazy query reads Items, which each Move changes.
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                // Placing items in sorted order settles each earlier slot: [C,A,B] moves A from 1
                // to 0, giving [A,C,B], then B from 2 to 1, and C stays.
                Move(IndexOf(item), sortedItemsList.IndexOf(item));
            }
        }
    }
}
