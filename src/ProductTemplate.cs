/*
 * Reads and changes versioned product templates and their attribute-group sections through DBLib,
 * using Oracle-style SQL with named parameters and a stored package. None of these statements
 * deletes rows. Removal sets VALIDTO to one second before now, and most reads keep only rows where
 * the current time lies between VALIDFROM and VALIDTO. Admin_GetList and Admin_GetDetail build
 * instances that SaveDetail writes back: it inserts when Id is unset, then creates the product's
 * mandatory sections, and Admin_SaveGroup adds further sections with chosen attribute values. The
 * remaining static methods apply templates to document items: filling limits, linking partner
 * drawings to template-derived groups, comparing an item's groups with its template and clearing
 * template marks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
    [Serializable]
    public class ProductTemplate
    {
        /// <summary>
        /// Stays null for a template not yet stored. SaveDetail uses this to choose between UPDATE
        /// and INSERT, and after an insert it stores the key returned by the RETURNING clause here.
        /// </summary>
        public long? Id { get; private set; }
        /// <summary>
        /// Shared by all versions of one template. A fresh insert draws it from its own sequence,
        /// and Admin_GetDetail counts rows with the same value and a higher VERSION to decide
        /// IsLastVersion.
        /// </summary>
        public long? IdTemplate { get; private set; }
        public string Name { get; set; }
        /// <summary>
        /// SaveDetail never writes this. A newly inserted template always gets version 1.
        /// </summary>
        public int Version { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }

        public long IdProduct { get; set; }
        /// <summary>
        /// Display names come from the RM_LIST joins in the loaders. They are never written back;
        /// only the matching Id properties are saved.
        /// </summary>
        public string Product { get; private set; }
        /// <summary>
        /// Null means the template is not tied to a sublimit product. SaveDetail then writes a
        /// literal NULL and does not filter mandatory sections by sublimit.
        /// </summary>
        public long? IdSublimitProduct { get; set; }
        public string SublimitProduct { get; private set; }
        public long IdProductType { get; set; }
        public string ProductType { get; private set; }

        /// <summary>
        /// Audit values are filled only by the loaders. Writes set CREATEDBY/LASTLYEDITEDBY from
        /// the caller's user argument instead.
        /// </summary>
        public string CreatedBy { get; private set; }
        public DateTime? CreatedAt { get; private set; }
        public string EditedBy { get; private set; }
        public DateTime? EditedAt { get; private set; }

        /// <summary>
        /// Only Admin_GetDetail computes this. Instances from Admin_GetList leave it false.
        /// </summary>
        public bool IsLastVersion { get; private set; }

        /// <summary>
        /// Strips everything but letters and digits, because the result is pasted into SQL text as
        /// part of a column name rather than bound as a parameter. For example "ENG" stays "ENG",
        /// and "EN-G;" becomes "ENG". A null input is returned unchanged, and string concatenation
        /// then treats it as empty.
        /// </summary>
        private static string SafeIdentifier(string aValue)
        {
            if (aValue == null)
            {
                return aValue;
            }
            return new string(aValue.Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Returns id and name of the templates currently valid for one product and product type,
        /// sorted by name.
        /// </summary>
        public static DataTable GetTemplatesByProduct(DBLib aDb, long aIdProduct, long aIdProductType)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            string lSql = @"SELECT IDPRODUCTTEMPLATE, NAME
									FROM ID_PRODUCTTEMPLATE
									WHERE IDPRODUCT = @IDP AND IDPRODUCTTYPE = @IDPT AND @NOW BETWEEN VALIDFROM AND VALIDTO 
									ORDER BY NAME";
            lPars.AddLong("IDP", aIdProduct);
            lPars.AddLong("IDPT", aIdProductType);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);

            // Puts an all-DBNull row at index 0 ahead of the results, so the table always has at
            // least one row, even with no matches.
            lTable.Rows.InsertAt(lTable.NewRow(), 0);
            return lTable;
        }

        /// <summary>
        /// All work happens in the stored procedure. The parameter names must match the procedure's
        /// argument names, and the current time is passed in from the application clock.
        /// </summary>
        public static void FillLimitByTemplate(DBLib aDb, long aIdTemplate, long aIdDocumentItem, string aUser)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("aIdTemplate", aIdTemplate);
            lPars.AddLong("aIdDocumentItem", aIdDocumentItem);
            lPars.AddDateTime("aNow", DateTime.Now);
            lPars.AddString("aUser", aUser);
            aDb.ExecuteProcedure("ID_ProductTemplate_pkg.FillLimitByTemplate", lPars);
        }

        /// <summary>
        /// Three updates detach a document item's groups from its template. Each one reaches groups
        /// owned by the item directly and groups linked to it through a current
        /// ID_ATTRGROUPPARTNERREL row.
        /// </summary>
        public static void ClearLimitByTemplate(DBLib aDb, long aIdDocumentItem, string aUser)
        {
            // Step one expires the template-sourced attributes of mandatory, template-linked
            // groups. It must run first: step two nulls IDPRODUCTTEMPLATTRGROUP, after which this
            // subquery's IS NOT NULL test would no longer find those groups. BEFORESEC, for
            // example 09:59:59 when now is 10:00:00, makes the closed rows fail every later "@NOW
            // BETWEEN" filter.
            string lSql = @"UPDATE ID_CORPLIMITATTRIBUTE A SET A.VALIDTO = @BEFORESEC, A.LASTLYEDITEDBY = @U, A.LASTLYEDITEDAT = @NOW
			WHERE A.FROMTEMPLATE = 'Y' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO
			AND A.IDCORPLIMITATTRGROUP IN (SELECT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G
										   WHERE G.MANDATORY = 'Y' AND G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
										   AND (G.IDDOCUMENTITEM = @ID OR G.IDCORPLIMITATTRGROUP IN (SELECT R.IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL R 
																									 WHERE R.IDDOCUMENTITEM = @ID  AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO)))";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocumentItem);
            lPars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);

            // Step two keeps the mandatory groups valid but unlinks them from their template
            // group.
            lSql = @"UPDATE ID_CORPLIMITATTRGROUP G SET G.IDPRODUCTTEMPLATTRGROUP = NULL, G.LASTLYEDITEDBY = @U, G.LASTLYEDITEDAT = @NOW
			WHERE G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND G.MANDATORY = 'Y' 
			AND (G.IDDOCUMENTITEM = @ID OR G.IDCORPLIMITATTRGROUP IN (SELECT R.IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL R 
																		WHERE R.IDDOCUMENTITEM = @ID  AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO))";
            lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocumentItem);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);

            // Step three expires the groups still linked to a template group. After step two only
            // non-mandatory ones remain linked, so mandatory groups survive and the others end.
            lSql = @"UPDATE ID_CORPLIMITATTRGROUP G SET G.VALIDTO = @BEFORESEC, G.LASTLYEDITEDBY = @U, G.LASTLYEDITEDAT = @NOW
			WHERE G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO  
			AND (G.IDDOCUMENTITEM = @ID OR G.IDCORPLIMITATTRGROUP IN (SELECT R.IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL R 
																	  WHERE R.IDDOCUMENTITEM = @ID  AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO))";
            lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocumentItem);
            lPars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);
        }

        /// <summary>
        /// Works on a whole document, reaching its items through RM_DOCUMENTITEM. Attributes are
        /// only re-marked as not coming from a template (FROMTEMPLATE = 'N') and stay valid, and
        /// groups are unlinked from template groups.
        /// </summary>
        public static void ClearTemplateByReopenFolder(DBLib aDb, long aIdDocument, string aUser)
        {
            // First pass: attributes in current groups owned directly by one of the document's
            // items.
            string lSql = @"UPDATE ID_CORPLIMITATTRIBUTE A SET A.FROMTEMPLATE = 'N', A.LASTLYEDITEDBY = @U, A.LASTLYEDITEDAT = @NOW
			WHERE A.FROMTEMPLATE = 'Y' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO
			AND A.IDCORPLIMITATTRGROUP IN (SELECT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G
										   WHERE @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND G.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @ID))";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);

            // Second pass: attributes in current groups reached through a partner relation whose
            // IDDOCUMENTITEM belongs to the document. The relation's own validity is not checked
            // here.
            lSql = @"UPDATE ID_CORPLIMITATTRIBUTE A SET A.FROMTEMPLATE = 'N', A.LASTLYEDITEDBY = @U, A.LASTLYEDITEDAT = @NOW
			WHERE A.FROMTEMPLATE = 'Y' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO
			AND A.IDCORPLIMITATTRGROUP IN (SELECT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G
											JOIN ID_ATTRGROUPPARTNERREL R ON R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
										   WHERE @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND R.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @ID))";
            lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);

            // Unlinks the document's directly owned current groups from their template group.
            lSql = @"UPDATE ID_CORPLIMITATTRGROUP G SET G.IDPRODUCTTEMPLATTRGROUP = NULL, G.LASTLYEDITEDBY = @U, G.LASTLYEDITEDAT = @NOW
			WHERE G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
			AND G.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @ID)";
            lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);

            // Unlinks current groups reached through partner relations of the document's items.
            // The relation subquery matches relations of any validity period.
            lSql = @"UPDATE ID_CORPLIMITATTRGROUP G SET G.IDPRODUCTTEMPLATTRGROUP = NULL, G.LASTLYEDITEDBY = @U, G.LASTLYEDITEDAT = @NOW
			WHERE G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
			AND G.IDCORPLIMITATTRGROUP IN (SELECT R.IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL R 
										   WHERE R.IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @ID))";
            lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdDocument);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);
        }

        /// <summary>
        /// Links a partner to the template-derived groups of a document item. New relations start
        /// now and run to a far-future VALIDTO. The COUNT(...) = 0 guards skip pairs that already
        /// have a current link, so repeating a call adds nothing.
        /// </summary>
        public static void AddDrawingToTemplate(DBLib aDb, long aIdDocumentItem, long aIdPartner, bool aIsFrame, string aUser)
        {
            string lSql;
            // Only when the call is not for a frame: each current template-derived group owned by
            // the item gets one relation for the partner, left without IDDOCUMENTITEM. Any current
            // relation of that group and partner blocks the insert.
            if (!aIsFrame)
            {
                lSql = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
				SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL, G.IDCORPLIMITATTRGROUP, @IDP, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW
				FROM ID_CORPLIMITATTRGROUP G
				WHERE G.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL
				AND (SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL R WHERE R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND R.IDPARTNER = @IDP
					AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) = 0";
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddLong("IDDI", aIdDocumentItem);
                lPars.AddLong("IDP", aIdPartner);
                lPars.AddDateTime("NOW", DateTime.Now);
                lPars.AddString("U", aUser);
                aDb.ExecuteNonQuery(lSql, lPars);
            }

            // Runs in both cases. It picks groups that already have a current relation carrying
            // this IDDOCUMENTITEM and adds one for the partner, tagged with the item. The rows
            // inserted just above have a null IDDOCUMENTITEM, so they never qualify a group here.
            lSql = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
			SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL, G.IDCORPLIMITATTRGROUP, @IDP, @IDDI, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW
			FROM ID_CORPLIMITATTRGROUP G
			WHERE (SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL R WHERE R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND R.IDDOCUMENTITEM = @IDDI
				AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) > 0 AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL
			AND (SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL R WHERE R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND R.IDDOCUMENTITEM = @IDDI 
				AND R.IDPARTNER = @IDP AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) = 0";
            ParameterCollection lPars2 = new ParameterCollection(aDb);
            lPars2.AddLong("IDDI", aIdDocumentItem);
            lPars2.AddLong("IDP", aIdPartner);
            lPars2.AddDateTime("NOW", DateTime.Now);
            lPars2.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars2);
        }

        /// <summary>
        /// Acts only when the sublimit's sublimit product has a template referenced by the item's
        /// ID_CORPLIMITPROPERTY row. Relations are then tagged with the sublimit, not the document
        /// item.
        /// </summary>
        public static void AddSublimitDrawingToTemplate(DBLib aDb, long aIdDocumentItem, long aIdSublimit, long aIdPartner, string aUser)
        {
            string lSql = @"SELECT COUNT(1)
			FROM ID_CORPSUBLIMIT S
			JOIN ID_PRODUCTTEMPLATE T ON T.IDSUBLIMITPRODUCT = S.IDSUBLIMITPRODUCT
			JOIN ID_CORPLIMITPROPERTY L ON L.IDPRODUCTTEMPLATE = T.IDPRODUCTTEMPLATE
			WHERE S.IDCORPSUBLIMIT = @IDSL AND L.IDDOCUMENTITEM = @IDDI";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDDI", aIdDocumentItem);
            lPars.AddLong("IDSL", aIdSublimit);
            // A count of zero returns without writing anything.
            if (aDb.GetLongResult(lSql, lPars) > 0)
            {
                // One relation per current template-derived group owned by the item. An existing
                // current link for the same partner and sublimit is skipped.
                lSql = @"INSERT INTO ID_ATTRGROUPPARTNERREL (IDATTRGROUPPARTNERREL, IDCORPLIMITATTRGROUP, IDPARTNER, IDCORPSUBLIMIT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
				SELECT ID_ATTRGROUPPARTNERREL_SEQ.NEXTVAL, G.IDCORPLIMITATTRGROUP, @IDP, @IDSL, @NOW, TO_DATE('1.1.2999','DD.MM.YYYY'), @U, @NOW
				FROM ID_CORPLIMITATTRGROUP G
				WHERE G.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND G.IDPRODUCTTEMPLATTRGROUP IS NOT NULL
				AND (SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL R WHERE R.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP AND R.IDPARTNER = @IDP AND R.IDCORPSUBLIMIT = @IDSL
				AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO) = 0";
                lPars = new ParameterCollection(aDb);
                lPars.AddLong("IDDI", aIdDocumentItem);
                lPars.AddLong("IDP", aIdPartner);
                lPars.AddLong("IDSL", aIdSublimit);
                lPars.AddDateTime("NOW", DateTime.Now);
                lPars.AddString("U", aUser);
                aDb.ExecuteNonQuery(lSql, lPars);
            }
        }

        /// <summary>
        /// Lists the current sections of the item's template whose group type appears in none of
        /// the item's current groups, whether owned or linked through a current partner relation.
        /// Matching is by group type, so one such group covers every template section of that type.
        /// </summary>
        public static DataTable GetRemovedComparedToTemplate(DBLib aDb, long aIdDocumentItem, string aCodeLanguage)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            // The language code selects the description column; "CZ" reads DESCRIPTION_CZ. The "="
            // subquery expects the item to have at most one ID_CORPLIMITPROPERTY row; more makes
            // the query fail.
            string lSql = @"SELECT TAG.DESCRIPTION_" + SafeIdentifier(aCodeLanguage) + @" DESCR
									FROM ID_PRODUCTTEMPLATTRGROUP TAG
									JOIN ID_LIMATTRGROUPTYPE G ON G.IDLIMATTRGROUPTYPE = TAG.IDLIMATTRGROUPTYPE
									JOIN RM_LIST S ON S.IDLIST = G.IDSUPERGROUP
									WHERE TAG.IDPRODUCTTEMPLATE = (SELECT IDPRODUCTTEMPLATE FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @ID)
									AND @NOW BETWEEN TAG.VALIDFROM AND TAG.VALIDTO
									AND TAG.IDLIMATTRGROUPTYPE NOT IN (SELECT IDLIMATTRGROUPTYPE FROM ID_CORPLIMITATTRGROUP WHERE IDDOCUMENTITEM = @ID
																	   AND @NOW BETWEEN VALIDFROM AND VALIDTO
																	   UNION
																	   SELECT IDLIMATTRGROUPTYPE FROM ID_CORPLIMITATTRGROUP 
																	   WHERE IDCORPLIMITATTRGROUP IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL 
																									  WHERE IDDOCUMENTITEM = @ID
																									  AND @NOW BETWEEN VALIDFROM AND VALIDTO)
																	   AND @NOW BETWEEN VALIDFROM AND VALIDTO)
									ORDER BY S.IDLISTGROUP, S.CODE, G.ORDERNUM, TAG.VALIDFROM";
            lPars.AddLong("ID", aIdDocumentItem);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);
            return lTable;
        }

        /// <summary>
        /// Lists the item's current groups that have no template link, either owned or linked
        /// through a current partner relation. Each description is extended with the names of its
        /// list-typed attribute values.
        /// </summary>
        public static DataTable GetAddedComparedToTemplate(DBLib aDb, long aIdDocumentItem, string aCodeLanguage)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            // The group name column is GROUPNAME followed by the code, e.g. GROUPNAMECZ.
            string lSql = @"SELECT GT.GROUPNAME" + SafeIdentifier(aCodeLanguage) + @" DESCR, G.IDCORPLIMITATTRGROUP
									FROM ID_CORPLIMITATTRGROUP G
									JOIN ID_LIMATTRGROUPTYPE GT ON GT.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE
									JOIN RM_LIST S ON S.IDLIST = GT.IDSUPERGROUP
									WHERE G.IDPRODUCTTEMPLATTRGROUP IS NULL
									AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
									AND (G.IDDOCUMENTITEM = @ID OR IDCORPLIMITATTRGROUP IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL 
																							  WHERE IDDOCUMENTITEM = @ID
																							  AND @NOW BETWEEN VALIDFROM AND VALIDTO))
									ORDER BY S.IDLISTGROUP, S.CODE, GT.ORDERNUM, G.VALIDFROM";
            lPars.AddLong("ID", aIdDocumentItem);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);

            // Item names sit in NAME for "CZ" and in NAME plus the code otherwise, e.g. NAMEENG.
            // Only attributes of type LIST whose list group code matches the LIKE pattern are
            // included, in ORDERNUM order.
            lSql = @"SELECT L.NAME" + (aCodeLanguage == "CZ" ? "" : SafeIdentifier(aCodeLanguage)) + @" NAME
							FROM ID_LIMATTRIBUTETYPE AT
							JOIN ID_CORPLIMITATTRIBUTE A ON A.IDLIMATTRIBUTETYPE = AT.IDLIMATTRIBUTETYPE
							JOIN RM_LIST L ON L.IDLIST = A.IDLIST
							WHERE A.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO 
							AND AT.VALUETYPE = 'LIST' AND AT.LISTGROUPCODE LIKE 'C_TC%' 
							ORDER BY AT.ORDERNUM";

            DataTable lTable2;
            // One extra query per group row. A row "X" whose attributes have values "A" and "B"
            // ends as "X > A > B"; a group without matching attributes keeps its plain name.
            foreach (DataRow lRow in lTable.Rows)
            {
                lPars = new ParameterCollection(aDb);
                lTable2 = new DataTable();
                lPars.AddLong("IDG", lRow["IDCORPLIMITATTRGROUP"]);
                lPars.AddDateTime("NOW", DateTime.Now);
                aDb.FillDataTable(lTable2, lSql, lPars);
                foreach (DataRow lRow2 in lTable2.Rows)
                {
                    lRow["DESCR"] += " > " + lRow2["NAME"];
                }
            }

            return lTable;
        }

        /// <summary>
        /// Loads templates whose VALIDTO is still ahead, or all templates when aIncludeObsolete is
        /// set. Rows with VALIDFROM after VALIDTO are excluded in both cases, so a template deleted
        /// by Delete while its VALIDFROM was still the far-future insert value disappears even from
        /// the obsolete list.
        /// </summary>
        public static List<ProductTemplate> Admin_GetList(DBLib aDb, bool aIncludeObsolete)
        {
            string lSql = @"SELECT T.*, P.NAME PRODUCT, S.NAME SUBLIMITPRODUCT, L.NAME PRODUCTTYPE
									FROM ID_PRODUCTTEMPLATE T
									LEFT JOIN RM_LIST P ON P.IDLIST = T.IDPRODUCT
									LEFT JOIN RM_LIST S ON S.IDLIST = T.IDSUBLIMITPRODUCT
									LEFT JOIN RM_LIST L ON L.IDLIST = T.IDPRODUCTTYPE
									WHERE (T.VALIDTO > @NOW OR @INCL = 'Y') AND T.VALIDFROM <= T.VALIDTO
									ORDER BY T.NAME, T.VERSION";
            DataTable lTable = new DataTable();
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddString("INCL", aIncludeObsolete ? "Y" : "N");
            aDb.FillDataTable(lTable, lSql, lPars);

            List<ProductTemplate> lList = new List<ProductTemplate>();

            ProductTemplate lTemp;
            foreach (DataRow lRow in lTable.Rows)
            {
                lTemp = new ProductTemplate();
                // CREATEDAT and the non-nullable ids below are converted without a DBNull check,
                // so those columns must be filled. Only the sublimit and the edit time are
                // optional.
                lTemp.Id = Convert.ToInt64(lRow["IDPRODUCTTEMPLATE"]);
                lTemp.IdTemplate = Convert.ToInt64(lRow["IDTEMPLATE"]);
                lTemp.Name = lRow["NAME"].ToString();
                lTemp.Version = Convert.ToInt32(lRow["VERSION"]);
                lTemp.ValidFrom = Convert.ToDateTime(lRow["VALIDFROM"]);
                lTemp.ValidTo = Convert.ToDateTime(lRow["VALIDTO"]);
                lTemp.IdProduct = Convert.ToInt64(lRow["IDPRODUCT"]);
                lTemp.Product = lRow["PRODUCT"].ToString();
                if (lRow["IDSUBLIMITPRODUCT"] != DBNull.Value)
                {
                    lTemp.IdSublimitProduct = Convert.ToInt64(lRow["IDSUBLIMITPRODUCT"]);
                    lTemp.SublimitProduct = lRow["SUBLIMITPRODUCT"].ToString();
                }
                lTemp.IdProductType = Convert.ToInt64(lRow["IDPRODUCTTYPE"]);
                lTemp.ProductType = lRow["PRODUCTTYPE"].ToString();
                lTemp.CreatedBy = lRow["CREATEDBY"].ToString();
                lTemp.CreatedAt = Convert.ToDateTime(lRow["CREATEDAT"]);
                lTemp.EditedBy = lRow["LASTLYEDITEDBY"].ToString();
                if (lRow["LASTLYEDITEDAT"] != DBNull.Value)
                {
                    lTemp.EditedAt = Convert.ToDateTime(lRow["LASTLYEDITEDAT"]);
                }
                lList.Add(lTemp);
            }
            return lList;
        }

        /// <summary>
        /// Products come from list group 1031 in RM_LIST and must be current and have at least one
        /// current ID_LIMITTREECATEGORY row. DISTINCT collapses multiple categories per product.
        /// Validity uses the database SYSDATE rather than the application clock.
        /// </summary>
        public static DataTable Admin_GetAllProducts(DBLib aDb)
        {
            string lSql = @"SELECT DISTINCT P.IDLIST, P.CODE, P.NAME, P.NAMEENG
									FROM RM_LIST P
									JOIN ID_LIMITTREECATEGORY L ON L.IDLISTPRODUCT = P.IDLIST
									WHERE P.IDLISTGROUP = 1031 AND SYSDATE BETWEEN P.VALIDFROM AND P.VALIDTO AND SYSDATE BETWEEN L.VALIDFROM AND L.VALIDTO
									ORDER BY P.CODE";
            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, null);

            return lTable;
        }

        /// <summary>
        /// Loads one template and computes ISLASTVERSION. For example, with versions 1, 2 and 3
        /// sharing IDTEMPLATE, asking for version 2 gives 'N'. If version 3 was deleted while its
        /// VALIDFROM was still after its VALIDTO, it no longer counts and version 2 gives 'Y'.
        /// </summary>
        public static ProductTemplate Admin_GetDetail(DBLib aDb, long aId)
        {
            string lSql = @"SELECT T.*, P.NAME PRODUCT, S.NAME SUBLIMITPRODUCT, L.NAME PRODUCTTYPE,
									DECODE((SELECT COUNT(1) FROM ID_PRODUCTTEMPLATE T2 WHERE T2.IDTEMPLATE = T.IDTEMPLATE AND T2.VERSION > T.VERSION
											AND T2.VALIDFROM <= T2.VALIDTO), 0, 'Y', 'N') AS ISLASTVERSION
									FROM ID_PRODUCTTEMPLATE T
									LEFT JOIN RM_LIST P ON P.IDLIST = T.IDPRODUCT
									LEFT JOIN RM_LIST S ON S.IDLIST = T.IDSUBLIMITPRODUCT
									LEFT JOIN RM_LIST L ON L.IDLIST = T.IDPRODUCTTYPE
									WHERE T.IDPRODUCTTEMPLATE = @ID";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aId);
            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);

            // An unknown id leaves the table empty, and Rows[0] then throws.
            DataRow lRow = lTable.Rows[0];
            ProductTemplate lTemp = new ProductTemplate();
            lTemp.Id = Convert.ToInt64(lRow["IDPRODUCTTEMPLATE"]);
            lTemp.IdTemplate = Convert.ToInt64(lRow["IDTEMPLATE"]);
            lTemp.Name = lRow["NAME"].ToString();
            lTemp.Version = Convert.ToInt32(lRow["VERSION"]);
            lTemp.ValidFrom = Convert.ToDateTime(lRow["VALIDFROM"]);
            lTemp.ValidTo = Convert.ToDateTime(lRow["VALIDTO"]);
            lTemp.IdProduct = Convert.ToInt64(lRow["IDPRODUCT"]);
            lTemp.Product = lRow["PRODUCT"].ToString();
            if (lRow["IDSUBLIMITPRODUCT"] != DBNull.Value)
            {
                lTemp.IdSublimitProduct = Convert.ToInt64(lRow["IDSUBLIMITPRODUCT"]);
                lTemp.SublimitProduct = lRow["SUBLIMITPRODUCT"].ToString();
            }
            lTemp.IdProductType = Convert.ToInt64(lRow["IDPRODUCTTYPE"]);
            lTemp.ProductType = lRow["PRODUCTTYPE"].ToString();
            lTemp.CreatedBy = lRow["CREATEDBY"].ToString();
            lTemp.CreatedAt = Convert.ToDateTime(lRow["CREATEDAT"]);
            lTemp.EditedBy = lRow["LASTLYEDITEDBY"].ToString();
            if (lRow["LASTLYEDITEDAT"] != DBNull.Value)
            {
                lTemp.EditedAt = Convert.ToDateTime(lRow["LASTLYEDITEDAT"]);
            }
            lTemp.IsLastVersion = lRow["ISLASTVERSION"].ToString() == "Y";
            return lTemp;
        }

        /// <summary>
        /// Writes this instance in one transaction and returns its Id. Any failure rolls back every
        /// statement and rethrows. When aChangeProduct is false, an update leaves the existing
        /// sections as they are.
        /// </summary>
        public long SaveDetail(DBLib aDb, bool aChangeProduct, string aUser)
        {
            aDb.BeginTransaction();
            try
            {
                string lSql;
                ParameterCollection lPars;
                // Captured before the insert sets Id, because the section step below still needs
                // to know that the template was new.
                bool lNew = !this.Id.HasValue;

                if (this.Id.HasValue)
                {
                    lSql = @"UPDATE ID_PRODUCTTEMPLATE SET NAME = @NAM, IDPRODUCT = @IDP, IDSUBLIMITPRODUCT = @IDSP, IDPRODUCTTYPE = @IDPT, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDPRODUCTTEMPLATE = @ID";
                    lPars = new ParameterCollection(aDb);
                    lPars.AddLong("ID", this.Id.Value);
                    lPars.AddString("NAM", this.Name);
                    lPars.AddLong("IDP", this.IdProduct);
                    if (this.IdSublimitProduct.HasValue)
                    {
                        lPars.AddLong("IDSP", this.IdSublimitProduct.Value);
                    }
                    else
                    {
                        // With no sublimit, no IDSP parameter is added; the placeholder text
                        // itself becomes NULL in the statement.
                        lSql = lSql.Replace("@IDSP", "NULL");
                    }
                    lPars.AddLong("IDPT", this.IdProductType);
                    lPars.AddDateTime("NOW", DateTime.Now);
                    lPars.AddString("U", aUser);
                    aDb.ExecuteNonQuery(lSql, lPars);
                }
                else
                {
                    // A fresh template starts a new version chain: a new IDTEMPLATE from its own
                    // sequence, VERSION 1, and both validity bounds at the same far-future date.
                    lSql = @"INSERT INTO ID_PRODUCTTEMPLATE (IDPRODUCTTEMPLATE, IDTEMPLATE, NAME, VERSION, VALIDFROM, VALIDTO, IDPRODUCT, IDSUBLIMITPRODUCT, IDPRODUCTTYPE, CREATEDBY, CREATEDAT)
									VALUES (ID_PRODUCTTEMPLATE_SEQ.NEXTVAL, ID_TEMPLATE_SEQ.NEXTVAL, @NAM, 1, TO_DATE('1.1.2999', 'DD.MM.YYYY'), TO_DATE('1.1.2999', 'DD.MM.YYYY'),
									@IDP, @IDSP, @IDPT, @U, @NOW)
									RETURNING IDPRODUCTTEMPLATE INTO @ID";
                    lPars = new ParameterCollection(aDb);
                    lPars.AddString("NAM", this.Name);
                    lPars.AddLong("IDP", this.IdProduct);
                    if (this.IdSublimitProduct.HasValue)
                    {
                        lPars.AddLong("IDSP", this.IdSublimitProduct.Value);
                    }
                    else
                    {
                        lSql = lSql.Replace("@IDSP", "NULL");
                    }
                    lPars.AddLong("IDPT", this.IdProductType);
                    lPars.AddDateTime("NOW", DateTime.Now);
                    lPars.AddString("U", aUser);
                    // The output parameter receives the key from RETURNING, and Id is set from it
                    // so the later section statements can use it.
                    var lPar = lPars.AddLong("ID", null);
                    lPar.Direction = ParameterDirection.Output;
                    aDb.ExecuteNonQuery(lSql, lPars);
                    this.Id = Convert.ToInt64(lPar.Value);
                }


                // Every section of the template is closed, whatever its current validity.
                // BEFORESEC keeps them out of "@NOW BETWEEN" reads, while the sections inserted
                // next start at NOW and pass.
                if (aChangeProduct)
                {
                    // zneplatneni stavajicich sekci
                    lSql = @"UPDATE ID_PRODUCTTEMPLATTRGROUP SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDPRODUCTTEMPLATE = @ID";
                    lPars = new ParameterCollection(aDb);
                    lPars.AddLong("ID", this.Id.Value);
                    lPars.AddDateTime("NOW", DateTime.Now);
                    lPars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                    lPars.AddString("U", aUser);
                    aDb.ExecuteNonQuery(lSql, lPars);
                }

                // New templates and product changes get one mandatory section per current group
                // type that ID_PRODUCTATTRGROUPCOND marks mandatory for this product and type.
                // Descriptions are copied from the group type's names.
                if (aChangeProduct || lNew)
                {
                    lPars = new ParameterCollection(aDb);
                    // vytvoreni povinnych sekci (i jako novych verzi)
                    lSql = @"INSERT INTO ID_PRODUCTTEMPLATTRGROUP (IDPRODUCTTEMPLATTRGROUP, IDPRODUCTTEMPLATE, IDLIMATTRGROUPTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, DESCRIPTION_CZ, DESCRIPTION_ENG, MANDATORY)
									SELECT ID_PRODUCTTEMPLATTRGROUP_SEQ.NEXTVAL, @ID, IDLIMATTRGROUPTYPE, @NOW, TO_DATE('1.1.2999', 'DD.MM.YYYY'), @U, @NOW, GROUPNAMECZ, GROUPNAMEENG, 'Y'
									FROM ID_LIMATTRGROUPTYPE 
									WHERE IDLIMATTRGROUPTYPE IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND 
																WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y'";
                    // The sublimit clause has to be appended before the next line closes the
                    // subquery's parenthesis. Inside the subquery, VALIDFROM/VALIDTO belong to
                    // ID_PRODUCTATTRGROUPCOND; outside it, they belong to ID_LIMATTRGROUPTYPE.
                    if (this.IdSublimitProduct.HasValue)
                    {
                        lPars.AddLong("IDS", this.IdSublimitProduct.Value);
                        lSql += @" AND IDLISTSUBLIMIT = @IDS";
                    }
                    lSql += @" AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                    lPars.AddLong("ID", this.Id.Value);
                    lPars.AddLong("IDP", this.IdProduct);
                    lPars.AddLong("IDPT", this.IdProductType);
                    lPars.AddDateTime("NOW", DateTime.Now);
                    lPars.AddString("U", aUser);
                    aDb.ExecuteNonQuery(lSql, lPars);
                }

                aDb.CommitTransaction();
            }
            catch (Exception ex)
            {
                aDb.RollbackTransaction();
                throw ex;
            }

            return this.Id.Value;
        }

        /// <summary>
        /// Work happens inside the stored procedure. aCopy is passed as 'Y'/'N', and the new
        /// template's id comes back through the output parameter aIdNew.
        /// </summary>
        public static long NewVersion(DBLib aDb, long aId, bool aCopy, string aUser)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("aIdOld", aId);
            lPars.AddString("aCopy", aCopy ? "Y" : "N");
            lPars.AddDateTime("aNow", DateTime.Now);
            lPars.AddString("aUser", aUser);
            IDbDataParameter lPar = lPars.AddLong("aIdNew", null);
            lPar.Direction = ParameterDirection.Output;
            aDb.ExecuteProcedure("ID_ProductTemplate_pkg.NewVersion", lPars);
            return Convert.ToInt64(lPar.Value);
        }

        /// <summary>
        /// Delegates entirely to the stored procedure, passing the application's current time and
        /// user.
        /// </summary>
        public static void Validate(DBLib aDb, long aId, string aUser)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("aId", aId);
            lPars.AddDateTime("aNow", DateTime.Now);
            lPars.AddString("aUser", aUser);
            aDb.ExecuteProcedure("ID_ProductTemplate_pkg.Validate", lPars);
        }

        /// <summary>
        /// Ends the template's validity only. Its sections are not changed by this statement.
        /// </summary>
        public static void Delete(DBLib aDb, long aId, string aUser)
        {
            string lSql = @"UPDATE ID_PRODUCTTEMPLATE SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDPRODUCTTEMPLATE = @ID";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aId);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);
        }

        /// <summary>
        /// Returns the template's current sections grouped under header rows. Clone copies the
        /// schema without rows. Whenever NAMEENG differs from the previous row, a row with LABEL
        /// 'Y', MANDATORY 'Y' and only the two names is added before it. For example, sections with
        /// supergroups A, A, B become: header A, a1, a2, header B, b1. This relies on the ORDER BY
        /// keeping each supergroup's rows together.
        /// </summary>
        public static DataTable Admin_GetDetailList(DBLib aDb, long aId)
        {
            string lSql = @"SELECT 'N' AS LABEL, S.NAME NAMECZ, S.NAMEENG, TG.IDPRODUCTTEMPLATTRGROUP, TG.IDLIMATTRGROUPTYPE, TG.DESCRIPTION_CZ, TG.DESCRIPTION_ENG, TG.MANDATORY
				  FROM ID_PRODUCTTEMPLATTRGROUP TG
				  JOIN ID_LIMATTRGROUPTYPE G ON G.IDLIMATTRGROUPTYPE = TG.IDLIMATTRGROUPTYPE
				  JOIN RM_LIST S ON S.IDLIST = G.IDSUPERGROUP
				  WHERE TG.IDPRODUCTTEMPLATE = @ID AND @NOW BETWEEN TG.VALIDFROM AND TG.VALIDTO
				  ORDER BY S.IDLISTGROUP, S.CODE, G.ORDERNUM, TG.VALIDFROM";
            DataTable lQueryTable = new DataTable();
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aId);
            lPars.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(lQueryTable, lSql, lPars);

            DataTable lTable = lQueryTable.Clone();
            string lLast = "";
            foreach (DataRow lRow in lQueryTable.Rows)
            {
                if (!lRow["NAMEENG"].ToString().Equals(lLast))
                {
                    DataRow lNewRow = lTable.NewRow();
                    lNewRow["LABEL"] = "Y";
                    lNewRow["MANDATORY"] = "Y";
                    lNewRow["NAMECZ"] = lRow["NAMECZ"];
                    lNewRow["NAMEENG"] = lRow["NAMEENG"];
                    lTable.Rows.Add(lNewRow);
                    lLast = lRow["NAMEENG"].ToString();
                }

                lTable.ImportRow(lRow);
            }
            return lTable;
        }

        /// <summary>
        /// Lists the group types that can still be added to a template. Conditions must match the
        /// template's product and type, and its sublimit unless the template has none. A MAXCOUNT
        /// of 2 is always offered; a MAXCOUNT of 1 is offered only while the template has no
        /// current section of that type; any other value is never offered.
        /// </summary>
        public static DataTable Admin_GetDetailAttrGroupsForAdd(DBLib aDb, long aId, string aLanguage)
        {
            // Builds an Oracle "||" concatenation. For "CZ" it is S.NAME || ' - ' ||
            // GT.GROUPNAMECZ, and for "ENG" it is S.NAMEENG || ' - ' || GT.GROUPNAMEENG. A null
            // aLanguage throws at Equals.
            string lCol = string.Format("S.NAME{0} || ' - ' || GT.GROUPNAME{1}", (aLanguage.Equals("CZ") ? "" : SafeIdentifier(aLanguage)), SafeIdentifier(aLanguage));
            ParameterCollection lPars = new ParameterCollection(aDb);

            string lSql = @"SELECT GT.IDLIMATTRGROUPTYPE, " + lCol + @" GROUPNAME, PC.MANDATORY 
									FROM ID_LIMATTRGROUPTYPE GT 
									JOIN RM_LIST S ON S.IDLIST = GT.IDSUPERGROUP
									JOIN ID_PRODUCTATTRGROUPCOND PC ON PC.IDLIMATTRGROUPTYPE = GT.IDLIMATTRGROUPTYPE
									JOIN ID_PRODUCTTEMPLATE PT ON PT.IDPRODUCT = PC.IDLISTPRODUCT AND PT.IDPRODUCTTYPE = PC.IDLISTPRODUCTTYPE 
															  AND (PT.IDSUBLIMITPRODUCT IS NULL OR PT.IDSUBLIMITPRODUCT = PC.IDLISTSUBLIMIT)
									WHERE PT.IDPRODUCTTEMPLATE = @ID
									AND (PC.MAXCOUNT = 2 OR (PC.MAXCOUNT = 1 AND PC.IDLIMATTRGROUPTYPE NOT IN 
									(SELECT G.IDLIMATTRGROUPTYPE FROM ID_PRODUCTTEMPLATTRGROUP G WHERE G.IDPRODUCTTEMPLATE = @ID AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO)))
									AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN GT.VALIDFROM AND GT.VALIDTO
									ORDER BY S.IDLISTGROUP, S.CODE, GT.ORDERNUM";
            lPars.AddLong("ID", aId);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);

            // Puts an all-DBNull row first, so the result always holds at least one row.
            lTable.Rows.InsertAt(lTable.NewRow(), 0);
            return lTable;
        }

        /// <summary>
        /// Lists a group type's current attributes that are not marked obsolete. The inner join to
        /// RM_LISTGROUP keeps only attributes whose LISTGROUPCODE exists there. CONDUP counts
        /// current conditions where the attribute is the second type, and CONDDOWN those where it
        /// is the first; both are measured against SYSDATE.
        /// </summary>
        public static DataTable Admin_GetGroupAttributes(DBLib aDb, long aIdAttrGroup, string aLanguage)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            string lSql = @"SELECT A.ORDERNUM, A.IDLIMATTRIBUTETYPE, A.NAME" + SafeIdentifier(aLanguage) + @" NAME, A.LISTGROUPCODE,
									   (SELECT COUNT(1) FROM ID_LIMITATTRIBUTECOND WHERE IDLIMATTRIBUTETYPE2 = A.IDLIMATTRIBUTETYPE AND SYSDATE BETWEEN VALIDFROM AND VALIDTO) CONDUP,
									   (SELECT COUNT(1) FROM ID_LIMITATTRIBUTECOND WHERE IDLIMATTRIBUTETYPE1 = A.IDLIMATTRIBUTETYPE AND SYSDATE BETWEEN VALIDFROM AND VALIDTO) CONDDOWN
								FROM ID_LIMATTRIBUTETYPE A 
								JOIN RM_LISTGROUP LG ON LG.CODE = A.LISTGROUPCODE 
								WHERE A.IDLIMATTRGROUPTYPE = @IDG AND 
								@NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND A.OBSOLETE != 'Y'
								ORDER BY A.ORDERNUM";
            lPars.AddLong("IDG", aIdAttrGroup);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);
            return lTable;
        }

        /// <summary>
        /// Returns the current conditions whose first attribute belongs to the given group type,
        /// with the dependent attribute and the IDLISTVISIBLE item.
        /// </summary>
        public static DataTable Admin_GetGroupAttrConditions(DBLib aDb, long aIdAttrGroupType)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            string lSql = @"SELECT C.IDLIMATTRIBUTETYPE1, C.IDLIMATTRIBUTETYPE2, C.IDLISTVISIBLE 
									FROM ID_LIMITATTRIBUTECOND C 
									JOIN ID_LIMATTRIBUTETYPE AT ON AT.IDLIMATTRIBUTETYPE = C.IDLIMATTRIBUTETYPE1
									WHERE AT.IDLIMATTRGROUPTYPE = @IDG 
									AND @NOW BETWEEN AT.VALIDFROM AND AT.VALIDTO 
									AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO ";
            lPars.AddLong("IDG", aIdAttrGroupType);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable = new DataTable();
            aDb.FillDataTable(lTable, lSql, lPars);
            return lTable;
        }

        /// <summary>
        /// Starts from a copy of the cached list, so the removals below do not alter the cache. It
        /// then drops the items switched off for this template's product, type and sublimit and for
        /// this attribute type. For example, items 1 to 5 with items 2 and 4 switched off return 1,
        /// 3 and 5.
        /// </summary>
        public static DataTable Admin_GetAttributeList(DBLib aDb, long aId, object aIdAttributeType, string aListCode, string aLanguage)
        {
            DataTable lTable = Lib.GetCachedList(aDb, aListCode, aLanguage).Copy();

            string lSql = @"SELECT C.IDLISTITEMOFF
									FROM ID_PRODUCTATTRLISTOFF C 
									JOIN ID_PRODUCTTEMPLATE T ON T.IDPRODUCT = C.IDLISTPRODUCT AND T.IDPRODUCTTYPE = C.IDLISTPRODUCTTYPE 
															AND (T.IDSUBLIMITPRODUCT IS NULL OR T.IDSUBLIMITPRODUCT = IDLISTSUBLIMIT)
									WHERE T.IDPRODUCTTEMPLATE = @ID AND C.IDLIMATTRIBUTETYPE = @IDAT
									AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aId);
            lPars.AddLong("IDAT", aIdAttributeType);
            lPars.AddDateTime("NOW", DateTime.Now);

            DataTable lTable2 = new DataTable();
            aDb.FillDataTable(lTable2, lSql, lPars);

            DataRow[] lRows;
            foreach (DataRow lRow in lTable2.Rows)
            {
                // Only the first matching row is removed, and ids missing from the list are
                // ignored.
                lRows = lTable.Select("IDLIST = " + lRow["IDLISTITEMOFF"].ToString());
                if (lRows.Length > 0)
                {
                    lTable.Rows.Remove(lRows[0]);
                }
            }
            return lTable;
        }

        /// <summary>
        /// Closes one section by ending its validity. Its ID_PRODUCTTEMPLATTRIBUTE rows are not
        /// touched.
        /// </summary>
        public static void Admin_DeleteGroup(DBLib aDb, long aIdGroup, string aUser)
        {
            string lSql = @"UPDATE ID_PRODUCTTEMPLATTRGROUP SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
									WHERE IDPRODUCTTEMPLATTRGROUP = @ID";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdGroup);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
            lPars.AddString("U", aUser);
            aDb.ExecuteNonQuery(lSql, lPars);
        }

        /// <summary>
        /// Returns true when the template has no current mandatory section of this group type.
        /// </summary>
        public static bool Admin_CheckMandatoryGroup(DBLib aDb, long aId, long aIdAttrGroupType)
        {
            string lSql = @"SELECT COUNT(1) FROM ID_PRODUCTTEMPLATTRGROUP
								WHERE IDPRODUCTTEMPLATE = @ID AND IDLIMATTRGROUPTYPE = @IDGT AND @NOW BETWEEN VALIDFROM AND VALIDTO
								AND MANDATORY = 'Y'";
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aId);
            lPars.AddLong("IDGT", aIdAttrGroupType);
            lPars.AddDateTime("NOW", DateTime.Now);

            return aDb.GetLongResult(lSql, lPars) == 0;
        }

        /// <summary>
        /// Adds one section to a template in a transaction, rolling back and rethrowing on any
        /// failure. Dictionary keys are attribute type ids and values are list item ids, both as
        /// text. With aReplaceMandatory, current mandatory sections of the type are closed first
        /// and the new section is stored as mandatory; otherwise it is stored with MANDATORY 'N'.
        /// </summary>
        public static void Admin_SaveGroup(DBLib aDb, long aId, long aIdAttrGroupType, Dictionary<string, string> aAttributes, bool aReplaceMandatory, string aUser)
        {
            aDb.BeginTransaction();
            try
            {
                string lSql;
                ParameterCollection lPars;

                if (aReplaceMandatory)
                {
                    lSql = @"UPDATE ID_PRODUCTTEMPLATTRGROUP SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
								WHERE IDPRODUCTTEMPLATE = @ID AND IDLIMATTRGROUPTYPE = @IDGT AND @NOW BETWEEN VALIDFROM AND VALIDTO
								AND MANDATORY = 'Y'";
                    lPars = new ParameterCollection(aDb);
                    lPars.AddLong("ID", aId);
                    lPars.AddLong("IDGT", aIdAttrGroupType);
                    lPars.AddDateTime("NOW", DateTime.Now);
                    lPars.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
                    lPars.AddString("U", aUser);
                    aDb.ExecuteNonQuery(lSql, lPars);
                }

                lSql = @"SELECT GROUPNAMEENG, GROUPNAMECZ FROM ID_LIMATTRGROUPTYPE WHERE IDLIMATTRGROUPTYPE = @IDGT";
                lPars = new ParameterCollection(aDb);
                lPars.AddLong("IDGT", aIdAttrGroupType);
                DataTable lTable = new DataTable();
                aDb.FillDataTable(lTable, lSql, lPars);
                // The group type row must exist; otherwise Rows[0] throws and everything rolls
                // back.
                string lDescrCZ = lTable.Rows[0]["GROUPNAMECZ"].ToString();
                string lDescrENG = lTable.Rows[0]["GROUPNAMEENG"].ToString();

                // With an empty dictionary, the section keeps the bare group names and gets no
                // attribute rows.
                if (aAttributes.Count > 0)
                {
                    List<string> lNames = new List<string>();
                    lPars = new ParameterCollection(aDb);
                    int lIdx = 0;
                    // One placeholder per key keeps the IN list parameterised. For example, keys
                    // "11" and "12" produce "IN (@A0, @A1)".
                    foreach (string lKey in aAttributes.Keys)
                    {
                        lNames.Add("@A" + lIdx);
                        lPars.AddLong("A" + lIdx, lKey);
                        lIdx++;
                    }
                    lSql = @"SELECT ORDERNUM, IDLIMATTRIBUTETYPE, LISTGROUPCODE FROM ID_LIMATTRIBUTETYPE 
								WHERE IDLIMATTRIBUTETYPE IN (" + string.Join(", ", lNames) + ") ORDER BY ORDERNUM";
                    lTable = new DataTable();
                    aDb.FillDataTable(lTable, lSql, lPars);
                    // Each value name is appended in ORDERNUM order, giving e.g. "Group > Value1 >
                    // Value2". The lookup uses the database id as text, so a key written
                    // differently, such as "011" for 11, is not found and throws.
                    foreach (DataRow lRow in lTable.Rows)
                    {
                        lDescrCZ += " > " + Lib.GetListItemName(aDb, lRow["LISTGROUPCODE"].ToString(), Convert.ToInt64(aAttributes[lRow["IDLIMATTRIBUTETYPE"].ToString()]), "CZ");
                        lDescrENG += " > " + Lib.GetListItemName(aDb, lRow["LISTGROUPCODE"].ToString(), Convert.ToInt64(aAttributes[lRow["IDLIMATTRIBUTETYPE"].ToString()]), "ENG");
                    }
                }

                lSql = @"INSERT INTO ID_PRODUCTTEMPLATTRGROUP (IDPRODUCTTEMPLATTRGROUP, IDPRODUCTTEMPLATE, IDLIMATTRGROUPTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, DESCRIPTION_CZ, DESCRIPTION_ENG, MANDATORY)
							  VALUES (ID_PRODUCTTEMPLATTRGROUP_SEQ.NEXTVAL, @IDT, @IDGT, @NOW, TO_DATE('1.1.2999', 'DD.MM.YYYY'), @U, @NOW, @DESCR_CZ, @DESCR_ENG, @MAND)
								RETURNING IDPRODUCTTEMPLATTRGROUP INTO @ID";
                lPars = new ParameterCollection(aDb);
                lPars.AddLong("IDT", aId);
                lPars.AddLong("IDGT", aIdAttrGroupType);
                lPars.AddString("DESCR_CZ", lDescrCZ);
                lPars.AddString("DESCR_ENG", lDescrENG);
                lPars.AddString("MAND", aReplaceMandatory ? "Y" : "N");
                lPars.AddDateTime("NOW", DateTime.Now);
                lPars.AddString("U", aUser);
                var lPar = lPars.AddLong("ID", null);
                lPar.Direction = ParameterDirection.Output;
                aDb.ExecuteNonQuery(lSql, lPars);
                long lIdGroup = Convert.ToInt64(lPar.Value);

                // One attribute row per dictionary entry is linked to the section id returned by
                // the insert above.
                lSql = @"INSERT INTO ID_PRODUCTTEMPLATTRIBUTE (IDPRODUCTTEMPLATTRIBUTE, IDPRODUCTTEMPLATTRGROUP, IDLIMATTRIBUTETYPE, CREATEDBY, CREATEDAT, IDLIST)
								VALUES (ID_PRODUCTTEMPLATTRIBUTE_SEQ.NEXTVAL, @IDG, @IDA, @U, @NOW, @IDL)";
                foreach (string lKey in aAttributes.Keys)
                {
                    lPars = new ParameterCollection(aDb);
                    lPars.AddLong("IDG", lIdGroup);
                    lPars.AddLong("IDA", lKey);
                    lPars.AddLong("IDL", aAttributes[lKey]);
                    lPars.AddDateTime("NOW", DateTime.Now);
                    lPars.AddString("U", aUser);
                    aDb.ExecuteNonQuery(lSql, lPars);
                }
                aDb.CommitTransaction();
            }
            catch (Exception ex)
            {
                aDb.RollbackTransaction();
                throw ex;
            }
        }
    }
}
