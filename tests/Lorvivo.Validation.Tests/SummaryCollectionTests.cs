/*
 * Exercises SummaryCollection filters on three rule ids, two with the entity Student and one with
 * Header. The tests add include or exclude filters by id, entity, or entity and field, and check
 * the rows left, the filter label, and the effect of reset and clear.
 */
using System.Linq;
using Lorvivo.Validation.Common;
using Lorvivo.Validation.Kit;
using Xunit;

namespace Lorvivo.Validation.Tests
{
    public class SummaryCollectionTests
    {
        private static SummaryCollection Collection()
        {
            var collection = new SummaryCollection();
            foreach (var id in new[] { "R.2526.Student.SID.01", "R.2526.Student.ENTRYDTE.01", "R.2526.Header.UKPRN.01" })
            {
                collection.SummaryIssues.Add(new SummaryIssueDto { Id = id });
            }
            return collection;
        }

        [Fact]
        public void IncludeAndExcludeFiltersCombineAndReset()
        {
            var collection = Collection();
            // ResetFilter on an unfiltered collection leaves all 3 rows.
            collection.ResetFilter();
            Assert.Equal(3, collection.Count);

            collection.AddFilterWithEntity("R.2526.Student.SID.01", SummaryCollection.IncludeFilterType);
            // The include keeps the two Student rows, and the exclude by id then removes SID,
            // leaving ENTRYDTE. The label lists hidden ids before shown entities.
            collection.AddFilterWithId("R.2526.Student.SID.01", SummaryCollection.ExcludeFilterType);

            Assert.Equal(new[] { "R.2526.Student.ENTRYDTE.01" }, collection.SummaryIssues.Select(i => i.Id));
            Assert.Equal("Hiding: R.2526.Student.SID.01 Showing: Student", collection.FilterLabel);

            collection.ResetFilter();
            Assert.False(collection.IsFiltered);
            Assert.Equal(3, collection.Count);
        }

        [Fact]
        public void AnIncludeFilterReplacesEarlierFilters()
        {
            var collection = Collection();

            // Excluding by entity and field removes only the SID row, leaving 2.
            collection.AddFilterWithEntityField("R.2526.Student.SID.01", SummaryCollection.ExcludeFilterType);
            Assert.Equal(2, collection.Count);

            // An include drops the earlier exclude, so only the Header row shows and the label has
            // no Hiding part.
            collection.AddFilterWithEntity("R.2526.Header.UKPRN.01", SummaryCollection.IncludeFilterType);
            Assert.Equal(new[] { "R.2526.Header.UKPRN.01" }, collection.SummaryIssues.Select(i => i.Id));
            Assert.Equal("Showing: Header", collection.FilterLabel);
        }

        [Fact]
        public void AfterClearFiltersAndResetActOnTheNewRowsOnly()
        {
            var collection = Collection();
            collection.AddFilterWithEntity("R.2526.Student.SID.01", SummaryCollection.ExcludeFilterType);

            // Clear removes the rows and the filter together, so the later reset restores only the
            // two rows added after it.
            collection.Clear();
            Assert.False(collection.IsFiltered);
            foreach (var id in new[] { "R.2627.Course.Code.01", "R.2627.Learner.Sex.01" })
            {
                collection.SummaryIssues.Add(new SummaryIssueDto { Id = id });
            }

            collection.AddFilterWithEntity("R.2627.Course.Code.01", SummaryCollection.IncludeFilterType);
            Assert.Equal(new[] { "R.2627.Course.Code.01" }, collection.SummaryIssues.Select(i => i.Id));

            collection.ResetFilter();
            Assert.Equal(new[] { "R.2627.Course.Code.01", "R.2627.Learner.Sex.01" }, collection.SummaryIssues.Select(i => i.Id));
        }
    }
}
