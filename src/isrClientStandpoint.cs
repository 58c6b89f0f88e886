/*
 * Handles a client standpoint document: whether the client agrees and, if not, a reason id taken
 * from a language-specific list. Both values are kept as document properties, read only after the
 * base document loads and saved after the base document is saved. Static helpers fetch the
 * currently valid reasons and the text of a single reason in a given language.
 */
using System;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    public class isrClientStandpoint : isrDocument
    {
        object mClientAgreement = null;

        /// <summary>
        /// An unset agreement reads as the text "NULL", not as a null reference.
        /// </summary>
        public string ClientAgreement { get { return mClientAgreement == null ? "NULL" : mClientAgreement.ToString(); } set { mClientAgreement = value; } }

        object mIdDisagreementReason = null;

        /// <summary>
        /// An unset reason reads as long.MinValue.
        /// </summary>
        public long IdDisagreementReason { get { return mIdDisagreementReason == null ? long.MinValue : Convert.ToInt64(mIdDisagreementReason); } set { mIdDisagreementReason = value; } }

        public isrClientStandpoint(DBLib aDB) : base(aDB) { }

        public isrClientStandpoint(DBLib aDB, long aID) : base(aDB, aID) { }

        public override bool Load(long aId)
        {
            // If the base load fails, neither property is read.
            if (!base.Load(aId))
                return false;

            mClientAgreement = GetMyProperty("CLIENTAGR", PROPERTYVALUETYPE_BOOLCHAR);
            mIdDisagreementReason = GetMyProperty("DISAGRREAS", PROPERTYVALUETYPE_LONG);

            return true;
        }


        public override long Save(long aIdUser, string aUser)
        {
            // Saves the base document first, then both properties, and returns the id from the
            // base save.
            long newId = base.Save("INPROCESS", aIdUser, aUser);
            SaveProperty("CLIENTAGR", mClientAgreement, PROPERTYVALUETYPE_BOOLCHAR);
            SaveProperty("DISAGRREAS", mIdDisagreementReason, PROPERTYVALUETYPE_LONG);
            return newId;
        }

        public static DataTable GetDisagreeReasons(DBLib aDb, string aCodeLanguage)
        {
            DataTable table = new DataTable();

            // Takes list group 1024 entries and their texts in the requested language, keeping
            // only those valid at the current time, ordered by list id.
            string sql = "SELECT L.IDLIST, T.VALUE " +
                "FROM RM_LIST L " +
                "JOIN RM_LANGUAGETEXT T ON (T.ID0 = L.IDLIST AND T.OBJECTTYPE = 'LIST' AND @NOW BETWEEN T.VALIDFROM AND T.VALIDTO AND T.CODELANGUAGE = @CL) " +
                "WHERE L.IDLISTGROUP = 1024 AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO " +
                "ORDER BY L.IDLIST";

            ParameterCollection myParameters = new ParameterCollection(aDb);
            myParameters.AddString("CL", aCodeLanguage);
            myParameters.AddDateTime("NOW", DateTime.Now);

            aDb.FillDataTable(table, sql, myParameters);


            return table;
        }

        public static string GetDisagreeReasonText(DBLib aDb, long aIdReason, string aCodeLanguage)
        {
            // Looks up the reason's text as a language text of object type LIST.
            return isrList.GetLanguageText(aDb, "LIST", aIdReason, aCodeLanguage);
        }
    }
}
