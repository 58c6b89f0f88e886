/*
 * Caches per-folder lookups under string keys built from a fixed name prefix, the text "FolderId"
 * and the folder id, plus extra ids for some kinds. Each Get method builds its key and passes it
 * with a 15-minute span and the caller's acquire delegate to the inherited Get. Each Clear method
 * removes that kind's entries for a folder by exact key, by prefix or, in ClearFolderCache, by
 * substring. Clear methods are meant to be called after the underlying data changes, so the next
 * Get calls acquire again.
 */
using System;
using System.Data;
using System.Linq;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    /// Caching obsahu aplikace
    /// </summary>
    public class AppFolderCache : Utils.AppCache
    {
        #region Constants and Templates
        /// <summary>
        /// Every key is built through getKey, so each one holds "FolderId" followed by the folder
        /// id, which is the fragment ClearFolderCache searches for.
        /// </summary>
        private const string folderIdTemplate = "FolderId";

        private const string folderUpdateOnCurrencyRateChange = "FolderUpdateOnCurrencyRateChange";
        /// <summary>
        /// Example: getKey("folderAnalyses", 5) gives "folderAnalysesFolderId5"; methods with more
        /// parameters append them after this prefix.
        /// </summary>
        private static readonly Func<string, long, string> getKey = (key, folderId) => String.Format("{0}{1}{2}", key, folderIdTemplate, folderId);
        private const string folderIsProcedureLargeCorporate = "folderIsProcedureLargeCorporate";
        private const string folderSteps = "folderSteps";
        /// <summary>
        /// Three other prefixes begin with "folderDocument", but getKey puts "FolderId" right after
        /// it, so "folderDocumentFolderId5" is not a prefix of "folderDocumentStandpointsFolderId5"
        /// and ClearFolderDocuments leaves standpoint and US-doc entries alone.
        /// </summary>
        private const string folderDocument = "folderDocument";
        private const string folderDocumentStandpoints = "folderDocumentStandpoints";
        private const string folderDocumentReqStandpoints = "folderDocumentReqStandpoints";
        private const string folderPostponedStatesInfo = "folderPostponedStatesInfo";
        private const string folderDocumentUsDocs = "folderDocumentUsDocs";
        private const string folderAnalyses = "folderAnalyses";
        private const string folderComments = "folderComments";
        private const string folderGeneratedExports = "folderGeneratedExports";
        private const string folderIsMainApprovalProcedureApproved = "folderIsMainApprovalProcedureApproved";
        #endregion

        /// <summary>
        /// Removes entries of every kind for the folder at once, including the currency-rate and
        /// large-corporate flags, because the match looks for the "FolderId" plus id fragment
        /// anywhere in the key, not only at its start.
        /// </summary>
        public static void ClearFolderCache(long folderId)
        {
            ClearItems(key => key.Contains(String.Format("{0}{1}", folderIdTemplate, folderId)));
        }

        /// <summary>
        /// One flag per folder; acquire is handed to the inherited Get together with the key and
        /// the 15-minute span.
        /// </summary>
        public static bool CanFolderUpdateOnCurrencyRateChange(long folderId, Func<bool> acquire)
        {
            return Get(getKey(folderUpdateOnCurrencyRateChange, folderId), TimeSpan.FromMinutes(15), acquire);
        }

        /// <summary>
        /// Takes no folder id: it drops this flag for every folder, since all such keys start with
        /// the bare prefix.
        /// </summary>
        public static void ClearFolderUpdateOnCurrencyRateChange()
        {
            ClearItems(key => key.StartsWith(folderUpdateOnCurrencyRateChange));
        }

        public static bool IsFolderProcedureLargeCorporate(long folderId, Func<bool> acquire)
        {
            // The key has no suffix, so ClearFolderProcedureLargeCorporate can remove it by exact
            // key with Clear instead of a predicate.
            return Get(getKey(folderIsProcedureLargeCorporate, folderId), TimeSpan.FromMinutes(15), acquire);

        }
        public static void ClearFolderProcedureLargeCorporate(long folderId)
        {
            Clear(getKey(folderIsProcedureLargeCorporate, folderId));
        }

        /// <summary>
        /// The key appends the procedure id and the flag to the folder key, separated by underscores.
        /// Example: folder 5, procedure 12, true gives "folderStepsFolderId5_12_True".
        /// </summary>
        public static DataTable GetFolderSteps(long folderId, long idApprovalProcedure, bool includeObsolete, Func<DataTable> acquire)
        {
            string providedKey = String.Format("{0}_{1}_{2}", getKey(folderSteps, folderId), idApprovalProcedure, includeObsolete);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderSteps(long folderId)
        {
            // The prefix ends at the folder id, so entries for all procedure ids and both
            // includeObsolete values of the folder go together.
            ClearItems(key => key.StartsWith(getKey(folderSteps, folderId)));
        }

        public static long GetFolderDocumentId(long folderId, bool includeCanceled, string documentTypeCode, Func<long> acquire)
        {
            // Parts are joined without separators: folder 5, includeCanceled false and type code
            // "ABC" give "folderDocumentFolderId5FalseABC"; each combination of flag and type code
            // is its own entry.
            string providedKey = String.Format("{0}{1}{2}", getKey(folderDocument, folderId), includeCanceled, documentTypeCode);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderDocuments(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderDocument, folderId)));
        }

        /// <summary>
        /// The key includes folderDocumentId, so each document of the same folder and
        /// procedure has its own cached table.
        /// </summary>
        public static DataTable GetFolderDocumentStandpoints(long folderId, long folderDocumentId, long idApprovalProcedure, Func<DataTable> acquire)
        {
            string providedKey = String.Format("{0}_{1}_{2}", getKey(folderDocumentStandpoints, folderId), folderDocumentId, idApprovalProcedure);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderDocumentStandpoints(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderDocumentStandpoints, folderId)));
        }

        /// <summary>
        /// As with standpoints, folderDocumentId is part of the key.
        /// </summary>
        public static DataTable GetFolderDocumentReqStandpoints(long folderId, long folderDocumentId, long idApprovalProcedure, Func<DataTable> acquire)
        {
            string providedKey = String.Format("{0}_{1}_{2}", getKey(folderDocumentReqStandpoints, folderId), folderDocumentId, idApprovalProcedure);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderDocumentReqStandpoints(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderDocumentReqStandpoints, folderId)));
        }

        public static DataTable GetFolderPostponedStatesInfo(long folderId, long idApprovalProcedure, Func<DataTable> acquire)
        {
            // Folder 5 and procedure 12 give "folderPostponedStatesInfoFolderId5_12", one entry
            // per procedure.
            string providedKey = String.Format("{0}_{1}", getKey(folderPostponedStatesInfo, folderId), idApprovalProcedure);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderPostponedStatesInfo(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderPostponedStatesInfo, folderId)));
        }
        public static DataTable GetFolderDocumentUsDocs(long folderId, long folderDocumentId, long idApprovalProcedure, Func<DataTable> acquire)
        {
            // One entry per document and procedure of the folder, like the standpoint tables.
            string providedKey = String.Format("{0}_{1}_{2}", getKey(folderDocumentUsDocs, folderId), folderDocumentId, idApprovalProcedure);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderDocumentUsDocs(long folderId, long folderDocumentId)
        {
            // The trailing underscore ends the prefix right after the document id, so clearing
            // document 1 of folder 5 removes "…FolderId5_1_12" for every procedure but not
            // "…FolderId5_12_3", which belongs to document 12.
            string cacheKey = String.Format("{0}_{1}_", getKey(folderDocumentUsDocs, folderId), folderDocumentId);
            ClearItems(key => key.StartsWith(cacheKey));
        }

        public static DataTable GetFolderAnalyses(long folderId, long idApprovalProcedure, Func<DataTable> acquire)
        {
            string providedKey = String.Format("{0}_{1}", getKey(folderAnalyses, folderId), idApprovalProcedure);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderAnalyses(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderAnalyses, folderId)));
        }

        public static DataTable GetFolderComments(long folderId, long idApprovalProcedure, string codeLanguage, Func<DataTable> acquire)
        {
            // The language code is part of the key, so each language gets its own table;
            // ClearFolderComments drops every language and procedure of the folder.
            string providedKey = String.Format("{0}_{1}_{2}", getKey(folderComments, folderId), idApprovalProcedure, codeLanguage);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderComments(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderComments, folderId)));
        }

        public static DataTable GetFolderGeneratedExports(long folderId, long idApprovalProcedure, int idUser, Func<DataTable> acquire)
        {
            // The user id is the last key part, so folder 5, procedure 12 and user 7 give
            // "folderGeneratedExportsFolderId5_12_7" and each user has a separate table.
            string providedKey = String.Format("{0}_{1}_{2}", getKey(folderGeneratedExports, folderId), idApprovalProcedure, idUser);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearFolderGeneratedExports(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderGeneratedExports, folderId)));
        }
        public static bool IsMainApprovalProcedureApproved(long folderId, long idApprovalProcedure, Func<bool> acquire)
        {
            // Cached per procedure; ClearIsMainApprovalProcedureApproved removes all procedures of
            // the folder.
            string providedKey = String.Format("{0}_{1}", getKey(folderIsMainApprovalProcedureApproved, folderId), idApprovalProcedure);
            return Get(providedKey, TimeSpan.FromMinutes(15), acquire);
        }
        public static void ClearIsMainApprovalProcedureApproved(long folderId)
        {
            ClearItems(key => key.StartsWith(getKey(folderIsMainApprovalProcedureApproved, folderId)));
        }
    }
}
