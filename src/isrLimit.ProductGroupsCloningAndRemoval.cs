/*
 * Keeps a limit's attribute groups in line with the product rules, clones limit data, cancels
 * limits and sets local-authority approval fields. The two mandatory-group methods first set the
 * MANDATORY flag on existing groups from the product conditions valid now, then, for each
 * currently mandatory group type, create whatever group and partner relations are missing. Group
 * types above 10000 go through AddOthAttrGroup and relations found via the relation's own document
 * item; the rest go through AddAttrGroup. The clone methods hand the work to stored procedures
 * inside the caller's transaction or one of their own. Removal and the local-authority methods act
 * on the folder's document found by the code "C_OLI/001".
 */
namespace cz.belletix.ISRCorporateBase
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using cz.belletix.db;
	using cz.belletix.isor.Frame;

    /// <summary>
    ///  limit limit objektu rating 
    /// </summary>
	public partial class isrLimit : isrDocumentItem {

		#region ======================  U P D A T E   A T T R   G R O U P S
		/// <summary>
		/// metoda doplni chybejici mandatory attr group pro dany limit pokud existuje definovane pravidlo pomoci proc. cond. v ramci produktu a typu produktu
		/// </summary>
		public void AddMandatoryAttrGroupsForProduct(string aUser) {
			// Reads the distinct group type ids that are mandatory now for this limit's product
			// and product type; these rows drive the creation loop at the end of the method, while
			// the four UPDATEs below repeat the same condition as a subquery.
			ParameterCollection lPars = new ParameterCollection(DB);
			string lSQL = @"SELECT DISTINCT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DataTable lDT = new DataTable();
			DB.FillDataTable(lDT, lSQL, lPars);

			// Sets the flag to 'Y' on groups owned directly by this item (IDDOCUMENTITEM = mID)
			// whose type is currently mandatory.
			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'Y' WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND" +
								" IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			// Groups with a null IDDOCUMENTITEM are not owned by one item and are reached only
			// through ID_ATTRGROUPPARTNERREL; those linked to this item by a current relation are
			// flagged too.
			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'Y' WHERE IDDOCUMENTITEM IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND" +
								" IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND IDCORPLIMITATTRGROUP IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			// The reverse step: own groups whose type no longer has a current mandatory rule are
			// set to 'N'.
			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'N' WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE NOT IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND" +
								" IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			// A shared group is cleared only when no current relation from any other document item
			// points at it, so a group also linked to another item keeps its flag.
			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'N' WHERE IDDOCUMENTITEM IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE NOT IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND" +
								" IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND IDCORPLIMITATTRGROUP IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO) " +
								"AND IDCORPLIMITATTRGROUP NOT IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE IDDOCUMENTITEM IS NOT NULL AND IDDOCUMENTITEM <> @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			// lSQL finds groups owned by this item (G.IDDOCUMENTITEM), lSQL2 finds groups reached
			// through the relation's item (PR.IDDOCUMENTITEM); the branch below picks one by the
			// type id.
			lSQL = @"SELECT G.IDCORPLIMITATTRGROUP, PR.IDPARTNER FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) WHERE G.IDLIMATTRGROUPTYPE = @IDGT AND G.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";
			string lSQL2 = @"SELECT G.IDCORPLIMITATTRGROUP, PR.IDPARTNER FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) WHERE G.IDLIMATTRGROUPTYPE = @IDGT AND PR.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";
			DataTable lDT2;
            long lIdGroup;
			string lError;
			foreach (DataRow lDR in lDT.Rows)
			{
                // long.MinValue marks that no group has been created yet for this type, so at most
                // one group is created per type in this pass and every missing partner relation of
                // that type is attached to it.
                lIdGroup = long.MinValue;
				lPars = new ParameterCollection(DB);
				lPars.AddLong("IDGT", lDR["IDLIMATTRGROUPTYPE"]);
				lPars.AddLong("IDDI", this.mID);
				lPars.AddDateTime("NOW", DateTime.Now);
				lDT2 = new DataTable();
				// For example type 10005 is looked up with lSQL2 and created with AddOthAttrGroup,
				// while type 42 uses lSQL and AddAttrGroup.
				if (Convert.ToInt64(lDR["IDLIMATTRGROUPTYPE"]) > 10000)
				{
					//jedna se o skupinu v ramci subsidiary
					DB.FillDataTable(lDT2, lSQL2, lPars);
					foreach (DataRow lDRP in Partners.Rows)
					{
						// The partner is matched with a DataTable.Select filter built from its id.
						// Example: Partners holds 1 and 2 and lDT2 holds only partner 1, so one
						// group is created and a relation is added only for partner 2.
						if (lDT2.Select("IDPARTNER = " + lDRP["IDPARTNER"].ToString()).Length == 0)
						{
							//skupina ani vazba nenalezena
							if (lIdGroup < 0)
							{
								//vytvorme skupinu
								lIdGroup = AddOthAttrGroup(DB, mWfDB, Convert.ToInt64(lDR["IDLIMATTRGROUPTYPE"]), mID, true, aUser);
							}
							// lIdGroup is here always the group created earlier in this type's
							// pass, because a relation is only added after the creation check.
							AddOthAttrGroupPartnerRel(DB, mWfDB, lIdGroup, Convert.ToInt64(lDRP["IDPARTNER"]), mID, false, aUser);
						}
					}
				}
				else
				{
					DB.FillDataTable(lDT2, lSQL, lPars);
					foreach (DataRow lDRP in Partners.Rows)
					{
						if (lDT2.Select("IDPARTNER = " + lDRP["IDPARTNER"].ToString()).Length == 0)
						{
							//skupina ani vazba nenalezena
							if (lIdGroup < 0)
							{
								//vytvorme skupinu
								lIdGroup = AddAttrGroup(DB, mWfDB, Convert.ToInt64(lDR["IDLIMATTRGROUPTYPE"]), mID, true, aUser, out lError);
							}
							AddAttrGroupPartnerRel(DB, mWfDB, lIdGroup, Convert.ToInt64(lDRP["IDPARTNER"]), mID, null, false, aUser, out lError);
						}
					}
				}
			}
		}

		/// <summary>
		/// metoda doplni chybejici mandatory attr group pro dany limit pokud existuje definovane pravidlo pomoci proc. cond. v ramci produktu a typu produktu
		/// </summary>
		public void AddMandatoryAttrGroupsForProductFrame(string aUser) {
			// Rows per drawing product of the limit; the non-subsidiary branch below reads
			// IDSUBLIMITPRODUCT and IDCORPSUBLIMIT from them.
			DataTable lDT = GetDrawingProducts(DB, mID, mLanguage);
			ParameterCollection lPars = new ParameterCollection(DB);
			string lSQL = @"SELECT DISTINCT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DataTable lDT2 = new DataTable();
			DB.FillDataTable(lDT2, lSQL, lPars);

			// The same four flag updates as in AddMandatoryAttrGroupsForProduct, applied at
			// product level and not per sublimit.
			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'Y' WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND " +
								"IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'Y' WHERE IDDOCUMENTITEM IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND " +
								"IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND IDCORPLIMITATTRGROUP IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'N' WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE NOT IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND " +
								"IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			lSQL = @"UPDATE ID_CORPLIMITATTRGROUP SET MANDATORY = 'N' WHERE IDDOCUMENTITEM IS NULL AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDLIMATTRGROUPTYPE NOT IN (SELECT IDLIMATTRGROUPTYPE FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND " +
								"IDLISTPRODUCTTYPE = @IDPT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND IDCORPLIMITATTRGROUP IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO) " + 
								"AND IDCORPLIMITATTRGROUP NOT IN (SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE IDDOCUMENTITEM IS NOT NULL AND IDDOCUMENTITEM <> @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO)";
			lPars = new ParameterCollection(DB);
			lPars.AddLong("IDDI", mID);
			lPars.AddLong("IDP", IdProduct);
			lPars.AddLong("IDPT", IdProductType);
			lPars.AddDateTime("NOW", DateTime.Now);
			DB.ExecuteNonQuery(lSQL, lPars);

			// lSQLCount checks whether the type is mandatory for one particular sublimit product;
			// this lSQL also returns PR.IDCORPSUBLIMIT, so existing relations are matched by the
			// partner and sublimit pair.
			string lSQLCount = @"SELECT COUNT(1) FROM ID_PRODUCTATTRGROUPCOND WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND IDLISTSUBLIMIT = @IDSL AND IDLIMATTRGROUPTYPE = @IDGT AND MANDATORY = 'Y' AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			lSQL = @"SELECT G.IDCORPLIMITATTRGROUP, PR.IDPARTNER, PR.IDCORPSUBLIMIT FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) WHERE G.IDLIMATTRGROUPTYPE = @IDGT AND G.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";
			string lSQL2 = @"SELECT G.IDCORPLIMITATTRGROUP, PR.IDPARTNER FROM ID_CORPLIMITATTRGROUP G JOIN ID_ATTRGROUPPARTNERREL PR ON (PR.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP) WHERE G.IDLIMATTRGROUPTYPE = @IDGT AND PR.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN PR.VALIDFROM AND PR.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO";
			DataTable lDT3;
			long lIdGroup;
			string lError;
			foreach (DataRow lDRG in lDT2.Rows)
			{
				lIdGroup = long.MinValue;
				lPars = new ParameterCollection(DB);
				lPars.AddLong("IDGT", lDRG["IDLIMATTRGROUPTYPE"]);
				lPars.AddLong("IDDI", this.mID);
				lPars.AddDateTime("NOW", DateTime.Now);
				lDT3 = new DataTable();
				if (Convert.ToInt64(lDRG["IDLIMATTRGROUPTYPE"]) > 10000)
				{
					//jedna se o skupinu v ramci subsidiary
					DB.FillDataTable(lDT3, lSQL2, lPars);
					// The subsidiary branch matches the non-frame method: it walks Partners and
					// ignores sublimits.
					foreach (DataRow lDRP in Partners.Rows)
					{
						if (lDT3.Select("IDPARTNER = " + lDRP["IDPARTNER"].ToString()).Length == 0)
						{
							//skupina ani vazba nenalezena
							if (lIdGroup < 0)
							{
								//vytvorme skupinu
								lIdGroup = AddOthAttrGroup(DB, mWfDB, Convert.ToInt64(lDRG["IDLIMATTRGROUPTYPE"]), mID, true, aUser);
							}
							AddOthAttrGroupPartnerRel(DB, mWfDB, lIdGroup, Convert.ToInt64(lDRP["IDPARTNER"]), mID, false, aUser);
						}
					}
				}
				else
				{
					DB.FillDataTable(lDT3, lSQL, lPars);
					// Here the loop runs over drawing products instead of Partners, so relations
					// are created per sublimit.
					foreach (DataRow lDRP in lDT.Rows)
					{
						// lPars is rebuilt for the count query because it needs IDSL and IDP,
						// which the group query parameters do not carry.
						lPars = new ParameterCollection(DB);
						lPars.AddLong("IDP", IdProduct);
						lPars.AddLong("IDPT", IdProductType);
						lPars.AddLong("IDSL", lDRP["IDSUBLIMITPRODUCT"]);
						lPars.AddLong("IDGT", lDRG["IDLIMATTRGROUPTYPE"]);
						lPars.AddDateTime("NOW", DateTime.Now);
						// Sublimits whose product has no current mandatory rule for this type are
						// skipped.
						if (DB.GetLongResult(lSQLCount, lPars) > 0)
						{
							// Partners come from the sublimit's drawings. Example: sublimit 7 is
							// drawn by partners 1 and 2 and lDT3 holds only (1, 7), so a relation
							// for (2, 7) is added.
							foreach (DataRow lDRD in GetSublimitDrawings(DB, Convert.ToInt64(lDRP["IDCORPSUBLIMIT"])).Rows)
							{
								if (lDT3.Select("IDPARTNER = " + lDRD["IDPARTNER"].ToString() + " AND IDCORPSUBLIMIT = " + lDRP["IDCORPSUBLIMIT"].ToString()).Length == 0)
								{
									//skupina ani vazba nenalezena
									if (lIdGroup < 0)
									{
										//vytvorme skupinu
										lIdGroup = AddAttrGroup(DB, mWfDB, Convert.ToInt64(lDRG["IDLIMATTRGROUPTYPE"]), mID, true, aUser, out lError);
									}
									// One group per type is shared across all sublimits; the
									// relation carries the sublimit id so the pair is found on the
									// next run.
									AddAttrGroupPartnerRel(DB, mWfDB, lIdGroup, Convert.ToInt64(lDRD["IDPARTNER"]), mID, lDRP["IDCORPSUBLIMIT"], false, aUser, out lError);
								}
							}
						}
					}
				}
			}
		}
		#endregion

		#region == METODY pro CLONOVANI prehledu limitu a konkretnich limitu ==

		/// <summary>
		/// BeginTransaction reports whether this call opened the transaction; commit and rollback
		/// happen only then, so an outer transaction opened by the caller stays under the caller's
		/// control.
		/// </summary>
		public static void CloneLimitOverviewDetails(DBLib aDb, long aIdDocumentNew, long aIdDocumentOld, string aUser)
		{
			bool lIsOwnTransaction = aDb.BeginTransaction();
			try
			{
				ParameterCollection lPars = new ParameterCollection(aDb);
				lPars.AddLong("aIdDocumentNew", aIdDocumentNew);
				lPars.AddLong("aIdDocumentOld", aIdDocumentOld);
				lPars.AddDateTime("aNow", DateTime.Now);
				lPars.AddString("aUser", aUser);

				aDb.ExecuteProcedure("RM_Corporate_pkg.CloneLimitOverview", lPars);

				if (lIsOwnTransaction)
					aDb.CommitTransaction();
			}
			catch (Exception ex)
			{
				if (lIsOwnTransaction)
					try { aDb.RollbackTransaction(); }
					catch (Exception) { }
				// A failing rollback is swallowed so the original error is the one rethrown,
				// wrapped with the same message.
				throw new Exception(ex.Message, ex);
			}
		}

		/// <summary>
		/// Like CloneLimitOverviewDetails but for one document item, with the new document id
		/// passed to the procedure as well.
		/// </summary>
		public static void CloneLimitDetails(DBLib aDb, long aIdDocumentItemNew, long aIdDocumentItemOld, long aIdDocumentNew, string aUser)
		{
			bool lIsOwnTransaction = aDb.BeginTransaction();
			try
			{
				ParameterCollection lPars = new ParameterCollection(aDb);
				lPars.AddLong("aIdDocumentItemNew", aIdDocumentItemNew);
				lPars.AddLong("aIdDocumentItemOld", aIdDocumentItemOld);
				lPars.AddLong("aIdDocumentNew", aIdDocumentNew);
				lPars.AddDateTime("aNow", DateTime.Now);
				lPars.AddString("aUser", aUser);

				aDb.ExecuteProcedure("RM_Corporate_pkg.CloneLimit", lPars);

				if (lIsOwnTransaction)
					aDb.CommitTransaction();
			}
			catch (Exception ex)
			{
				if (lIsOwnTransaction)
					try { aDb.RollbackTransaction(); }
					catch (Exception) { }
				throw new Exception(ex.Message, ex);
			}
		}
		#endregion

		#region ====Remove Limits (used in Limit Overview)===========
		/// <param name="aLimitsForRemove">list of RM_DOCUMENTITEM.IDDOCUMENTITEM (type System.Convert.ToInt64(variant))</param>
		/// <summary>
		/// removes limits (set RM_DOCUMENTITEM's state to CANCELED)and generates shiftrelation for new overview
		/// </summary>
		public static void RemoveLimits(DBLib aDb, DBLib aWfDb, long aIdFolder, System.Collections.ArrayList aLimitsForRemove, long aIdUser, string aUser, string aLanguage,
			DateTime aDateForRate)
		{
			// lFirstApproval holds the negation of IsFirstApprovalProcedure and lSecondApproval
			// the negation of IsFolderFirstInBusiness; both can be true, and then two shift
			// relations are saved per limit.
			bool lFirstApproval = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, aIdFolder);
			bool lSecondApproval = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, aIdFolder);
			long lRemoveInDocItemId = 0;

			// lRemoveInDocItemId is the shift type of the second relation: 3 when the active step
			// group template is "SGTE/005", otherwise 2; it stays 0 and is not read when
			// lSecondApproval is false.
			if (lSecondApproval)
			{
				if (isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, aIdFolder) == "SGTE/005")
					lRemoveInDocItemId = 3;
				else
					lRemoveInDocItemId = 2;
			}

			// The shift relations and LimitChange are tied to the folder's "C_OLI/001" document.
			long lDocId = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

			// Each entry goes through Convert.ToInt64, so boxed numbers or numeric strings are
			// accepted; a failing conversion throws mid-loop after earlier limits were already
			// changed, as no transaction wraps this loop.
			foreach (object lId in aLimitsForRemove)
			{
				//save shiftrelation tag for correct visibility report generating
				if (lFirstApproval)
				{
					SaveShiftRelation(aDb, lDocId, "RM_DOCUMENTITEM", System.Convert.ToInt64(lId), SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, aUser);
				}
				if (lSecondApproval)
				{
					SaveShiftRelation(aDb, lDocId, "RM_DOCUMENTITEM", System.Convert.ToInt64(lId), lRemoveInDocItemId, SHIFTRELTYPE_REMOVED, aUser);
				}

				// Each limit is loaded on its own, and its state is set to CANCELED before
				// LimitChange runs.
				isrLimit limit = new isrLimit(aDb, aWfDb, System.Convert.ToInt64(lId), aLanguage);
				limit.SetDocItemState("CANCELED", aIdUser, aUser, true);
				// LimitChange gets the current identity's ShortName, not aUser.
				limit.LimitChange(lDocId, UserIdentity.Current.ShortName, aDateForRate);
			}
		}
		#endregion

		#region == METODY pro nastaveni jednotlivych policek leg. framework prohlaseni ==
		public static void ApproveLocalAuthorityLimits(DBLib aDb, long aIdFolder, string aUser)
		{
			// Acts only when the current approval authority code is "C_AUTH_CC5"; any other
			// authority leaves the data unchanged.
			if (!isrEssApprovalFolder.GetCurrentApprovalAuthorityCode(aDb, aIdFolder).Equals("C_AUTH_CC5"))
				return;

			long lIdDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

			// GEM limits are read before the update and handed to GenerateGemTask afterwards.
			List<long> lGemLimits = GetGemLimits(aDb, lIdDoc, true);
			
			// Stamps time and user on local-authority properties of the document's items whose
			// state type is not 4; the LOCALAPPROVED IS NULL test keeps earlier stamps from being
			// overwritten on a repeat call.
			string lSQL = "UPDATE ID_CORPLIMITPROPERTY SET LOCALAPPROVED = @NOW, LOCALAPPROVEDBY = @U\r\n\t\t\t\t\t" +
					"WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4)\r\n\t\t\t\t\t" +
					"AND LOCALAUTHORITY = 'Y' AND LOCALAPPROVED IS NULL";
			ParameterCollection lPars = new ParameterCollection(aDb);
			lPars.AddLong("IDDOC", lIdDoc);
			lPars.AddString("U", aUser);
			lPars.AddDateTime("NOW", DateTime.Now);
			aDb.ExecuteNonQuery(lSQL, lPars);

			// The task is generated under the current identity, not under aUser.
			isrEssApprovalFolder.GenerateGemTask(aDb, lIdDoc, UserIdentity.Current.IdUser, UserIdentity.Current.ShortName, lGemLimits);
		}

		/// <summary>
		/// Sets LOCALAUTHORITY to 'N' when aIsEC is true and to 'Y' otherwise, on every not yet
		/// approved property of the document's items whose state type is not 4; rows already
		/// approved are left as they are.
		/// </summary>
		public static void DisableLocalAuthorityLimits(DBLib aDb, long aIdFolder, bool aIsEC)
		{
			long lIdDoc = isrFolder.GetFolderDocumentId(aDb, aIdFolder, false, "C_OLI/001");

			string lSQL = "UPDATE ID_CORPLIMITPROPERTY SET LOCALAUTHORITY = @YESNO\r\n\t\t\t\t\t\t\t" +
							"WHERE IDDOCUMENTITEM IN (SELECT IDDOCUMENTITEM FROM RM_DOCUMENTITEM WHERE IDDOCUMENT = @IDDOC AND IDDOCUMENTITEMSTATETYPE <> 4)\r\n\t\t\t\t\t\t\t" +
							"AND LOCALAPPROVED IS NULL";
			ParameterCollection lPars = new ParameterCollection(aDb);
			lPars.AddLong("IDDOC", lIdDoc);
			lPars.AddString("YESNO", aIsEC ? "N" : "Y");
			aDb.ExecuteNonQuery(lSQL, lPars);
		}
		#endregion
	}
}
