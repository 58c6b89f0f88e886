/*
 * Manages the financed and in-group flags of partners in an approval folder's group, and builds
 * partner tables for display and export. The two edit methods update one row of ID_LMGROUPMEMBER
 * each; marking a partner financed also saves a client review for that partner in the folder's
 * C_NRD/001 document. The readers pick the approved C_OLI/001 or C_NRD/001 document once the main
 * approval procedure is closed or approved, and otherwise the folder's current one.
 * GetAPPartnersForExport loads the financed partners, then fills each row from
 * GetPartnerInternalLimit and from the partner's client review. Most queries keep only rows whose
 * VALIDFROM–VALIDTO range contains the query date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using cz.belletix.db;
using RB.Isor.Common.Lists;
using RM;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrEssApprovalFolder : isrFolder
	{
		#region EditLMGroupMemberFinanced
		/// <summary>
		/// Sets FINANCED on the partner's member row in the group that belongs to this folder and
		/// its latest main approval procedure. The scalar subquery must yield at most one group; if
		/// it yields none, no row is updated and the review is still saved when aFinanced is true.
		/// </summary>
		public static void EditLMGroupMemberFinanced(DBLib aDb, long aIdFolder, long aIdPartner, bool aFinanced, long aIdUser, string aUser)
		{
			// Only the group of the latest main approval procedure is changed, so groups of
			// earlier procedures keep their flags.
			long idApprovalProcedure = GetLatestIdMainApprovalProcedure(aDb, aIdFolder);

			string sqlCommand =
				@"UPDATE ID_LMGROUPMEMBER SET FINANCED = @FIN, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								  WHERE IDPARTNER = @IDP AND IDLMGROUP = (SELECT IDLMGROUP FROM ID_LMGROUP WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP)";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			// Stored as 'Y'/'N' because every reader below filters members with M.FINANCED = 'Y'.
			sqlParams.AddString("FIN", aFinanced ? "Y" : "N");
			sqlParams.AddLong("IDP", aIdPartner);
			sqlParams.AddLong("IDF", aIdFolder);
			sqlParams.AddLong("IDAP", idApprovalProcedure);
			sqlParams.AddString("U", aUser);
			sqlParams.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sqlCommand, sqlParams);

			// Only switching a partner to financed writes a review; setting it to not financed
			// leaves any saved review in place.
			if (aFinanced)
			{
				// The partner's rating model, rating, rating approval date and CRS come from the
				// subject directory at this moment, not from the folder.
				RB.Isor.Common.Services.Partner partner = RB.Isor.Common.Services.SubjectDirectory.GetPartnerByIdPartner(aDb, aIdPartner, aUser);
				long idRevDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001");
				// The rating type id is looked up from partner.RatingModel and passed both as the
				// review's rating type and as the type used to resolve the valid customer rating.
				isrNextReviewDoc.SaveClientReview(aDb, idRevDoc, aIdPartner, RB.Isor.Common.Lists.RatingType.GetIdByCodeSafe(aDb, partner.RatingModel),
					GetValidCustomerRating(aDb, RB.Isor.Common.Lists.Rating.GetIdRatingByNameSafe(aDb, RatingSegment.Customer, partner.Rating), RB.Isor.Common.Lists.RatingType.GetIdByCodeSafe(aDb, partner.RatingModel)),
					partner.RatingApprovalDate, null, null, ListDb.GetIdListItemByCode(partner.Crs, "C_NRD_CRS"),
					null, null, null,
					null, null, null, aIdUser, aUser, false, null);
			}
		}
		#endregion
		#region EditLMGroupMemberInGroup
		/// <summary>
		/// Unlike the financed edit, the group is addressed directly by its id, so no approval
		/// procedure lookup is needed.
		/// </summary>
		public static void EditLMGroupMemberInGroup(DBLib aDb, long aIdLMGroup, long aIdPartner, bool aIsInGroup, string aUser)
		{
			string sqlCommand = "UPDATE ID_LMGROUPMEMBER SET OUTFROMGROUP = @OUTGR, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDPARTNER = @IDP AND IDLMGROUP = @IDG";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			// OUTFROMGROUP is the inverse of the argument: aIsInGroup = true stores 'N', false
			// stores 'Y'.
			sqlParams.AddString("OUTGR", aIsInGroup ? "N" : "Y");
			sqlParams.AddLong("IDP", aIdPartner);
			sqlParams.AddLong("IDG", aIdLMGroup);
			sqlParams.AddString("U", aUser);
			sqlParams.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(sqlCommand, sqlParams);
		}
		#endregion
		#region GetAPFinancedPartners
		/// <summary>
		/// Passing null means the GRAVITY and REQUESTDESCR columns are left out of the result.
		/// </summary>
		public static DataTable GetAPFinancedPartners(DBLib aDb, long aIdApprovalProcedure)
		{
			return GetAPFinancedPartners(aDb, aIdApprovalProcedure, null);
		}

		public static DataTable GetAPFinancedPartners(DBLib aDb, long aIdApprovalProcedure, long? aIdLimitOverview)
		{
			// The extra columns reference @IDDOC, which is added below only under the same
			// HasValue check, so the text and the parameters stay in step.
			string gravity = aIdLimitOverview.HasValue ? ", RM_CorpLimit_pkg.GetPartnerGravity(M.IDPARTNER, @IDDOC) GRAVITY, RM_CorpLimit_pkg.GetPartnerRequest(M.IDPARTNER, @IDDOC) REQUESTDESCR" : "";
			// The inner query sorts by name and the outer one numbers rows with ROWNUM, so
			// PARTNERNUM follows name order: the first name alphabetically gets "#1", the next
			// "#2". Names: partner types 1 and 3 use NAME, type 4 applies the same rule to
			// IDPARTNERTYPE2, all others use surname and first name.
			string sqlCommand =
				@"SELECT AUX.*, '#'||TO_CHAR(ROWNUM) PARTNERNUM FROM (SELECT M.IDLMGROUPMEMBER, M.IDPARTNER, M.MAINPARTNER, M.OUTFROMGROUP, M.IDSUBFOLDER, P.CODE IDSD, M.CLIENTTYPECODE,
								DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
								DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT, 
								DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER, 
								DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNERFULLDISPLAY,
								DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR,
								DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE, P.COUNTRY_OF_RISK, CRI.IDCOUNTRY ID_COUNTRY_OF_RISK" + gravity + @",
								P.COCONUT, M.REG_SMLUV
								FROM ID_LMGROUPMEMBER M 
								JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP) 
								JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER) 
								LEFT JOIN RM_COUNTRY CRI ON CRI.CODE = P.COUNTRY_OF_RISK
								WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y' 
								ORDER BY PARTNERNAME) AUX";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			sqlParams.AddLong("IDAP", aIdApprovalProcedure);
			if (aIdLimitOverview.HasValue)
			{
				sqlParams.AddLong("IDDOC", aIdLimitOverview.Value);
			}
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlCommand, sqlParams);
			return dt;
		}

		/// <summary>
		/// Maps IDPARTNER (as text) to its "#n" number from GetAPFinancedPartners without gravity
		/// columns.
		/// </summary>
		public static Dictionary<string, string> GetPartnerNumsForExport(DBLib aDb, long aIdApprovalProcedure)
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			foreach (DataRow dr in GetAPFinancedPartners(aDb, aIdApprovalProcedure).Rows)
			{
				// A partner with several financed member rows keeps the first number met, which is
				// the lowest in name order.
				if (!ret.ContainsKey(dr["IDPARTNER"].ToString()))
				{
					ret.Add(dr["IDPARTNER"].ToString(), dr["PARTNERNUM"].ToString());
				}
			}
			return ret;
		}
		#endregion
		#region GetCoSigners
		/// <summary>
		/// Returns partners linked by relation type 2 to live, non-cancelled items of the limit
		/// document, leaving out anyone already financed in this approval procedure, so a partner
		/// never appears both here and in GetAPFinancedPartners.
		/// </summary>
		public static DataTable GetCoSigners(DBLib aDb, long aIdApprovalProcedure)
		{
			long idFolder = isrFolder.GetIdFolderFromIdApprovalProcedure(aDb, aIdApprovalProcedure);
			// A closed procedure reads the C_OLI/001 document approved with it; an open one reads
			// the folder's current document.
			long idDoc = IsMainApprovalProcedureClosed(aDb, aIdApprovalProcedure) ? isrFolder.GetApprovedDocumentId(aDb, idFolder, aIdApprovalProcedure, "C_OLI/001") : isrFolder.GetFolderDocumentId(aDb, idFolder, false, "C_OLI/001");

			string sqlCommand =
				@"SELECT P.IDPARTNER, P.CODE IDSD, 
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
										 DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT, 
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER, 
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNERFULLDISPLAY, 
										 REL.REG_SMLUV
								  FROM ID_CORPLIMITPARTNERREL REL 
									   JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENTITEM = REL.IDDOCUMENTITEM) 
									   JOIN RM_PARTNER P ON (P.IDPARTNER = REL.IDPARTNER) 
									   JOIN RM_DOCUMENTITEMSTATETYPE DOITS ON (DI.IDDOCUMENTITEMSTATETYPE = DOITS.IDDOCUMENTITEMSTATETYPE)
								  WHERE DI.IDDOCUMENT = @IDDOC 
										AND REL.IDCORPLIMITPARTNERRELTYPE = 2 
										AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
										AND DOITS.CODE != 'CANCELED'
										AND P.IDPARTNER NOT IN (SELECT M.IDPARTNER FROM ID_LMGROUPMEMBER M JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP) WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y') 
								  ORDER BY PARTNERNAME";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			sqlParams.AddLong("IDDOC", idDoc);
			sqlParams.AddLong("IDAP", aIdApprovalProcedure);
			// Relation validity is checked against the application server's current time.
			sqlParams.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlCommand, sqlParams);
			return dt;
		}
		#endregion

		/// <summary>
		/// Returns partners linked by relation type 1 to items whose LIMITSECTION value is 'RBCZ'
		/// and which carry at least one currently valid request description with one of the four
		/// listed list codes.
		/// </summary>
		public static DataTable GetSignificantDrawingPartners(DBLib aDb, long aIdApprovalProcedure)
		{
			long idFolder = isrFolder.GetIdFolderFromIdApprovalProcedure(aDb, aIdApprovalProcedure);
			// Same document choice as GetCoSigners: approved document when closed, current one
			// otherwise.
			long idDoc = IsMainApprovalProcedureClosed(aDb, aIdApprovalProcedure) ? isrFolder.GetApprovedDocumentId(aDb, idFolder, aIdApprovalProcedure, "C_OLI/001") : isrFolder.GetFolderDocumentId(aDb, idFolder, false, "C_OLI/001");

			// DISTINCT keeps one row per partner even when the partner is linked to several
			// matching items.
			string sqlCommand =
				@"SELECT DISTINCT P.IDPARTNER, RM_Partner_pkg.GetPartnerSiebel(P.IDPARTNER) PARTYID,
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
										 DECODE(P.IDPARTNERTYPE, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, 4, DECODE(P.IDPARTNERTYPE2, 1, P.IDENTNUMBER, 3, P.IDENTNUMBER, P.IDENTIFICATIONNUMBER), P.IDENTIFICATIONNUMBER) PARTNERIDENT, 
										 DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER
								FROM ID_CORPLIMITPARTNERREL REL 
								JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENTITEM = REL.IDDOCUMENTITEM
								JOIN RM_PARTNER P ON P.IDPARTNER = REL.IDPARTNER
								JOIN RM_DOCUMENTITEMSTATETYPE DOITS ON DI.IDDOCUMENTITEMSTATETYPE = DOITS.IDDOCUMENTITEMSTATETYPE
								JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
								WHERE DI.IDDOCUMENT = @IDDOC 
									AND REL.IDCORPLIMITPARTNERRELTYPE = 1 
									AND @NOW BETWEEN REL.VALIDFROM AND REL.VALIDTO
									AND DOITS.CODE != 'CANCELED'
									AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ'
									AND (SELECT COUNT(1) FROM ID_REQUESTDESCRIPTION R  
										JOIN RM_LIST l ON L.IDLIST = R.IDLIST
										WHERE R.IDDOCUMENTITEM = CP.IDDOCUMENTITEM AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO
										AND L.CODE IN ('C_TC_RQ01','C_TC_RQ02','C_TC_RQ04','C_TC_RQ06')) > 0
								ORDER BY PARTNERNAME";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			sqlParams.AddLong("IDDOC", idDoc);
			sqlParams.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlCommand, sqlParams);
			return dt;
		}

		/// <summary>
		/// Returns the partner's internal limit in EUR, valid at aDateForRate, as the sum of two
		/// parts. Items whose product has no category of type 1 add their NEWEUR value; items whose
		/// product does have one add the EUR sum of their sublimits, capped at that item's NEWEUR.
		/// Both parts skip state type 4 items, products in category types 6 or 8, and items outside
		/// the 'RBCZ' section.
		/// </summary>
		private static decimal GetPartnerInternalLimit(DBLib aDb, long aIdPartner, long aIdDocument, DateTime aDateForRate)
		{
			string sqlCommand = 
				@"SELECT SUM(NEWEUR) FROM (
									SELECT DISTINCT DI.IDDOCUMENTITEM,
									NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO 
											AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')),0) AS NEWEUR 
									FROM RM_DOCUMENTITEM DI
									JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									LEFT JOIN ID_PRODUCTCATEGORY PC ON PC.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND PC.IDPRODUCTCATEGORYTYPE = 1
									JOIN ID_CORPLIMITPARTNERREL P ON P.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
									WHERE DI.IDDOCUMENT = @IDLIO AND DI.IDDOCUMENTITEMTYPE = 100800 AND DI.IDDOCUMENTITEMSTATETYPE <> 4 AND PC.IDPRODUCTCATEGORY IS NULL
									AND P.IDCORPLIMITPARTNERRELTYPE = 1 AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO AND P.IDPARTNER = @IDP 
									AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPRODUCTCATEGORYTYPE IN (6, 8))
									AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO 
											AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ')";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			sqlParams.AddLong("IDP", aIdPartner);
			sqlParams.AddLong("IDLIO", aIdDocument);
			sqlParams.AddDateTime("NOW", aDateForRate);
			decimal ret;
			try
			{
				// SUM over no rows returns NULL, which Convert.ToDecimal rejects; the catch turns
				// that, and any other failure of this query, into 0.
				ret = Convert.ToDecimal(aDb.GetObject(sqlCommand, sqlParams));
			}
			catch (Exception)
			{
				ret = 0;
			}

			// Rows are ordered by IDDOCUMENTITEM so that all sublimits of one item come in a row;
			// the loop below depends on this to detect where one item ends.
			sqlCommand = 
				@"SELECT DISTINCT SL.IDCORPSUBLIMIT, NVL(SL.NEW, 0) NEW, NVL(C.CODE, 'CZK') CURRENCY, DI.IDDOCUMENTITEM, 
									NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO 
											AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')),0) AS FRAME_NEWEUR
							  FROM RM_DOCUMENTITEM DI
							  JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							  JOIN ID_PRODUCTCATEGORY PC ON PC.IDPRODUCT = CP.IDPRODUCT AND @NOW BETWEEN PC.VALIDFROM AND PC.VALIDTO AND PC.IDPRODUCTCATEGORYTYPE = 1
							  JOIN ID_CORPSUBLIMIT SL ON SL.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							  JOIN ID_CORPLIMITPARTNERREL P ON P.IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND P.IDCORPSUBLIMIT = SL.IDCORPSUBLIMIT
							  LEFT JOIN RM_CURRENCY C ON C.IDCURRENCY = SL.IDCURRENCY
							  WHERE DI.IDDOCUMENT = @IDLIO AND DI.IDDOCUMENTITEMTYPE = 100800 AND DI.IDDOCUMENTITEMSTATETYPE <> 4
									AND P.IDCORPLIMITPARTNERRELTYPE = 1 AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO AND P.IDPARTNER = @IDP 
									AND CP.IDPRODUCT NOT IN (SELECT IDPRODUCT FROM ID_PRODUCTCATEGORY WHERE @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPRODUCTCATEGORYTYPE IN (6, 8))
									AND (SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = DI.IDDOCUMENTITEM AND @NOW BETWEEN VALIDFROM AND VALIDTO 
											AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) = 'RBCZ'
								ORDER BY DI.IDDOCUMENTITEM";
			sqlParams = new ParameterCollection(aDb);
			sqlParams.AddLong("IDP", aIdPartner);
			sqlParams.AddLong("IDLIO", aIdDocument);
			sqlParams.AddDateTime("NOW", aDateForRate);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlCommand, sqlParams);
			// -1 never matches a real item id, so the first row always starts a new group; the
			// flush at that point adds Math.Min(0, 0) = 0.
			long idOldCoreProduct = -1;
			long idCoreProduct;
			decimal maxCoreProduct = 0;
			decimal sumSubProduct = 0;
			foreach(DataRow dr in dt.Rows)
			{
				idCoreProduct = Convert.ToInt64(dr["IDDOCUMENTITEM"]);
				if (idCoreProduct != idOldCoreProduct)
				{
					// Closes the previous item: for example an item with NEWEUR 100 and sublimits
					// worth 60 and 70 EUR adds Math.Min(100, 130) = 100, while sublimits of 30 and
					// 20 add 50.
					ret += Math.Min(maxCoreProduct, sumSubProduct);
					maxCoreProduct = Convert.ToDecimal(dr["FRAME_NEWEUR"]);
					idOldCoreProduct = idCoreProduct;
					sumSubProduct = 0;
				}
				// Each sublimit amount is converted from its own currency, CZK when none is set,
				// at aDateForRate before summing.
				sumSubProduct += CurrencyRate.GetAmountInEUR(aDb, Convert.ToDecimal(dr["NEW"]), dr["CURRENCY"].ToString(), aDateForRate);
			}
			// Adds the last item, which no change of id closes; with no rows this adds 0.
			ret += Math.Min(maxCoreProduct, sumSubProduct);
			return ret;
		}

		/// <summary>
		/// Builds one export row per financed partner. ILEUR, RATING, OVERALL, WCV, APPROVED, CRS
		/// and CNB start as NULL columns and are filled row by row in the loop.
		/// </summary>
		public static DataTable GetAPPartnersForExport(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aLanguage)
		{
			// The approval state decides both the documents read and the date used for the limit.
			bool isApproved = IsMainApprovalProcedureApproved(aDb, aIdApprovalProcedure);
			long idRevDoc = isApproved ? isrFolder.GetApprovedDocumentId(aDb, aIdFolder, aIdApprovalProcedure, "C_NRD/001") : isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001");
			long idLim = isApproved ? isrFolder.GetApprovedDocumentId(aDb, aIdFolder, aIdApprovalProcedure, "C_OLI/001") : isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");
			string sqlCommand =
				@"SELECT M.IDPARTNER, P.CODE IDSD, 
								DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME, 
								S.SIEBELNUMBER SIEBEL, NULL COCONUT, NULL MIDAS, NULL OWNERSHIP, NULL RATING, NULL APPROVED, NULL ILEUR, NULL OVERALL, NULL WCV, NULL COUNTRY, NULL CNB, NVL(P.FIN_INST, 'N') FI ,
								NULL CRS
								FROM ID_LMGROUPMEMBER M 
								JOIN ID_LMGROUP G ON (G.IDLMGROUP = M.IDLMGROUP) 
								JOIN RM_PARTNER P ON (P.IDPARTNER = M.IDPARTNER) 
								LEFT JOIN RM_PARTNERSIEBEL S ON S.IDPARTNER = P.IDPARTNER AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO
								WHERE G.IDAPPROVALPROCEDURE = @IDAP AND M.FINANCED = 'Y' 
								ORDER BY PARTNERNAME";
			ParameterCollection sqlParams = new ParameterCollection(aDb);
			sqlParams.AddLong("IDAP", aIdApprovalProcedure);
			sqlParams.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sqlCommand, sqlParams);
			// Each row issues its own limit queries and review lookup, so the database work grows
			// with the number of financed partners.
			foreach(DataRow dr in dt.Rows)
			{
				// An approved procedure values the limit at its approval date; otherwise the
				// current time is used for both validity and exchange rates.
				dr["ILEUR"] = GetPartnerInternalLimit(aDb, Convert.ToInt64(dr["IDPARTNER"]), idLim, isApproved ? GetApprovalDate(aDb, aIdApprovalProcedure).Value : DateTime.Now);
				// Without a review row for the partner, the rating, date, CRS and CNB columns stay
				// NULL.
				DataRow pr = isrNextReviewDoc.GetClientReview(aDb, idRevDoc, Convert.ToInt64(dr["IDPARTNER"]), aLanguage);
				if (pr != null)
				{
					// FI comes from P.FIN_INST with 'N' as the default. For 'Y', RATING takes
					// RATINGFF and OVERALL takes the customer rating; otherwise RATING takes the
					// customer rating and WCV is filled instead.
					if (dr["FI"].ToString() == "Y")
					{
						dr["RATING"] = pr["RATINGFF"];
						dr["OVERALL"] = pr["RATINGCUSTOMER"];
					}
					else
					{
						dr["RATING"] = pr["RATINGCUSTOMER"];
						dr["WCV"] = pr["RATINGREV_WCV"];
					}
					dr["APPROVED"] = pr["RATINGDATE"];
					dr["CRS"] = pr["CRSNOTE"];
					// Only the first character of CNB is exported, e.g. "xyz" becomes "x"; an
					// empty or null value stays as an empty string.
					string lcnb = pr["CNB"].ToString();
					if (lcnb.Length > 0)
					{
						lcnb = lcnb.Substring(0, 1);
					}
					dr["CNB"] = lcnb;
				}
			}
			return dt;
		}
	}
}
