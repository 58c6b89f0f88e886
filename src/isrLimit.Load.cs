/*
 * Loads a limit document item from the database into the typed data set mLimit_DS and offers a
 * short Save overload. Load can first run the base item load, then reads the limit's currently
 * valid property values in one single-row query. For item types 100800 and 100802 it also reads a
 * row of corporate limit properties joined to lookup tables. Lookup names come from NAME when
 * mLanguage is "CZ" and from NAMEENG for any other value, including null. Nulls in the filled data
 * set are then passed to ReplaceDBNulls, and Save forwards to the full Save overload with null for
 * the first six arguments and false for the seventh.
 */
using System;
using cz.belletix.ISRCorporateBase.TypedDataSets;
using ParameterCollection = cz.belletix.db.ParameterCollection;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Wrapper class which encapsulates Limit item and its behavior.
	/// </summary>
	public partial class isrLimit : isrDocumentItem
	{
		/// <summary>
		/// Loads ISR Limit
		/// </summary>
		/// <param name="aId">item Id</param>
		/// <param name="aLoadBase">Load base</param>
		/// <returns></returns>
		private bool Load(long aId, bool aLoadBase)
		{
			// Load Item
			bool vResult = true;
			// When aLoadBase is false, the base load is skipped and vResult stays true, so the
			// limit queries always run. IdDocumentItemType, which is checked below, then keeps
			// whatever value it held before this call.
			if (aLoadBase) vResult = base.Load(aId);
			// On a failed base load the method returns false before mLimit_DS is reassigned, so a
			// data set from an earlier load stays in place.
			if (vResult)
			{
				// SQL Select statement
				mSqlString = @"SELECT
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDEUR')),0) AS OUTSTANDEUR, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGEUR')),0) AS EXISTINGEUR, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGEEUR')),0) AS CHANGEEUR, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWEUR')),0) AS NEWEUR, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'OUTSTANDCZK')),0) AS OUTSTANDCZK, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'EXISTINGCZK')),0) AS EXISTINGCZK, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'CHANGECZK')),0) AS CHANGECZK, 
								NVL((SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NEWCZK')),0) AS NEWCZK, 
								(SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'LIMITSECTION')) AS LIMITSECTION, 
								(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE')) AS IDLIMITTYPE, 
								(SELECT CODE FROM RM_LIST WHERE IDLIST = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE'))) AS LIMITTYPECODE, 
								(SELECT " + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" FROM RM_LIST WHERE IDLIST = (SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDLIMITTYPE'))) AS LIMITTYPENAME, 
								(SELECT NUMERICVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'IDNWU')) AS IDNWU, 
								(SELECT STRINGVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'NWUPARTNER')) AS NWUPARTNER, 
								(SELECT BOOLEANVALUE FROM ID_VALUE WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'ISMANUALLYSET')) AS MANUALLYSET 
								FROM DUAL";

				// Parametery
				ParameterCollection vParams = new ParameterCollection(DB);
				// In the first query, each property is read through a scalar subquery on ID_VALUE
				// keyed by this item id and the property CODE. Selecting from DUAL always yields
				// exactly one row. Each subquery must match at most one row, otherwise the
				// database raises an error instead of returning data.
				vParams.AddLong("ID", aId);
				// @NOW is the local clock at call time, so only values whose VALIDFROM..VALIDTO
				// range contains this moment are picked. The eight amount columns are wrapped in
				// NVL and come back as 0 when no value is valid now. LIMITSECTION, IDLIMITTYPE,
				// IDNWU, NWUPARTNER, MANUALLYSET and the two limit-type lookups come back NULL
				// instead. For example, an OUTSTANDEUR value valid only until yesterday yields 0,
				// not the old amount.
				vParams.AddDateTime("NOW", System.DateTime.Now);

				// Vyplnim typovane Datove sady
				mLimit_DS = new tdsIsrLimitInfo();
				// A fresh tdsIsrLimitInfo replaces any earlier one on every successful load.
				// tblIsrLimitProperty is filled only in the branch below, so for other item types
				// it keeps the state of the newly created data set.
				DB.FillDataTable(mLimit_DS.tblIsrLimitInfo, mSqlString, vParams);

				// nacteme dodatecne upresnujici vlastnosti Produktu K2P podle typu itemu.
				if (IdDocumentItemType == 100800L || IdDocumentItemType == 100802L)
				{
					// SQL Select statement
					mSqlString = @"SELECT CP.IDPRODUCTRCCG, PRC." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" PRODUCTRCCG, 
									CP.IDPRODUCTTYPE, PT." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" PRODUCTTYPE, 
									CP.IDPRODUCT, P." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" PRODUCTNAME, 
									CP.IDLIMITTREE, LT." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" LIMITTREENAME, LT.CODE LIMITTREECODE, 
									CP.LIMITNAME, NVL(CP.LIMITNAMEEDITED, 'N') LIMITNAMEEDITED, 
									CP.IDBANKSYSTEM, BS." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" BANKSYSTEM, 
									CP.IDLIMITCURRENCY, C.CODE LIMITCURRENCY, 
									CP.IDCOMMITED, COM." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMITED, 
									CP.IDVARIABLE, VAR." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" VARIABLE, 
									CP.VARIABLEDESCR, CP.PURPOSE, CP.FULLPERIOD, CP.PROCESSINGFEE, 
									CP.IDPROCFEEMATURITY, PFM." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" PROCFEEMATURITY, CP.PROCFEENOTE, 
									CP.ADMINISTRATIONFEE, CP.IDADMINFEECURRENCY, AFC.CODE ADMINFEECURRENCY, 
									CP.IDADMINFEEMATURITY, AFM." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" ADMINFEEMATURITY, CP.ADMINFEENOTE, 
									CP.COMMITEMENTFEE, 
									CP.IDCOMMFEEMATURITY, CFM." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMFEEMATURITY, CP.COMMFEENOTE, 
									CP.IDLENDINGPOLICY, LP." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" LENDINGPOLICY, 
									CP.IDFORBEARANCE, FBR." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" FORBEARANCE, 
									CP.COLLATERAL, 
									CP.IDLAW, LAW." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" LAW, CP.OTHERLAW, 
									CP.IDLANGUAGE, LAN." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" LANGUAGE, CP.OTHERLANGUAGE, 
									CP.NETMARGIN, CP.IDPROCFEECURRENCY, PFC.CODE PROCFEECURRENCY, 
									CP.SPECIFICATION, CP.PROCFEEDESCR, CP.ADMINFEEDESCR, 
									CP.IDREQUESTTYPE, RQ." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" REQUESTTYPE, 
									CP.IDCREDITPURPOSE, CPP." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" CREDITPURPOSE, 
									CP.IDWCFINSPEC, WFS." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" WCFINSPEC, 
									CP.SPECPARTAGRMT, CP.SPECINVEST, CP.FININCLVAT, 
									CP.IDSPECFINANCING, SFI." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" SPECFINANCING, 
									CP.SPECWORKS, CP.SPECRE, 
									CP.IDREFINPURPREL, RPR." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" REFINPURPREL, 
									CP.IDREFINCREDITOR, DECODE(CP.IDREFINCREDITOR, NULL, NULL, DECODE(RCR.IDPARTNERTYPE, 1, RCR.NAME || '(' || RCR.IDENTNUMBER || ')', 3, RCR.NAME || '(' || RCR.IDENTNUMBER || ')', 4, DECODE(RCR.IDPARTNERTYPE2, 1, RCR.NAME || '(' || RCR.IDENTNUMBER || ')', 3, RCR.NAME || '(' || RCR.IDENTNUMBER || ')', RCR.SURNAME || ' ' || RCR.FIRSTNAME1 || '(' || RCR.IDENTIFICATIONNUMBER || ')'), RCR.SURNAME || ' ' || RCR.FIRSTNAME1 || '(' || RCR.IDENTIFICATIONNUMBER || ')')) REFINCREDITOR, 
									CP.SPECREFCREDIT, CP.SPECOTHERDRAWDOWN, CP.SPECFINOBJECT, CP.SPECRELAND, CP.SPECREBUILD, CP.OPORTUNITY, CP.IDOPORTUNITY, CP.PRODCATNUM, CP.APPID, CP.LIMIT_UID, CP.LASTCRMSTATUS, CP.IDPRODUCTTEMPLATE, PTN.NAME PRODUCTTEMPLATE, CP.ISTEMPLATEENABLED, 
									CP.IDGRAVITY, GR." + (mLanguage == "CZ" ? "NAME" : "NAMEENG") + @" GRAVITY,
									CP.MATURITY, CP.AVAILABILITY, CP.PRICING, CP.LOCALAUTHORITY, CP.LOCALAPPROVED, CP.IDCOUNTRYOFRISK, CRI.CODE COUNTRYOFRISK, CP.EXPORTNOTES, CP.IDLIMITRELATION, CP.GEMLIMIT, CP.STRF, 
									CP.OPCE, CP.IDSPPISTATE, CP.IDSPPISTATEPREV, SST.NAME SPPISTATENAME
									FROM ID_CORPLIMITPROPERTY CP 
									LEFT OUTER JOIN RM_LIST PRC ON (PRC.IDLIST = CP.IDPRODUCTRCCG) 
									LEFT OUTER JOIN RM_LIST PT ON (PT.IDLIST = CP.IDPRODUCTTYPE) 
									LEFT OUTER JOIN RM_LIST P ON (P.IDLIST = CP.IDPRODUCT) 
									LEFT OUTER JOIN RM_LIST LT ON (LT.IDLIST = CP.IDLIMITTREE) 
									LEFT OUTER JOIN RM_LIST BS ON (BS.IDLIST = CP.IDBANKSYSTEM) 
									LEFT OUTER JOIN RM_CURRENCY C ON (C.IDCURRENCY = CP.IDLIMITCURRENCY) 
									LEFT OUTER JOIN RM_LIST COM ON (COM.IDLIST = CP.IDCOMMITED) 
									LEFT OUTER JOIN RM_LIST VAR ON (VAR.IDLIST = CP.IDVARIABLE) 
									LEFT OUTER JOIN RM_LIST PFM ON (PFM.IDLIST = CP.IDPROCFEEMATURITY) 
									LEFT OUTER JOIN RM_CURRENCY AFC ON (AFC.IDCURRENCY = CP.IDADMINFEECURRENCY) 
									LEFT OUTER JOIN RM_CURRENCY PFC ON (PFC.IDCURRENCY = CP.IDPROCFEECURRENCY) 
									LEFT OUTER JOIN RM_LIST AFM ON (AFM.IDLIST = CP.IDADMINFEEMATURITY) 
									LEFT OUTER JOIN RM_LIST CFM ON (CFM.IDLIST = CP.IDCOMMFEEMATURITY) 
									LEFT OUTER JOIN RM_LIST LP ON (LP.IDLIST = CP.IDLENDINGPOLICY) 
									LEFT OUTER JOIN RM_LIST FBR ON (FBR.IDLIST = CP.IDFORBEARANCE) 
									LEFT OUTER JOIN RM_LIST LAW ON (LAW.IDLIST = CP.IDLAW) 
									LEFT OUTER JOIN RM_LIST LAN ON (LAN.IDLIST = CP.IDLANGUAGE) 
									LEFT OUTER JOIN RM_LIST RQ ON (RQ.IDLIST = CP.IDREQUESTTYPE) 
									LEFT OUTER JOIN RM_LIST CPP ON (CPP.IDLIST = CP.IDCREDITPURPOSE) 
									LEFT OUTER JOIN RM_LIST WFS ON (WFS.IDLIST = CP.IDWCFINSPEC) 
									LEFT OUTER JOIN RM_LIST SFI ON (SFI.IDLIST = CP.IDSPECFINANCING) 
									LEFT OUTER JOIN RM_LIST RPR ON (RPR.IDLIST = CP.IDREFINPURPREL) 
									LEFT OUTER JOIN RM_LIST GR ON (GR.IDLIST = CP.IDGRAVITY) 
									LEFT OUTER JOIN RM_PARTNER RCR ON (RCR.IDPARTNER = CP.IDREFINCREDITOR) 
									LEFT OUTER JOIN ID_PRODUCTTEMPLATE PTN ON (PTN.IDPRODUCTTEMPLATE = CP.IDPRODUCTTEMPLATE) 
									LEFT OUTER JOIN RM_COUNTRY CRI ON CRI.IDCOUNTRY =  CP.IDCOUNTRYOFRISK
									LEFT OUTER JOIN ID_SPPISTATETYPE SST ON SST.IDSPPISTATETYPE = CP.IDSPPISTATE
									WHERE CP.IDDOCUMENTITEM = @ID";

					// Parametery
					vParams = new ParameterCollection(DB);
					// The second query needs a new parameter collection with only ID, because it
					// has no @NOW and applies no validity filter to ID_CORPLIMITPROPERTY. Every
					// join is LEFT OUTER, so the property row is still returned when a lookup id
					// is null or unmatched; the joined name or code is then NULL. REFINCREDITOR is
					// NULL when IDREFINCREDITOR is null. For partner type 1 or 3 it is
					// NAME(IDENTNUMBER). Type 4 applies the same test to IDPARTNERTYPE2. Every
					// other case gives SURNAME FIRSTNAME1(IDENTIFICATIONNUMBER); for example, type
					// 2 with surname Novak, first name Jan and number 123 gives "Novak Jan(123)".
					vParams.AddLong("ID", aId);

					// Vyplnim typovane Datove sady
					DB.FillDataTable(mLimit_DS.tblIsrLimitProperty, mSqlString, vParams);
				}

				// Replace DbNulls for DateTimes and Numeric
				JamesBase.jmsObject.ReplaceDBNulls(mLimit_DS);

				// OK
				return true;
			}
			// NOK
			return false;
		}

		/// <summary>
		/// Save the Document including all its properties and items. This method call the method ISRCorporateBase.isrLimit.Save</summary>
		/// <param name="aIdUser">ID of the user logged in</param>
		/// <param name="aUserName">User name logged in</param>
		/// <returns>If OK returns property IDDOCUMENT else &lt;0</returns>
		public long Save(long aIdUser, string aUserName, DateTime aDateForRate)
		{
			// Call the big honcho
			return Save(null, null, null, null, null, null, false, aIdUser, aUserName,aDateForRate);
		}

	}
}
