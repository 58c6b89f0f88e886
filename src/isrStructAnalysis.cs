using System;
using System.Text;
using cz.belletix.db;
using System.Data;
using System.Collections;

namespace cz.belletix.ISRCorporateBase
{

    /// <summary>
    /// Třída mající za úkol sdružit veškeré metody tykající se strukturované analýzy (RFC)
    /// </summary>
    public class isrStructAnalysis
    {
        #region Atributy a konstanty
        /// <summary>
        /// Raw RTF fragments. Verbatim literals keep every backslash as written.
        /// </summary>
        const string sRemoveFrom = @"\pard";
        const string sAdd102Start = @"\pard\plain \ltrpar\s39\qj \li0\ri0\widctlpar\wrapdefault\aspalpha\aspnum\faauto\adjustright\rin0\lin0\itap0 \rtlch\fcs1 \ab\af0\afs20\alang1025 \ltrch\fcs0 \fs20\lang2057\langfe1033\cgrid\langnp2057\langfenp1033 {\rtlch\fcs1 \af0 \ltrch\fcs0 \lang1033\langfe1033\langnp1033\insrsid2510843 \par ";
        const string sAdd103Start = @"\pard\plain \ltrpar\ql \li0\ri0\widctlpar\wrapdefault\aspalpha\aspnum\faauto\adjustright\rin0\lin0\itap0\pararsid2775921 \rtlch\fcs1 \af0\afs24\alang1025 \ltrch\fcs0 \fs24\lang1051\langfe1033\cgrid\langnp1051\langfenp1033 {\rtlch\fcs1 \af0 \ltrch\fcs0 \insrsid2775921 ";
        const string sAdd104Start = @"\pard \ltrpar\ql \li0\ri0\widctlpar\wrapdefault\aspalpha\aspnum\faauto\adjustright\rin0\lin0\itap0 {\rtlch\fcs1 \af0 \ltrch\fcs0 \lang1033\langfe1033\langnp1033\insrsid2510843 \par }{\rtlch\fcs1 \af0\afs40 \ltrch\fcs0 \b\fs40\cf2\lang1033\langfe1033\langnp1033\insrsid2510843\charrsid2775921 \par }{\rtlch\fcs1 \af0 \ltrch\fcs0 \lang1033\langfe1033\langnp1033\insrsid2510843 ";
        const string sAdd104End = @"\par }";
        const string sAdd105Start = @"\pard \ltrpar\s16\qc \li0\ri0\widctlpar\tx720\tx1440\wrapdefault\aspalpha\aspnum\faauto\adjustright\rin0\lin0\itap0 {\rtlch\fcs1 \af1 \ltrch\fcs0 \insrsid2510843 ";
        /// <summary>
        /// Oddělovač mezi přílohou a dalším textem
        /// </summary>
        const string sTaCtableSeparator = @"\pard\plain \ltrpar\s15\ql \fi-390\li390\ri0\widctlpar\wrapdefault\aspalpha\aspnum\faauto\adjustright\rin0\lin390\itap0\pararsid16320149 \rtlch\fcs1 \ab\af1\afs24\alang1025 \ltrch\fcs0 \b\f38\fs22\lang1033\langfe1033\cgrid\langnp1033\langfenp1033 {\rtlch\fcs1 \af1 \ltrch\fcs0 \insrsid16320149 \par \ltrrow}";
        /// <summary>
        /// Konec textu v oblasti management
        /// </summary>
        const string sManagementEnd = @"\par }\pard \ltrpar\s1\qj \li180\ri0\keepn\widctlpar\wrapdefault\aspalpha\aspnum\faauto\outlinelevel0\adjustright\rin0\lin180\itap0 {\rtlch\fcs1 \af1 \ltrch\fcs0 \cf1\lang1033\langfe1033\langnp1033\insrsid2510843 \par }";
        #endregion

        #region Rutiny pro podporu algoritmu generování RTF propadu analýzy z dokumentu RFC

        public static long GetMainAnalysisIdUsDoc(DBLib aDb, Object aIdDocument)
        {
            // BETWEEN includes both ends, so a row is current at its VALIDFROM and at its VALIDTO.
            string query = @"SELECT IDUSDOC 
                                FROM ID_ANAMAINUSDOC 
                                WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("IDDOC", aIdDocument);
            param.AddDateTime("NOW", DateTime.Now);
            return aDb.GetLongResult(query, param);
        }

        //Uloží do db evidenci hlavní analýzy na dokument
        public static void SetMainAnalysis(DBLib aDb, Object aIdDocument, Object aIdUSDoc, string aUser)
        {
            // The current record is closed first, so at most one record per document is valid from
            // now on.
            ClearMainAnalysis(aDb, aIdDocument, aUser);

            string query = "INSERT INTO ID_ANAMAINUSDOC (IDANAMAINUSDOC, IDDOCUMENT, IDUSDOC, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) "
                + "VALUES (ID_ANAMAINUSDOC_SEQ.NEXTVAL, @IDDOC, @IDUSDOC, @NOW, @MAXDATE, @U, @NOW)";
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("IDDOC", aIdDocument);
            param.AddLong("IDUSDOC", aIdUSDoc);
            // The new record stays valid until it is closed.
            param.AddDateTime("MAXDATE", Lib.sMaxDate);
            param.AddString("U", aUser);
            param.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(query, param);
        }


        /// <summary>
        /// Ke všem jiným analýzám nastaví validitu do odpřed
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocument"></param>
        /// <param name="aUser"></param>
        public static void ClearMainAnalysis(DBLib aDb, Object aIdDocument, string aUser)
        {
            string query = "UPDATE ID_ANAMAINUSDOC SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("IDDOC", aIdDocument);
            // Closing sets VALIDTO one second back, so the closed record no longer matches "@NOW
            // BETWEEN". At 10:00:00 it becomes 09:59:59. The new record starts at a later
            // DateTime.Now read, so the two do not overlap.
            param.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            param.AddString("U", aUser);
            param.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(query, param);
        }

        public static void RemoveMainAnalysis(DBLib aDb, Object aIdUSDoc, string aUser)
        {
            // Filters by IDUSDOC, not by document. It closes that analysis on every document where
            // it is currently main.
            string query = "UPDATE ID_ANAMAINUSDOC SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDUSDOC = @IDUSDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("IDUSDOC", aIdUSDoc);
            param.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            param.AddString("U", aUser);
            param.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(query, param);
        }

        /// <summary>
        /// Vrací text uložené analýzy daného dokumentu v dané sekci
        /// </summary>
        /// <param name="aDb">připojení k DB</param>
        /// <param name="aIdDocument">ID analýzy</param>
        /// <param name="aTemplSectionCode">kód sekce (na nití ve standardu pro strukturovanou analýzu ID-SA)</param>
        /// <returns></returns>
        public static string GetAnaSection(DBLib aDb, long aIdDocument, string aTemplSectionCode)
        {
            // If several records are valid, the newest by CREATEDAT wins.
            string query = "SELECT CONTENT FROM ID_ANASECTION WHERE IDDOCUMENT = @IDDOC AND TEMPLSECTIONCODE = @TSC AND @NOW BETWEEN VALIDFROM AND VALIDTO ORDER BY CREATEDAT DESC";
            ParameterCollection param = new ParameterCollection(aDb);
            param.AddLong("IDDOC", aIdDocument);
            param.AddString("TSC", aTemplSectionCode);
            param.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, query, param);
            // No valid record gives an empty string.
            if (dt.Rows.Count > 0)
                return dt.Rows[0]["CONTENT"].ToString();
            else
                return string.Empty;
        }


        /// <summary>
        /// Vrací normalizovaný text odpovědi pro RTF, kt v sobě nemá chybně převedené diakritické znky, které jsou v XML
        /// </summary>
        private static string GetRecordAnswer(string aAnswer)
        {
            // Exact, case-sensitive match. Any other value is returned unchanged.
            if (aAnswer == "yes") return "Y";
            else if (aAnswer == "no") return "N";
            else if (aAnswer == "not relevant") return "-";
            else return aAnswer;
        }


        /// <summary>
        /// Provede konverzi textu ze standardního kódování na formátovací příkazy pro RTF
        /// </summary>
        /// <param name="aText">text, který se má použít v RTF</param>
        /// <returns></returns>
        public static string FormatTextToRtf(string aText)
        {
            StringBuilder sb = new StringBuilder();
            // A null text throws here.
            foreach (char c in aText)
            {
                int ch = (int)c;
                // ASCII, including backslash and braces, passes through unchanged. This is what
                // lets callers pass RTF control words such as \par built into the text.
                if (ch < 128)
                {
                    //obyč ascii bez diakritiky - nenahrazujeme hexa kódy
                    sb.Append(c);
                }
                else
                {
                    sb.Append(@"\u" + string.Format("{0:0000}", ch) + "x");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Povrací pouze přidělené partnery, vzestupně setříděné dle PARTNERIDENT
        /// </summary>
        /// <param name="aPartners"></param>
        /// <returns></returns>
        private static DataTable AssignedPartners(DataTable aPartners)
        {
            // Vrací DataTable se strukturou aPartners, ale se zkopírovanými pouze přiřazenými záznamy
            DataTable dt = aPartners.Clone();
            // Only rows whose ASSIGNED is exactly 'Y' are kept.
            foreach (DataRow dr in aPartners.Select("ASSIGNED IN ('Y')"))
            {
                dt.ImportRow(dr);
            }

            Hashtable htRefs = new Hashtable();
            // Added without a type, so the column holds strings.
            dt.Columns.Add("NUM");
            foreach (DataRow dr in dt.Rows)
            {
                // Numbers follow the order of the filtered rows, before sorting: #1, #2, #3. After
                // the sort they need not be in sequence.
                string s = "#" + Convert.ToString(htRefs.Count + 1);
                // A duplicate IDPARTNER makes Add throw.
                htRefs.Add(dr["IDPARTNER"].ToString(), s);
                dr["NUM"] = s;
            }
            // Only the default view is sorted. dt.Rows keeps the numbering order, so sorted output
            // must be read through DefaultView.
            dt.DefaultView.Sort = "PARTNERIDENT";
            return dt;
        }

        /// <summary>
        /// Provede sestavení bloku o atributech skupin daného limitu 2.0, 3.0 a 3.6 v sekci "B. Overview of the requested limit(s)"
        /// </summary>
        [Obsolete("Nepoužívaná metoda. Neřeší se zde dopad 1184", false)]
        private static string GetLimitAttributes(DBLib aDb, DataTable aAttrGroups, string aLanguage)
        {
            StringBuilder sbAtributes = new StringBuilder();
            foreach (DataRow dr in aAttrGroups.Rows)
            {
                // Groups are separated by \par, with none before the first.
                if (sbAtributes.Length > 0)
                    sbAtributes.Append(@"\par ");
                // The sublimit prefix is written only when the sublimit ID is set and its name is
                // non-empty.
                if (dr["IDCORPSUBLIMIT"] != DBNull.Value && dr["SUBLIMIT"].ToString().Length > 0)
                    sbAtributes.Append(dr["SUBLIMIT"].ToString() + ", ");
                DataTable dtAttrGroupPartnerRels = isrLimit.GetAttrGroupPartnerRels(aDb, Convert.ToInt64(dr["IDCORPLIMITATTRGROUP"]));
                sbAtributes.Append(@"\ul " + dr["GROUPNAME"].ToString() + @"\ul0\par ");
                DataTable dtAttr = isrLimit.GetGroupAttributes(aDb, Convert.ToInt64(dr["IDCORPLIMITATTRGROUP"]), true, aLanguage);
                bool first = true;
                foreach (DataRow dr2 in dtAttr.Rows)
                {
                    // Attributes within a group are comma-separated, with no leading comma.
                    if (!first)
                        sbAtributes.Append(", ");
                    first = false;
                    sbAtributes.Append(@"\i " + dr2["NAME"].ToString() + @":\i0 " + dr2["VALUE"].ToString());
                }
            }
            // Conversion runs on the whole assembled text. The control words added above are ASCII
            // and stay intact.
            return FormatTextToRtf(sbAtributes.ToString());
        }

        /// <summary>
        /// Text o kolaterálech navázaných na limit v sekci "B. Overview of the requested limit(s)" se již nesestavuje, vrací prázdný text
        /// </summary>
        private static string GetLimitCollateral(DBLib aDb, DataTable aCollaterals)
        {
            StringBuilder sbColls = new StringBuilder();
            return FormatTextToRtf(sbColls.ToString());
        }
        #endregion
    }
}
