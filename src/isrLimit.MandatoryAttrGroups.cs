/*
 * Removes parts of a credit limit document item that conflict with its product, and keeps
 * mandatory attribute groups consistent when a partner is added to a drawing. RemoveConflicts
 * works through fixed steps: attribute groups, partner links on those groups, disallowed or
 * switched-off attributes, collateral links and covenant partner links. Each step finds rows with
 * a query, then passes each row to a per-row remover. ExistMultipleMandatoryAttrGroups reports
 * duplicated mandatory group types. The two AddMandatoryAttrGroupsForNewDrawing methods give a new
 * partner the mandatory group links that a source partner already has. Every query keeps only rows
 * whose VALIDFROM–VALIDTO window contains the current time.
 */
using System;
using System.Linq;
using System.Data;

using cz.belletix.db;
using cz.belletix.isor.Utils;

namespace cz.belletix.ISRCorporateBase {
    /// <summary>
    /// Objekt pro přístup k databázi, pro práci s corporate limity žádostí o úvěry
    /// </summary>
    public partial class isrLimit : isrDocumentItem {

        /// <summary>
        /// Removes everything on document item aIdDocumentItem that product aIdProduct of type
        /// aIdProductType no longer allows. The frame flag is computed once at the start and
        /// decides both the attribute group step and the collateral step. The later steps query the
        /// database again, so they only see rows that the earlier removals left valid.
        /// </summary>
        public static void RemoveConflicts(DBLib aDb, DBLib aWfDb, long aIdDocumentItem, long aIdProduct, long aIdProductType, string aUser) {
            DataTable result;
            ParameterCollection pc = new ParameterCollection(aDb);
            // Counts valid FRAME category rows for the new product or the product stored in
            // ID_CORPLIMITPROPERTY, but only when the two differ. If the new product 5 is FRAME
            // and the stored product 7 is not, one row matches and the count is 1. If both are
            // FRAME the count is 2; if they are equal it is 0. If no property row exists, the !=
            // comparison against NULL is not true and the count is 0. The stored row must still
            // hold the previous product when this runs, or no change is seen.
            string sql = @"SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C 
									JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
									WHERE T.CODE = 'FRAME' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO
									AND (C.IDPRODUCT = @IDP OR C.IDPRODUCT = (SELECT IDPRODUCT FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI)) 
									AND @IDP != (SELECT IDPRODUCT FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @IDDI)";
            pc.AddLong("IDP", aIdProduct);
            pc.AddLong("IDDI", aIdDocumentItem);
            pc.AddDateTime("NOW", DateTime.Now);
            // Only a count of exactly 1 counts as a switch to or from a frame product, so a switch
            // between two frame products gives false.
            bool frame = (aDb.GetLongResult(sql, pc) == 1);
            if (frame) {
                // pri zmene produktu z/na frame se odstrani vsechny skupiny atributu
                pc = new ParameterCollection(aDb);
                // In the frame case every valid group of the item is removed, whatever its type or
                // the product conditions.
                sql = "SELECT IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                pc.AddLong("IDDI", aIdDocumentItem);
                pc.AddDateTime("NOW", DateTime.Now);
                result = new DataTable();
                aDb.FillDataTable(result, sql, pc);
                foreach (DataRow row in result.Rows) {
                    RemoveAttrGroup(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]), aIdDocumentItem, aUser);
                }
            } else {
                // skupiny atributu, ktere produkt nepovoluje (MAXCOUNT = 0), se odstrani
                pc = new ParameterCollection(aDb);
                // Selects only groups whose type the new product's condition limits to MAXCOUNT =
                // 0, with both the group and the condition valid now.
                sql = @"SELECT G.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G JOIN ID_PRODUCTATTRGROUPCOND PC ON (PC.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND G.IDDOCUMENTITEM = @IDDI AND PC.MAXCOUNT = 0 AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO";
                pc.AddLong("IDP", aIdProduct);
                pc.AddLong("IDPT", aIdProductType);
                pc.AddLong("IDDI", aIdDocumentItem);
                pc.AddDateTime("NOW", DateTime.Now);
                result = new DataTable();
                aDb.FillDataTable(result, sql, pc);
                foreach (DataRow row in result.Rows) {
                    RemoveAttrGroup(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]), aIdDocumentItem, aUser);
                }
            }

            // u skupin atributu, ktere produkt nepovoluje, se odstrani vazby na partnery v ID_ATTRGROUPPARTNERREL
            pc = new ParameterCollection(aDb);
            // Finds partner links (group, partner pairs) on this item whose group type has
            // MAXCOUNT = 0 for the new product. Each row is one link, so a group linked to three
            // partners appears three times.
            sql = @"SELECT G.IDCORPLIMITATTRGROUP, REL.IDPARTNER FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL REL ON (REL.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) JOIN ID_PRODUCTATTRGROUPCOND PC ON (PC.IDLIMATTRGROUPTYPE = G.IDLIMATTRGROUPTYPE) WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND REL.IDDOCUMENTITEM = @IDDI AND PC.MAXCOUNT = 0 AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO";
            pc.AddLong("IDP", aIdProduct);
            pc.AddLong("IDPT", aIdProductType);
            pc.AddLong("IDDI", aIdDocumentItem);
            pc.AddDateTime("NOW", DateTime.Now);
            result = new DataTable();
            aDb.FillDataTable(result, sql, pc);
            // The same count query is reused for every row; only its parameters are rebuilt inside
            // the loop.
            sql = "SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL WHERE IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            foreach (DataRow row in result.Rows) {
                RemoveOthAttrGroupPartnerRel(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]), Convert.ToInt64(row["IDPARTNER"]), aIdDocumentItem, false, aUser);
                pc = new ParameterCollection(aDb);
                pc.AddLong("IDG", row["IDCORPLIMITATTRGROUP"]);
                pc.AddDateTime("NOW", DateTime.Now);
                // pokud slo o posledniho partnera vazaneho ke skupine atributu, odstrani se cela skupina
                if (aDb.GetLongResult(sql, pc) == 0) {
                    RemoveAttrGroup(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]), aIdDocumentItem, aUser);
                }
            }

            // atributy, ktere jsou na produktu nastaveny jako DISALLOWED, se odstrani
            pc = new ParameterCollection(aDb);
            // Selects valid attributes of this item's valid groups whose attribute type the
            // product condition marks DISALLOWED = 'Y'. The group id is read along with them for
            // the clean-up below.
            sql = @"SELECT A.IDCORPLIMITATTRIBUTE,A.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G
							JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)
							JOIN ID_PRODUCTATTRIBUTECOND PC ON (PC.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE)
							WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND G.IDDOCUMENTITEM = @IDDI AND PC.DISALLOWED = 'Y'
							AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO";
            pc.AddLong("IDP", aIdProduct);
            pc.AddLong("IDPT", aIdProductType);
            pc.AddLong("IDDI", aIdDocumentItem);
            pc.AddDateTime("NOW", DateTime.Now);
            result = new DataTable();
            aDb.FillDataTable(result, sql, pc);
            foreach (DataRow row in result.Rows) {
                RemoveAttribute(aDb, aWfDb, aIdDocumentItem, Convert.ToInt64(row["IDCORPLIMITATTRIBUTE"]), aUser);
            }
            // u dotcenych skupin atributu se odstrani neviditelne atributy
            foreach (object group in result.AsEnumerable().Select(r => r["IDCORPLIMITATTRGROUP"]).Distinct()) {
                RemoveInvisibleAttributes(aDb, Convert.ToInt64(group), aUser, "ENG");
            }

            // atributy s hodnotou, ktera je na produktu vypnuta (ID_PRODUCTATTRLISTOFF), se odstrani
            pc = new ParameterCollection(aDb);
            // Selects attributes whose chosen list value (A.IDLIST) equals a value that
            // ID_PRODUCTATTRLISTOFF switches off for this product and attribute type.
            sql = @"SELECT A.IDCORPLIMITATTRIBUTE,A.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRGROUP G
							JOIN ID_CORPLIMITATTRIBUTE A ON (A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP)
							JOIN ID_PRODUCTATTRLISTOFF PC ON (PC.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE)
							WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND G.IDDOCUMENTITEM = @IDDI AND PC.IDLISTITEMOFF = A.IDLIST
							AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO";
            pc.AddLong("IDP", aIdProduct);
            pc.AddLong("IDPT", aIdProductType);
            pc.AddLong("IDDI", aIdDocumentItem);
            pc.AddDateTime("NOW", DateTime.Now);
            result = new DataTable();
            aDb.FillDataTable(result, sql, pc);
            foreach (DataRow row in result.Rows) {
                RemoveAttribute(aDb, aWfDb, aIdDocumentItem, Convert.ToInt64(row["IDCORPLIMITATTRIBUTE"]), aUser);
            }
            // u dotcenych skupin atributu se odstrani neviditelne atributy
            foreach (object group in result.AsEnumerable().Select(r => r["IDCORPLIMITATTRGROUP"]).Distinct()) {
                RemoveInvisibleAttributes(aDb, Convert.ToInt64(group), aUser, "ENG");
            }

            // vazby na zajisteni, ktere nebudou povoleny, se odstrani
            if (frame) {
                pc = new ParameterCollection(aDb);
                sql = "SELECT * FROM ID_CORPLIMITCOLLATERALREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                pc.AddLong("IDDI", aIdDocumentItem);
                pc.AddDateTime("NOW", DateTime.Now);
                result = new DataTable();
                aDb.FillDataTable(result, sql, pc);
                foreach (DataRow row in result.Rows) {
                    // When Format.IsValidNumber rejects the text of IDCORPSUBLIMIT, 0 is passed as
                    // the sublimit id instead of converting the column.
                    long idLimitCollateral = Format.IsValidNumber(row["IDCORPSUBLIMIT"].ToString()) ? Convert.ToInt64(row["IDCORPSUBLIMIT"]) : (long)0;
                    RemoveDocumentCollLimitRel(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITCOLLATERAL"]), aIdDocumentItem, idLimitCollateral, aUser);
                }
            } else {
                pc = new ParameterCollection(aDb);
                sql = @"SELECT R.IDCORPLIMITCOLLATERAL, R.IDCORPSUBLIMIT FROM ID_CORPLIMITCOLLATERALREL R JOIN ID_CORPLIMITCOLLATERAL  C ON (C.IDCORPLIMITCOLLATERAL = R.IDCORPLIMITCOLLATERAL) JOIN ID_PRODUCTCOLLATERALCOND  PC ON (PC.IDCOLLATERALTYPE = C.IDCOLLATERALTYPE) WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND R.IDDOCUMENTITEM = @IDDI AND PC.DISALLOWED = 'Y' AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO";
                pc.AddLong("IDP", aIdProduct);
                pc.AddLong("IDPT", aIdProductType);
                pc.AddLong("IDDI", aIdDocumentItem);
                pc.AddDateTime("NOW", DateTime.Now);
                result = new DataTable();
                aDb.FillDataTable(result, sql, pc);
                foreach (DataRow row in result.Rows) {
                    // Uses the same fallback to 0 for a sublimit value that is not a valid number.
                    long idLimitCollateral = Format.IsValidNumber(row["IDCORPSUBLIMIT"].ToString()) ? Convert.ToInt64(row["IDCORPSUBLIMIT"]) : (long)0;
                    RemoveDocumentCollLimitRel(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITCOLLATERAL"]), aIdDocumentItem, idLimitCollateral, aUser);
                }
            }

            // vazby kovenantu na partnery, ktere produkt nepovoluje, se odstrani
            pc = new ParameterCollection(aDb);
            // Selects covenant partner links on this item whose covenant, joined by C.IDCOVENANT
            // to the condition's IDCOVENANTTYPE, the product marks DISALLOWED = 'Y'. The covenant,
            // the link and the condition must all be valid now.
            sql = @"SELECT R.* FROM ID_CORPLIMITCOVENANT C JOIN ID_COVENANTPARTNERREL R ON (R.IDCORPLIMITCOVENANT = C.IDCORPLIMITCOVENANT) JOIN ID_PRODUCTCOVENANTCOND  PC ON (PC.IDCOVENANTTYPE = C.IDCOVENANT) WHERE PC.IDLISTPRODUCT = @IDP AND PC.IDLISTPRODUCTTYPE = @IDPT AND R.IDDOCUMENTITEM = @IDDI AND PC.DISALLOWED = 'Y' AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";
            pc.AddLong("IDP", aIdProduct);
            pc.AddLong("IDPT", aIdProductType);
            pc.AddLong("IDDI", aIdDocumentItem);
            pc.AddDateTime("NOW", DateTime.Now);
            result = new DataTable();
            aDb.FillDataTable(result, sql, pc);
            foreach (DataRow row in result.Rows) {
                RemoveCovenantPartnerRel(aDb, aWfDb, Convert.ToInt64(row["IDCORPLIMITCOVENANT"]), Convert.ToInt64(row["IDPARTNER"]), aIdDocumentItem, aUser);
            }
        }

        /// <summary>
        /// Returns true when any attribute group type that the current product marks mandatory has
        /// more than one valid group. The count covers only groups of this document item. A
        /// product with no mandatory types returns false.
        /// </summary>
        public bool ExistMultipleMandatoryAttrGroups() {
            // Reads the distinct mandatory group types from the product conditions of this
            // instance's IdProduct and IdProductType.
            ParameterCollection pc = new ParameterCollection(DB);
            string sql = "SELECT DISTINCT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            pc.AddLong("IDP", IdProduct);
            pc.AddLong("IDPT", IdProductType);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable groups = new DataTable();
            DB.FillDataTable(groups, sql, pc);
            // Counts the valid groups of one type on this item (mID). The loop stops at the first
            // type with a count of 2 or more.
            sql = "SELECT COUNT(1) FROM ID_CORPLIMITATTRGROUP G WHERE G.IDLIMATTRGROUPTYPE = @IDGT AND G.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";

            foreach (DataRow row in groups.Rows) {
                pc = new ParameterCollection(DB);
                pc.AddLong("IDGT", row["IDLIMATTRGROUPTYPE"]);
                pc.AddLong("IDDI", mID);
                pc.AddDateTime("NOW", DateTime.Now);
                if (DB.GetLongResult(sql, pc) > 1) {
                    return true;
                }
            }
            return false;
        }

        // novy partner se priradi ke stejnym povinnym skupinam atributu, jako ma zdrojovy partner
        public void AddMandatoryAttrGroupsForNewDrawing(long aIdPartnerNew, long aIdPartnerSrc, string aUser) {
            // Reads the source partner's valid links to valid mandatory groups (AG.MANDATORY =
            // 'Y') of this item, together with each group's type.
            ParameterCollection pc = new ParameterCollection(DB);
            string sql = "SELECT REL.IDCORPLIMITATTRGROUP, AG.IDLIMATTRGROUPTYPE FROM ID_ATTRGROUPPARTNERREL REL JOIN ID_CORPLIMITATTRGROUP AG ON (AG.IDCORPLIMITATTRGROUP = REL.IDCORPLIMITATTRGROUP) WHERE AG.MANDATORY = 'Y' AND REL.IDPARTNER = @IDP AND AG.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN AG.VALIDFROM AND AG.VALIDTO";
            pc.AddLong("IDP", aIdPartnerSrc);
            pc.AddLong("IDDI", mID);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable srcAttrGroups = new DataTable();
            DB.FillDataTable(srcAttrGroups, sql, pc);
            string msg;
            foreach (DataRow row in srcAttrGroups.Rows) {
                // Type ids above 10000 go through AddOthAttrGroupPartnerRel, which takes no
                // sublimit. Lower ids go through AddAttrGroupPartnerRel. Each source link row
                // gives one call for the new partner on the same group.
                if (Convert.ToInt64(row["IDLIMATTRGROUPTYPE"]) > 10000) {
                    AddOthAttrGroupPartnerRel(DB, mWfDB, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]), aIdPartnerNew, mID, false, aUser);
                } else {
                    // The sublimit is passed as null, and the message returned through msg is not
                    // used.
                    AddAttrGroupPartnerRel(DB, mWfDB, Convert.ToInt64(row["IDCORPLIMITATTRGROUP"]), aIdPartnerNew, mID, null, false, aUser, out msg);
                }
            }
        }

        /// <summary>
        /// Links the new partner to a mandatory group for each mandatory group type that the
        /// product conditions require for the sublimits the new partner holds on this item. It
        /// reuses the source partner's group of that type when one exists, and creates a group
        /// otherwise. The new partner's links to its sublimits must already be valid, or no types
        /// are found and nothing is added.
        /// </summary>
        public void AddMandatoryAttrGroupsForNewDrawingFrame(long aIdPartnerNew, long aIdPartnerSrc, string aUser) {
            ParameterCollection pc = new ParameterCollection(DB);
            // Reads the source partner's valid mandatory groups and their types. These serve as a
            // lookup of groups that can be reused.
            string sql = "SELECT REL.IDCORPLIMITATTRGROUP, AG.IDLIMATTRGROUPTYPE FROM ID_ATTRGROUPPARTNERREL REL JOIN ID_CORPLIMITATTRGROUP AG ON (AG.IDCORPLIMITATTRGROUP = REL.IDCORPLIMITATTRGROUP) WHERE AG.MANDATORY = 'Y' AND REL.IDPARTNER = @IDP AND AG.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN AG.VALIDFROM AND AG.VALIDTO";
            pc.AddLong("IDP", aIdPartnerSrc);
            pc.AddLong("IDDI", mID);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable srcAttrGroups = new DataTable();
            DB.FillDataTable(srcAttrGroups, sql, pc);

            // pro kazdy povinny typ skupiny atributu z podminek sublimitu partnera se partnerovi priradi skupina
            pc = new ParameterCollection(DB);
            // Keeps only mandatory group types whose condition's IDLISTSUBLIMIT is the sublimit
            // product of a valid sublimit of this item that is validly linked to the new partner.
            sql = "SELECT DISTINCT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLISTSUBLIMIT IN (SELECT SL.IDSUBLIMITPRODUCT FROM ID_CORPSUBLIMIT SL JOIN ID_CORPLIMITPARTNERREL REL ON (REL.IDCORPSUBLIMIT = SL.IDCORPSUBLIMIT) WHERE REL.IDPARTNER = @IDPAR AND SL.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO)";
            pc.AddLong("IDP", IdProduct);
            pc.AddLong("IDPT", IdProductType);
            pc.AddLong("IDPAR", aIdPartnerNew);
            pc.AddLong("IDDI", mID);
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable typesInCondition = new DataTable();
            DB.FillDataTable(typesInCondition, sql, pc);
            // Per type, finds the new partner's valid sublimits on this item whose sublimit
            // product has a mandatory condition for that type (bound through @IDGT in the loop).
            sql = "SELECT SL.IDCORPSUBLIMIT FROM ID_CORPSUBLIMIT SL JOIN ID_CORPLIMITPARTNERREL REL ON (REL.IDCORPSUBLIMIT = SL.IDCORPSUBLIMIT) WHERE REL.IDPARTNER = @IDPAR AND SL.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO AND @NOW BETWEEN SL.VALIDFROM AND SL.VALIDTO AND SL.IDSUBLIMITPRODUCT IN (SELECT IDLISTSUBLIMIT FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND IDLIMATTRGROUPTYPE = @IDGT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
            long idAttrGroup;
            string msg;
            foreach (DataRow row in typesInCondition.Rows) {
                // Looks up a source group of the same type in memory. If the source has several
                // groups of that type, the first row found is taken.
                DataRow[] cpyFrom = srcAttrGroups.Select("IDLIMATTRGROUPTYPE = " + row["IDLIMATTRGROUPTYPE"].ToString());
                if (cpyFrom.Length > 0) {
                    idAttrGroup = Convert.ToInt64(cpyFrom[0]["IDCORPLIMITATTRGROUP"]);
                } else {
                    // No source group of this type exists, so a new group is created. The type id
                    // threshold of 10000 picks the creating method, as for the links.
                    if (Convert.ToInt64(row["IDLIMATTRGROUPTYPE"]) > 10000) {
                        idAttrGroup = AddOthAttrGroup(DB, mWfDB, Convert.ToInt64(row["IDLIMATTRGROUPTYPE"]), mID, true, aUser);
                    } else {
                        idAttrGroup = AddAttrGroup(DB, mWfDB, Convert.ToInt64(row["IDLIMATTRGROUPTYPE"]), mID, true, aUser, out msg);
                    }
                }
                pc = new ParameterCollection(DB);
                DataTable subLimits = new DataTable();
                pc.AddLong("IDP", IdProduct);
                pc.AddLong("IDPT", IdProductType);
                pc.AddLong("IDPAR", aIdPartnerNew);
                pc.AddLong("IDDI", mID);
                pc.AddLong("IDGT", row["IDLIMATTRGROUPTYPE"]);
                pc.AddDateTime("NOW", DateTime.Now);
                // One link is added per matching sublimit. For example, a type required by two of
                // the partner's sublimits gives two AddAttrGroupPartnerRel calls, each with its
                // own IDCORPSUBLIMIT.
                DB.FillDataTable(subLimits, sql, pc);
                foreach (DataRow subLimit in subLimits.Rows) {
                    if (Convert.ToInt64(row["IDLIMATTRGROUPTYPE"]) > 10000) {
                        // AddOthAttrGroupPartnerRel takes no sublimit, so it is called once per
                        // matching sublimit with the same arguments.
                        AddOthAttrGroupPartnerRel(DB, mWfDB, idAttrGroup, aIdPartnerNew, mID, false, aUser);
                    } else {
                        AddAttrGroupPartnerRel(DB, mWfDB, idAttrGroup, aIdPartnerNew, mID, subLimit["IDCORPSUBLIMIT"], false, aUser, out msg);
                    }
                }
            }
        }
    }
}
