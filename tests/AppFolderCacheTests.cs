/*
 * Checks that AppFolderCache calls a loader only when it has no entry for that folder and key, and
 * otherwise returns the value it already holds. It also checks that each clear method drops only
 * the entries it targets: one kind for one folder, every kind for one folder, or one kind for
 * every folder. A counting loader shows each time a value is loaded again.
 */
using System.Data;
using Xunit;

namespace cz.belletix.ISRCorporateBase.Tests
{
    public class AppFolderCacheTests : HostTest
    {
        [Fact]
        public void FolderEntriesAreKeptUntilTheirFolderIsCleared()
        {
            long lFolder = NewId(), lOther = NewId();
            int lLoads = 0;
            // lLoads counts loader calls, and each table gets a new name, so a reload shows both
            // in the count and as a different instance.
            System.Func<DataTable> lLoad = () => { lLoads++; return new DataTable("steps" + lLoads); };

            DataTable lSteps = AppFolderCache.GetFolderSteps(lFolder, 5, false, lLoad);
            Assert.Same(lSteps, AppFolderCache.GetFolderSteps(lFolder, 5, false, lLoad));
            Assert.NotSame(lSteps, AppFolderCache.GetFolderSteps(lFolder, 6, false, lLoad));
            AppFolderCache.GetFolderSteps(lOther, 5, false, lLoad);
            // The three loads are the first call, the call with 6 and the call for the other
            // folder; the repeated call was answered from the cache.
            Assert.Equal(3, lLoads);
            Assert.Equal(42L, AppFolderCache.GetFolderDocumentId(lFolder, false, "C_OLI/001", () => 42L));

            AppFolderCache.ClearFolderSteps(lFolder);
            Assert.NotSame(lSteps, AppFolderCache.GetFolderSteps(lFolder, 5, false, lLoad));
            // ClearFolderSteps leaves the document id in the cache, so the loader returning 43 is
            // never called.
            Assert.Equal(42L, AppFolderCache.GetFolderDocumentId(lFolder, false, "C_OLI/001", () => 43L));

            AppFolderCache.ClearFolderCache(lFolder);
            Assert.Equal(43L, AppFolderCache.GetFolderDocumentId(lFolder, false, "C_OLI/001", () => 43L));
            // Clearing this folder's whole cache keeps the other folder's steps, so fetching them
            // again adds no load.
            int lOtherLoads = lLoads;
            AppFolderCache.GetFolderSteps(lOther, 5, false, lLoad);
            Assert.Equal(lOtherLoads, lLoads);
        }

        [Fact]
        public void EntriesOfOtherFoldersDocumentsAndProceduresAreKeptApart()
        {
            // Folder 1 with procedure 23 and folder 12 with procedure 3 write the same digits.
            long lFolder = NewId(), lOther = lFolder * 10 + 2, lDoc = NewId();
            System.Func<DataTable> lLoad = () => new DataTable();
            Assert.NotSame(AppFolderCache.GetFolderComments(lFolder, 23, "CZ", lLoad), AppFolderCache.GetFolderComments(lOther, 3, "CZ", lLoad));
            // A different document in the same folder, with the same third argument, gets its own
            // entry.
            Assert.NotSame(AppFolderCache.GetFolderDocumentStandpoints(lFolder, lDoc, 5, lLoad), AppFolderCache.GetFolderDocumentStandpoints(lFolder, lDoc + 1, 5, lLoad));
        }

        [Fact]
        public void FlagsAreClearedAloneOrForEveryFolder()
        {
            long lFolder = NewId(), lOther = NewId();
            Assert.True(AppFolderCache.IsFolderProcedureLargeCorporate(lFolder, () => true));
            // The cached true wins over the new loader's false.
            Assert.True(AppFolderCache.IsFolderProcedureLargeCorporate(lFolder, () => false));
            AppFolderCache.ClearFolderProcedureLargeCorporate(lFolder);
            Assert.False(AppFolderCache.IsFolderProcedureLargeCorporate(lFolder, () => false));

            Assert.True(AppFolderCache.CanFolderUpdateOnCurrencyRateChange(lFolder, () => true));
            Assert.True(AppFolderCache.CanFolderUpdateOnCurrencyRateChange(lOther, () => true));
            // Called without a folder, this clear drops the cached flag of both folders, so both
            // reload false.
            AppFolderCache.ClearFolderUpdateOnCurrencyRateChange();
            Assert.False(AppFolderCache.CanFolderUpdateOnCurrencyRateChange(lFolder, () => false));
            Assert.False(AppFolderCache.CanFolderUpdateOnCurrencyRateChange(lOther, () => false));
        }
    }
}
