/*
 * Checks ElyzaEventCollection.Sort by a key selector in both ListSortDirection values and with a
 * supplied comparer. The events are added out of order by both time and name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Elyza2013.Tests
{
    public class SortTests
    {
        [Fact]
        public void SortOrdersTheLogBothWaysAndWithAComparer()
        {
            ElyzaEventCollection events = new ElyzaEventCollection();
            events.Add(new ElyzaEvent { Name = "b", Occurred = new DateTime(2014, 5, 4, 10, 0, 0), State = "Signed In" });
            events.Add(new ElyzaEvent { Name = "c", Occurred = new DateTime(2014, 5, 4, 9, 0, 0), State = "Signed Out" });
            events.Add(new ElyzaEvent { Name = "a", Occurred = new DateTime(2014, 5, 4, 11, 0, 0), State = "Signed In" });

            // Ascending times 9:00, 10:00, 11:00 give names c, b, a.
            events.Sort(e => e.Occurred, ListSortDirection.Ascending);
            Assert.Equal(new[] { "c", "b", "a" }, events.Select(e => e.Name));

            events.Sort(e => e.Occurred, ListSortDirection.Descending);
            Assert.Equal(new[] { "a", "b", "c" }, events.Select(e => e.Name));

            // The comparer reverses ordinal order, so names sort descending: c, b, a.
            events.Sort(e => e.Name, Comparer<string>.Create((x, y) => string.CompareOrdinal(y, x)));
            Assert.Equal(new[] { "c", "b", "a" }, events.Select(e => e.Name));
        }
    }
}
