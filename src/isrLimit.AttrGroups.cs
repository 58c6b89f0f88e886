namespace cz.belletix.ISRCorporateBase
{
    #region using

    using System;
    using System.Data;

    using cz.belletix.db;
    using cz.belletix.isor.Frame;

    #endregion

    /// <summary> Limit
    /// </summary>
    public partial class isrLimit : isrDocumentItem
    {
        /// <summary> Nastav limitu cannot_opce
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocumentItem"> identifikator limitu </param>
        /// <returns></returns>
        public static bool SetLimitCanOpce(DBLib aDb, long aIdDocumentItem)
		{
			// Counts attributes of groups attached directly to the limit whose type and list value
			// match a row in ID_LIMATTRIBUTEOPCE. The group, the attribute and the match row must
			// all be valid at the current time, or the row is not counted.
			string lSql = 
				@"SELECT COUNT(1) 
						FROM ID_CORPLIMITATTRGROUP G
						JOIN ID_CORPLIMITATTRIBUTE A ON A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
						JOIN ID_LIMATTRIBUTEOPCE O ON O.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
						WHERE G.IDDOCUMENTITEM = @ID AND O.IDLIST = A.IDLIST AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
						AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND @NOW BETWEEN O.VALIDFROM AND O.VALIDTO";
			ParameterCollection lPars = new ParameterCollection(aDb);
			lPars.AddLong("ID", aIdDocumentItem);
            lPars.AddDateTime("NOW", DateTime.Now);
			bool hasOpce = aDb.GetLongResult(lSql, lPars) > 0;
			// Second count covers groups reached through partner relations that point at this
			// limit. The flag is set when either count is above zero, so a match on one path is
			// enough.
			lSql = 
				@"SELECT COUNT(1) 
					FROM ID_ATTRGROUPPARTNERREL P
					JOIN ID_CORPLIMITATTRGROUP G ON G.IDCORPLIMITATTRGROUP = P.IDCORPLIMITATTRGROUP
					JOIN ID_CORPLIMITATTRIBUTE A ON A.IDCORPLIMITATTRGROUP = G.IDCORPLIMITATTRGROUP
					JOIN ID_LIMATTRIBUTEOPCE O ON O.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE
					WHERE P.IDDOCUMENTITEM = @ID AND O.IDLIST = A.IDLIST AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO
					AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO AND @NOW BETWEEN O.VALIDFROM AND O.VALIDTO
					AND @NOW BETWEEN P.VALIDFROM AND P.VALIDTO";
			lPars = new ParameterCollection(aDb);
			lPars.AddLong("ID", aIdDocumentItem);
			lPars.AddDateTime("NOW", DateTime.Now);
			hasOpce = hasOpce || aDb.GetLongResult(lSql, lPars) > 0;
			// The result is always written back, as "Y" or "N", so a limit that loses its last
			// matching group is switched back to "N".
			lSql = @"UPDATE ID_CORPLIMITPROPERTY SET OPCE = @O WHERE IDDOCUMENTITEM = @ID";
			lPars = new ParameterCollection(aDb);
			lPars.AddLong("ID", aIdDocumentItem);
			lPars.AddString("O", hasOpce ? "Y" : "N");
			aDb.ExecuteNonQuery(lSql, lPars);
			return hasOpce;
		}

        /// <summary> Pridat skupinu atributu do limitu
        /// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdAttrGroupType"> oid typu skupiny </param>
        /// <param name="aIdDocumentItem"> oid jeho zarazeni (limitu) </param>
        /// <param name="aUser"> jmeno uzivatel </param>
        /// <param name="aLog"></param>
		/// <returns></returns>
		public static long AddAttrGroup(DBLib aDb, DBLib aWfDb, long aIdAttrGroupType, long aIdDocumentItem, string aUser, out string aLog)
        {
            return AddAttrGroup(aDb, aWfDb, aIdAttrGroupType, aIdDocumentItem, false, aUser, out aLog);
        }

		/// <summary> Pridat skupinu atributu do limitu
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdAttrGroupType"> oid typu skupiny </param>
		/// <param name="aIdDocumentItem"> oid jeho zarazeni (limitu) </param>
		/// <param name="aMandatory"></param>
		/// <param name="aUser"> jmeno uzivatel </param>
        /// <param name="aLog"></param>
        /// <returns></returns>
		public static long AddAttrGroup(DBLib aDb, DBLib aWfDb, long aIdAttrGroupType, long aIdDocumentItem, bool aMandatory, string aUser, out string aLog)
		{
            // The log is one string of "time step" entries joined by "||". The time has
            // microsecond precision so the gap between steps can be read.
            aLog = String.Format("{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "AddAttrGroup");
			// zjistime další volný oid pro limit
			string lSql = "SELECT ID_CORPLIMITATTRGROUP_SEQ.NEXTVAL FROM DUAL";
			// The new id is taken from the sequence before the insert, so the same value can be
			// returned and used for the shift relations.
			long lNewOid = aDb.GetLongResult(lSql);

			// do parametru dame oid limitu
			ParameterCollection lPars = new ParameterCollection(aDb);

			// pridame radek do tabulky
			string lIns;
		    // The code is built from the limit id, so it has to be computed before the insert that
		    // stores it.
		    string lCode = GetNextAttrGroupCode(aDb, aIdDocumentItem);
			lIns = "INSERT INTO ID_CORPLIMITATTRGROUP (IDCORPLIMITATTRGROUP, IDDOCUMENTITEM, IDLIMATTRGROUPTYPE, CODE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, MANDATORY) VALUES (@ID, @IDDI, @IDGT, @C, @NOW, @MAXDATE, @U, @NOW, @MAND)";

			lPars.AddLong("ID", lNewOid);
			lPars.AddLong("IDDI", aIdDocumentItem);
			lPars.AddLong("IDGT", aIdAttrGroupType);
			lPars.AddDateTime("MAXDATE", Lib.sMaxDate);
			lPars.AddString("C", lCode);
			lPars.AddString("U", aUser);
			lPars.AddString("MAND", aMandatory ? "Y" : "N");
			lPars.AddDateTime("NOW", DateTime.Now);
		    aDb.ExecuteNonQuery(lIns, lPars);
            aLog += String.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "inserted");

			// pridat do shift relation tabulky radky na shifty, ve kterych je modifikovana skupina (1,2)
			long lDocumentOid = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
			long lFolderOid = isrFolder.GetIdFolderOfDocument(aDb, lDocumentOid);
			// sjednoceni PRINTIS
			bool lIsCpsLimit = !(isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, lFolderOid) || IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG));
			// Any folder that is not first in business also gets a small change record in shift 2
			// or 3.
			bool lIsNotInBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, lFolderOid);

            aLog += String.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "getting doc");
            if (lIsCpsLimit)
			{
				SaveShiftRelation(aDb, lDocumentOid, "ID_CORPLIMITATTRGROUP", lNewOid, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser);
                aLog += String.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "writed big");
            }
            if (lIsNotInBusiness)
			{
				// malá změna
				long lSmallChangeShift = 0;

				string aStepGroupTemplateCode = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, lFolderOid);
				// A step group template of "SGTE/005" sends the change to shift 3. Every other
				// template, including an empty result, uses shift 2.
				if (aStepGroupTemplateCode == "SGTE/005") // pokud je prave hotovo
				{
					lSmallChangeShift = SHIFTTYPE_RISC;
				}
				else
				{
					lSmallChangeShift = SHIFTTYPE_ACC;
				}
				// No relation is written when the whole limit is already new in that shift,
				// because the group comes with the limit.
				if (!IsNewLimitInShift(aDb, aIdDocumentItem, lSmallChangeShift))
				{
					SaveShiftRelation(aDb, lDocumentOid, "ID_CORPLIMITATTRGROUP", lNewOid, lSmallChangeShift, SHIFTRELTYPE_ADDED, aUser);
				}
				// posledni shift je ignorovan
                aLog += String.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "writed small");
            }
            // musime jeste shodit flag a prepocitat can_opce
            SetLimitChanged(aDb, aIdDocumentItem, true);
            // Recomputed after the insert so the new group's attributes are counted in the option
            // flag.
            SetLimitCanOpce(aDb, aIdDocumentItem);
            aLog += String.Format("||{0} {1}", DateTime.Now.ToString("HH:mm:ss.ffffff"), "end");
            // vratime oid nove vytvorene skupiny
            return lNewOid;
		}

        /// <summary> Pridat skupinu atributu do limitu
        /// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdAttrGroupType"> oid typu skupiny </param>
        /// <param name="aIdDocumentItem"> oid jeho zarazeni (limitu) </param>
        /// <param name="aUser"> jmeno uzivatel </param>
		/// <returns></returns>
		public static long AddOthAttrGroup(DBLib aDb, DBLib aWfDb, long aIdAttrGroupType, long aIdDocumentItem, string aUser)
		{
			return AddOthAttrGroup(aDb, aWfDb, aIdAttrGroupType, aIdDocumentItem, false, aUser);
		}

        /// <summary> Pridat skupinu atributu do limitu
        /// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
		/// <param name="aIdAttrGroupType"> oid typu skupiny </param>
        /// <param name="aIdDocumentItem"> oid jeho zarazeni (limitu) </param>
		/// <param name="aMandatory"></param>
        /// <param name="aUser"> jmeno uzivatel </param>
		/// <returns></returns>
		public static long AddOthAttrGroup(DBLib aDb, DBLib aWfDb, long aIdAttrGroupType, long aIdDocumentItem, bool aMandatory, string aUser)
		{
			// (skopirováno z AddArrGroup)
			string lSql = "SELECT ID_CORPLIMITATTRGROUP_SEQ.NEXTVAL FROM DUAL";
			long lNewOid = aDb.GetLongResult(lSql);
			ParameterCollection lPars = new ParameterCollection(aDb);
			string lIns;
		    string lCode = GetNextAttrGroupCode(aDb, aIdDocumentItem);
			// This insert leaves IDDOCUMENTITEM out, so the group is not tied to the limit
			// directly. The code is still numbered from the limit id.
			lIns = "INSERT INTO ID_CORPLIMITATTRGROUP (IDCORPLIMITATTRGROUP, IDLIMATTRGROUPTYPE, CODE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT, MANDATORY) VALUES (@ID, @IDGT, @C, @NOW, @MAXDATE, @U, @NOW, @MAND)";
			lPars.AddLong("ID", lNewOid);
			lPars.AddLong("IDGT", aIdAttrGroupType);
			lPars.AddString("MAND", aMandatory ? "Y" : "N");
			lPars.AddDateTime("MAXDATE", Lib.sMaxDate);
			lPars.AddString("C", lCode);
			lPars.AddString("U", aUser);
			lPars.AddDateTime("NOW", DateTime.Now);

			aDb.ExecuteNonQuery(lIns, lPars);

			// pridat do shift relation tabulky radky na shifty, ve kterych je modifikovana skupina (1,2)
			long lDocumentOid = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
			long lFolderOid = isrFolder.GetIdFolderOfDocument(aDb, lDocumentOid);
			// synchronizace PRINTIS
			bool lIsCpsLimit = !(isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, lFolderOid) || IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG));
			bool lIsNotInBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, lFolderOid);

			if (lIsCpsLimit)
			{
				SaveShiftRelation(aDb, lDocumentOid, "ID_CORPLIMITATTRGROUP", lNewOid, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, aUser);
			}
			if (lIsNotInBusiness)
			{
				// malá změna
				long lSmallChangeShift = 0;
				string aStepGroupTemplateCode = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, lFolderOid);
				if (aStepGroupTemplateCode == "SGTE/005") // pokud je prave hotovo
				{
					lSmallChangeShift = SHIFTTYPE_RISC;
				}
				else
				{
					lSmallChangeShift = SHIFTTYPE_ACC;
				}
				if (!IsNewLimitInShift(aDb, aIdDocumentItem, lSmallChangeShift))
				{
					SaveShiftRelation(aDb, lDocumentOid, "ID_CORPLIMITATTRGROUP", lNewOid, lSmallChangeShift, SHIFTRELTYPE_ADDED, aUser);
				}
				// posledni shift je ignorovan
			}
			// musime jeste shodit flag a prepocitat can_opce
			SetLimitChanged(aDb, aIdDocumentItem, true);
			SetLimitCanOpce(aDb, aIdDocumentItem);
			// vratime oid nove vytvorene skupiny
			return lNewOid;
		}

        /// <summary>
        /// Codes are the limit id followed by a counter. The first code for limit 42 is "420001",
        /// and after "420001" and "420002" the next one is "420003". The next code is the highest
        /// existing code plus one, read as a number.
        /// </summary>
        private static string GetNextAttrGroupCode(DBLib aDb, long aIdDocumentItem)
        {
		    string lSql = "SELECT CODE FROM ID_CORPLIMITATTRGROUP WHERE CODE LIKE @CODE ORDER BY CODE DESC";
		    ParameterCollection lPars = new ParameterCollection(aDb);
		    lPars.AddString("CODE", aIdDocumentItem + "____");
            DataTable lCodes = new DataTable();
		    aDb.FillDataTable(lCodes, lSql, lPars);
		    // No existing codes means the counter starts at 0001.
		    if (lCodes.Rows.Count == 0)
		        return aIdDocumentItem + "0001";
		    else
                return Convert.ToString(Convert.ToInt64(lCodes.Rows[0]["CODE"]) + 1);
        }

        /// <summary> Odstranit skupinu atributu ze zarazeni (limitu)
        /// </summary>
		/// <param name="aDb"></param>
		/// <param name="aWfDb"></param>
        /// <param name="aIdAttrGroup"> oid skupiny </param>
        /// <param name="aIdDocumentItem"> oid limitu </param>
        /// <param name="aUser"> username </param>
        /// <returns>true -> nemohlo se smazat (promaznuti se ulozi do Neuznansych parnterů)</returns>
        public static bool RemoveAttrGroup(DBLib aDb, DBLib aWfDb, long aIdAttrGroup, long aIdDocumentItem, string aUser)
		{
			return RemoveAttrGroup(aDb, aWfDb, aIdAttrGroup, aIdDocumentItem, aUser, false);
		}

        /// <summary> Odstranit skupinu atributu ze zarazeni (limitu)
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aWfDb"></param>
        /// <param name="aIdAttrGroup"> oid skupiny </param>
        /// <param name="aIdDocumentItem"> oid limitu </param>
        /// <param name="aUser"> username </param>
        /// <param name="otherInfo"></param>
        /// <returns>true -> nemohlo se smazat (promaznuti se ulozi do Neuznansych parnterů)</returns>
        public static bool RemoveAttrGroup(DBLib aDb, DBLib aWfDb, long aIdAttrGroup, long aIdDocumentItem, string aUser, bool otherInfo)
		{
			// Removal is logical. VALIDTO is set one second before now, so every "@NOW BETWEEN
			// VALIDFROM AND VALIDTO" query from now on leaves the group out.
			string lSql = @"UPDATE ID_CORPLIMITATTRGROUP SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDCORPLIMITATTRGROUP = @ID";
			ParameterCollection lPars = new ParameterCollection(aDb);
			DateTime lDateNow = DateTime.Now;
			lPars.AddLong("ID", aIdAttrGroup);
			lPars.AddString("U", aUser);
			lPars.AddDateTime("BEFORSEC", lDateNow.AddSeconds(-1));
			lPars.AddDateTime("NOW", lDateNow);

		    aDb.ExecuteNonQuery(lSql, lPars);

			// existuje nejaky partner navazany na skupinu?
			lSql = "SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL WHERE IDCORPLIMITATTRGROUP = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			lPars = new ParameterCollection(aDb);
			lPars.AddLong("ID", aIdAttrGroup);
			lPars.AddDateTime("NOW", DateTime.Now);
			bool existPartner = aDb.GetLongResult(lSql, lPars) > 0;

			long lDocumentOid = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
			long lFolderOid = isrFolder.GetIdFolderOfDocument(aDb, lDocumentOid);
			// Budoucí hloubková KA a Obecný korporátní sjednocení PRINTIS
			bool lIsCpsLimit = !(isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, lFolderOid) || IsNewLimitInShift(aDb, aIdDocumentItem, SHIFTTYPE_BIG));
			bool lIsNotInBusiness = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, lFolderOid);
			long lSmallChangeShift = 0;

			// The shift relations of the group are read once and used for both the big shift and
			// the small shift.
			if (lIsCpsLimit || lIsNotInBusiness)
			{
				DataTable lShiftRelations = GetShiftRelations(aDb, "ID_CORPLIMITATTRGROUP", aIdAttrGroup);
				if (lIsCpsLimit)
				{
					DataRow[] lBigShiftRow = lShiftRelations.Select("IDSHIFTTYPE = 1");
					// If the group has no relation in shift 1 yet, the removal is recorded there.
					if (lBigShiftRow.Length == 0)
					{
						SaveShiftRelation(aDb, lDocumentOid, "ID_CORPLIMITATTRGROUP", aIdAttrGroup, SHIFTTYPE_BIG, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
					}
					else
					{
						// If the group was added in the same shift, that added row is dropped
						// instead, so adding and then removing a group leaves no trace in the
						// shift.
						if (Convert.ToInt64(lBigShiftRow[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
						{
							RemoveShiftRelation(aDb, "ID_CORPLIMITATTRGROUP", aIdAttrGroup, SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
						}
					}
				}
                if (lIsNotInBusiness)
				{

					string aStepGroupTemplateCode = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, lFolderOid);
					if (aStepGroupTemplateCode == "SGTE/005") // pokud je prave hotovo
					{
						lSmallChangeShift = SHIFTTYPE_RISC;
					}
					else
					{
						lSmallChangeShift = SHIFTTYPE_ACC;
					}
					if (!IsNewLimitInShift(aDb, aIdDocumentItem, lSmallChangeShift))
					{
						// Same add-then-remove cancelling as for shift 1, applied to the small
						// change shift chosen above.
						DataRow[] lSmallShiftRow = lShiftRelations.Select("IDSHIFTTYPE = " + lSmallChangeShift);
						if (lSmallShiftRow.Length == 0)
						{
							SaveShiftRelation(aDb, lDocumentOid, "ID_CORPLIMITATTRGROUP", aIdAttrGroup, lSmallChangeShift, SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
						}
						else
						{
							if (Convert.ToInt64(lSmallShiftRow[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED)
							{
								RemoveShiftRelation(aDb, "ID_CORPLIMITATTRGROUP", aIdAttrGroup, lSmallChangeShift, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
							}
						}
					}

				}
			}

			// The LC values are saved for all three value types. lSmallChangeShift is still 0 when
			// the folder is first in business.
			SaveLimitLcValue(aDb, lDocumentOid, aIdDocumentItem, LC_VALUETYPE.MATURITY, lIsCpsLimit, lIsNotInBusiness, lSmallChangeShift);
			SaveLimitLcValue(aDb, lDocumentOid, aIdDocumentItem, LC_VALUETYPE.AVAILABILITY, lIsCpsLimit, lIsNotInBusiness, lSmallChangeShift);
			SaveLimitLcValue(aDb, lDocumentOid, aIdDocumentItem, LC_VALUETYPE.PRICING, lIsCpsLimit, lIsNotInBusiness, lSmallChangeShift);

			// With otherInfo the changed flag is set through the group rather than the limit, and
			// the option flag is not recomputed here.
			if (otherInfo)
			{
				SetLimitChangedByAttrGroup(aDb, aIdAttrGroup);
			}
			else
			{
				// musime jeste shodit flag a prepocitat can_opce
				SetLimitChanged(aDb, aIdDocumentItem, true);
				SetLimitCanOpce(aDb, aIdDocumentItem);
			}
			
			// pokud existuje partner, nemohlo se smazat
			return existPartner;
		}

        /// <summary> Dostat vztahy partneru ke skupine atributu
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdAttrGroup"> oid skupiny </param>
        /// <returns></returns>
        public static DataTable GetAttrGroupPartnerRels(DBLib aDb, long aIdAttrGroup)
		{
			var lPars = new ParameterCollection(aDb);
			// The left join keeps relations that have no sublimit. The rows are ordered by the
			// sublimit order number.
			const string sqlText = "SELECT R.IDPARTNER, R.IDCORPLIMITATTRGROUP, R.IDCORPSUBLIMIT " +
			                       "FROM ID_ATTRGROUPPARTNERREL R " +
			                       "JOIN ID_CORPLIMITATTRGROUP G ON G.IDCORPLIMITATTRGROUP = R.IDCORPLIMITATTRGROUP " +
			                       "LEFT OUTER JOIN ID_CORPSUBLIMIT S ON S.IDCORPSUBLIMIT = R.IDCORPSUBLIMIT " +
			                       "WHERE R.IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO " +
			                       "ORDER BY S.ORDERNUM";
			lPars.AddLong("IDG", aIdAttrGroup);
            lPars.AddDateTime("NOW", DateTime.Now);
            DataTable t = new DataTable();
			aDb.FillDataTable(t, sqlText, lPars);

			return t;
		}

		public static DataTable GetOthAttrGroupPartnerRels(DBLib aDb, long aIdAttrGroup)
		{
			var lPars = new ParameterCollection(aDb);
			const string sqlText = "SELECT IDPARTNER, IDDOCUMENTITEM " +
			                       "FROM ID_ATTRGROUPPARTNERREL " +
			                       "WHERE IDCORPLIMITATTRGROUP = @IDG AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			lPars.AddLong("IDG", aIdAttrGroup);
			lPars.AddDateTime("NOW", DateTime.Now);
			DataTable t = new DataTable();
			aDb.FillDataTable(t, sqlText, lPars);

			return t;
		}

		/// <summary> Typy produktu pro RCCG
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdProductRCCG"></param>
		/// <param name="aLanguage"></param>
		/// <returns></returns>
		public static DataTable GetProductTypes(DBLib aDb, long aIdProductRCCG, string aLanguage)
		{
			// vypiseme typy produktu pro dane RCCG
			ParameterCollection lPars = new ParameterCollection(aDb);
			// Any language other than "CZ" selects the English name column. Both product type and
			// list item must be valid now.
			string lSql = @"SELECT L.IDLIST, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME 
									FROM ID_RCCGPRODUCTTYPE PRCT 
									JOIN RM_LIST L ON (L.IDLIST = PRCT.IDPRODUCTTYPE) 
									WHERE PRCT.IDPRODUCTRCCG = @IDPRC AND @NOW BETWEEN PRCT.VALIDFROM AND PRCT.VALIDTO AND @NOW BETWEEN L.VALIDFROM AND L.VALIDTO
									ORDER BY L.ORDERNUM";
			lPars.AddLong("IDPRC", aIdProductRCCG);
            lPars.AddDateTime("NOW", DateTime.Now);
            DataTable t = new DataTable();
			aDb.FillDataTable(t, lSql, lPars);

			return t;
		}

		/// <summary> Typy produktu pro RCCG
		/// </summary>
		/// <param name="aDb"></param>
        /// <param name="aIdProductRCCG"></param>
		/// <param name="aIdExistProductType"></param>
        /// <param name="aLanguage"></param>
        /// <returns></returns>
		public static DataTable GetProductTypes(DBLib aDb, long aIdProductRCCG, long aIdExistProductType, string aLanguage)
		{
			// vypiseme typy produktu pro dane RCCG 
			ParameterCollection lPars = new ParameterCollection(aDb);
			string lSql = @"SELECT L.IDLIST, L." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME 
									FROM ID_RCCGPRODUCTTYPE PRCT 
									JOIN RM_LIST L ON (L.IDLIST = PRCT.IDPRODUCTTYPE) 
									WHERE PRCT.IDPRODUCTRCCG = @IDPRC AND @NOW BETWEEN PRCT.VALIDFROM AND PRCT.VALIDTO 
									AND (@NOW BETWEEN L.VALIDFROM AND L.VALIDTO OR L.IDLIST = @IDL)
									ORDER BY L.ORDERNUM";
			lPars.AddLong("IDPRC", aIdProductRCCG);
			lPars.AddLong("IDL", aIdExistProductType);
            lPars.AddDateTime("NOW", DateTime.Now);
            DataTable t = new DataTable();
			aDb.FillDataTable(t, lSql, lPars);

			return t;
		}

        /// <summary> Stromy limitu pro RCCG a typ produktu
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdProductRCCG"></param>
        /// <param name="aIdProductType"></param>
        /// <param name="aLanguage">jazyk</param>
        /// <returns></returns>
        public static DataTable GetLimitTrees(DBLib aDb, long aIdProductRCCG, long aIdProductType, string aLanguage)
		{
			ParameterCollection lPars = new ParameterCollection(aDb);
			string lSql = @"SELECT IDLIST, CODE, " + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME FROM RM_LIST 
								WHERE IDLIST IN (";
			// Trees come from the categories linked to this RCCG and product type. The category,
			// the link and the product type row must all be valid now.
			lSql += @"SELECT LTC.IDLISTLIMITTREE FROM ID_LIMITTREECATEGORY LTC 
									JOIN ID_RCCGPRODUCTLIMITTREE PRCLT ON (PRCLT.IDLIMITTREECATEGORY = LTC.IDLIMITTREECATEGORY) 
									JOIN ID_RCCGPRODUCTTYPE RCPT ON (RCPT.IDRCCGPRODUCTTYPE = PRCLT.IDRCCGPRODUCTTYPE) 
									WHERE RCPT.IDPRODUCTRCCG = @IDPRC AND RCPT.IDPRODUCTTYPE = @IDPT 
									AND @NOW BETWEEN LTC.VALIDFROM AND LTC.VALIDTO 
									AND @NOW BETWEEN RCPT.VALIDFROM AND RCPT.VALIDTO 
									AND @NOW BETWEEN PRCLT.VALIDFROM AND PRCLT.VALIDTO) 
								ORDER BY ORDERNUM, NAME";
			lPars.AddLong("IDPRC", aIdProductRCCG);
			lPars.AddLong("IDPT", aIdProductType);
            lPars.AddDateTime("NOW", DateTime.Now);
            DataTable t = new DataTable();
			aDb.FillDataTable(t, lSql, lPars);
			// A blank first row is added only when there is more than one choice. A single tree is
			// left alone, and an empty result stays empty.
			if (t.Rows.Count > 1) t.Rows.InsertAt(t.NewRow(), 0);

			return t;
		}

		/// <summary> Produkty pro RCCG
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdProductRCCG"></param>
		/// <param name="aIdProductType"></param>
		/// <param name="aIdLimitTree"></param>
		/// <param name="aLanguage"></param>
		/// <param name="aOldConditions"></param>
		/// <returns></returns>
		public static DataTable GetLimitTreeProducts(DBLib aDb, long aIdProductRCCG, long aIdProductType, long aIdLimitTree, string aLanguage, bool aOldConditions)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            string lSql = @"SELECT IDLIST, " + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME FROM RM_LIST 
                                WHERE IDLIST IN (SELECT LTC.IDLISTPRODUCT FROM ID_LIMITTREECATEGORY LTC 
                                    JOIN ID_RCCGPRODUCTLIMITTREE PRCLT ON (PRCLT.IDLIMITTREECATEGORY = LTC.IDLIMITTREECATEGORY) 
                                    JOIN ID_RCCGPRODUCTTYPE RCPT ON (RCPT.IDRCCGPRODUCTTYPE = PRCLT.IDRCCGPRODUCTTYPE) 
                                    WHERE RCPT.IDPRODUCTRCCG = @IDPRC AND RCPT.IDPRODUCTTYPE = @IDPT AND LTC.IDLISTLIMITTREE = @IDLT 
                                    AND @NOW BETWEEN LTC.VALIDFROM AND LTC.VALIDTO 
                                    AND @NOW BETWEEN RCPT.VALIDFROM AND RCPT.VALIDTO 
                                    AND @NOW BETWEEN PRCLT.VALIDFROM AND PRCLT.VALIDTO) 
                                ORDER BY ORDERNUM, NAME";
            lPars.AddLong("IDPRC", aIdProductRCCG);
            lPars.AddLong("IDPT", aIdProductType);
            lPars.AddLong("IDLT", aIdLimitTree);
            lPars.AddDateTime("NOW", DateTime.Now);
            DataTable t = new DataTable();
            aDb.FillDataTable(t, lSql, lPars);
			if (aOldConditions)
			{
				// Swapped before the blank row is inserted, so the blank row is never looked up.
				t = ChangeToObsoleteProducts(aDb, t, aLanguage);
			}
			// Blank leading row, only when there is more than one product, as in GetLimitTrees.
			if (t.Rows.Count > 1) t.Rows.InsertAt(t.NewRow(), 0);
			return t;
        }

		/// <summary> Vytvoří novy record, ktery bude copy novych produktu a
		/// vrati stare produkty do novych radku tabulky 
		/// je potreba, aby se zobrazovaly produkty, které jsou nove a nemuzou se vybrat..
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aProducts"></param>
        /// <param name="aLanguage"></param>
        /// <returns></returns>
        public static DataTable ChangeToObsoleteProducts(DBLib aDb, DataTable aProducts, string aLanguage)
		{
			// Each product id is replaced in place by the old product it substitutes. The NAME
			// column keeps the new product's name.
			string lSql = "SELECT IDPRODUCTOLD FROM ID_PRODUCTSUBST WHERE IDPRODUCTNEW = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection lPars;
			// The passed table is changed in place and returned; no copy is made.
			foreach (DataRow lRow in aProducts.Rows)
			{
				lPars = new ParameterCollection(aDb);
				lPars.AddLong("IDP", lRow["IDLIST"]);
				lPars.AddDateTime("NOW", DateTime.Now);
				lRow["IDLIST"] = aDb.GetLongResult(lSql, lPars);
			}

			return aProducts;
		}

		/// <summary> Vrati pevne vetve podlimitu pro RCCG
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdProductRCCG"></param>
		/// <param name="aIdProductType"></param>
		/// <param name="aIdLimitTree"></param>
		/// <param name="aIdProduct"></param>
		/// <param name="aLanguage"></param>
		/// <returns></returns>
		public static DataTable GetRccgProductSublimits(DBLib aDb, long aIdProductRCCG, long aIdProductType, long aIdLimitTree, long aIdProduct, string aLanguage)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            string lSql = @"SELECT IDLIST, CODE, " + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME FROM RM_LIST
                                WHERE IDLIST IN (SELECT IDSUBLIMIT FROM ID_PRODUCTSUBLIMIT
                                WHERE NVL(IDPRODUCTRCCG, @IDPRC) = @IDPRC AND NVL(IDPRODUCTTYPE, @IDPT) = @IDPT 
                                AND NVL(IDLIMITTREE, @IDLT) = @IDLT AND NVL(IDPRODUCT, @IDP) = @IDP 
                                AND @NOW BETWEEN VALIDFROM AND VALIDTO) AND @NOW BETWEEN VALIDFROM AND VALIDTO
                                ORDER BY ORDERNUM, IDLIST";
            lPars.AddLong("IDPRC", aIdProductRCCG);
            lPars.AddLong("IDPT", aIdProductType);
            lPars.AddLong("IDLT", aIdLimitTree);
            lPars.AddLong("IDP", aIdProduct);
            lPars.AddDateTime("NOW", DateTime.Now);
            DataTable t = new DataTable();
            aDb.FillDataTable(t, lSql, lPars);

            return t;
        }

		/// <summary> Vrati list ktery ma exisutjici default produkt pro dany produkt
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aListCode"></param>
		/// <param name="aIdProduct"></param>
		/// <param name="aIdProductType"></param>
		/// <param name="aLanguage"></param>
		/// <param name="aIsLc"></param>
		/// <returns></returns>
		public static DataTable GetBasicInfoListForProduct(DBLib aDb, string aListCode, object aIdProduct, object aIdProductType, string aLanguage, bool aIsLc)
		{
			DataTable t = GetBasicInfoListForProduct(aDb, aListCode, aIdProduct, aIdProductType, aLanguage);
			// leasingové "dočasné" číselníky
			if (aIsLc)
			{
				// Rows of the list named with the "_LC" suffix are added after the ordinary,
				// already filtered items. These rows are not filtered by product.
				DataTable lt = Lib.GetCachedList(aDb, aListCode + "_LC", aLanguage);
				foreach (DataRow lRow in lt.Rows)
				{
					t.ImportRow(lRow);
				}
			}

			return t;
		}

        public static DataTable GetBasicInfoListForProduct(DBLib aDb, string aListCode, object aIdProduct, object aIdProductType, string aLanguage)
        {
            // A missing or empty product gives an empty table with no columns, not the full list.
            if (aIdProduct == null || String.IsNullOrEmpty(aIdProduct.ToString()))
                return new DataTable();

            // The cached list is copied so that removing switched-off items does not change the
            // cache.
            DataTable t = Lib.GetCachedList(aDb, aListCode, aLanguage).Copy();

            // Items are switched off only when the product type is also known. Without it the
            // whole list is returned.
            if (aIdProduct != null && aIdProduct.ToString().Length > 0 && aIdProductType != null && aIdProductType.ToString().Length > 0)
            {
                string lSql = @"SELECT IDLISTITEMOFF 
									FROM ID_PRODUCTBASICLISTOFF
									WHERE IDLISTPRODUCT = @IDP AND IDLISTPRODUCTTYPE = @IDPT AND LISTGROUPCODE = @COD
									AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddLong("IDP", aIdProduct);
                lPars.AddLong("IDPT", aIdProductType);
                lPars.AddString("COD", aListCode);
                lPars.AddDateTime("NOW", DateTime.Now);

                DataTable r = new DataTable();
                aDb.FillDataTable(r, lSql, lPars);

                foreach (DataRow lRow in r.Rows)
                {
                    var lRows = t.Select("IDLIST = " + lRow["IDLISTITEMOFF"].ToString());
                    // Only the first row with a matching IDLIST is removed for each switched-off
                    // item.
                    if (lRows.Length > 0) t.Rows.Remove(lRows[0]);
                }
            }
            return t;
        }

		/// <summary> Vrati true pokud je skupina atributu pro produkt povolena
		/// </summary>
		/// <param name="aDb"></param>
		/// <param name="aIdAttrGroup"></param>
		/// <param name="aIdDocumentItem"></param>
		/// <returns>bool</returns>
		public static bool IsAttrGroupForProductEnabled(DBLib aDb, long aIdAttrGroup, long aIdDocumentItem)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            // A group is allowed only when a valid condition for the limit's product and product
            // type exists for the group's type with MAXCOUNT above zero.
            string lSql = "SELECT COUNT(1) FROM ID_PRODUCTATTRGROUPCOND C JOIN ID_CORPLIMITPROPERTY P " +
                "ON (P.IDPRODUCT = C.IDLISTPRODUCT AND P.IDPRODUCTTYPE = C.IDLISTPRODUCTTYPE) " +
                "JOIN ID_CORPLIMITATTRGROUP AG ON (AG.IDLIMATTRGROUPTYPE = C.IDLIMATTRGROUPTYPE) " +
                "WHERE @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND C.MAXCOUNT > 0 " +
                "AND P.IDDOCUMENTITEM = @IDDI AND AG.IDCORPLIMITATTRGROUP = @IDAG";
            lPars.AddLong("IDDI", aIdDocumentItem);
            lPars.AddLong("IDAG", aIdAttrGroup);
            lPars.AddDateTime("NOW", DateTime.Now);

            return aDb.GetLongResult(lSql, lPars) > 0;
        }
    }
}
