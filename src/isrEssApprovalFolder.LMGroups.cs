using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters;
using System.Data.Common;
using System.Text.RegularExpressions;

using cz.belletix.db;
using cz.belletix.isor.Frame;

using RB.Isor.Common.Services;
using RB.Isor.Common.Lists;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Pouze pro business analyticke metody, neodvozovat z teto tridy!
	/// </summary>
	public partial class isrEssApprovalFolder : isrFolder
	{
		
		/// <summary>
		/// Jednotlive analyzy z minulosti pro pridani do seznamu analyz k aktualnimu zasadnimu listu
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdPartner">Id rozpracovaneho klienta</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu</param>
		/// <returns>Data</returns>
		public static DataTable GetPartnerAnalysesForAdd(DBLib aDb, long aIdPartner, long aIdFolder) 
		{
			DataTable dt = new DataTable();

			// Returns at most two rows: the newest closed analysis and the newest one still in
			// process. ROWNUM = 1 is applied outside the ordered subquery, so it picks the top row
			// after sorting. Moving it into the inner WHERE would pick an arbitrary row instead.
			// The client is matched by IDENTNUMBER or IDENTIFICATIONNUMBER, so analyses kept under
			// other partner records of the same client are found too.
			string query = @"SELECT * 
					FROM
					(
						(
							SELECT * FROM
							(
								SELECT F.IDFOLDER, F.NAME, F.CODE, FST.NAME STATE, U.IDUSER IDUSERCLOSEDBY, U.SURNAME || ' ' || U.FIRSTNAME CLOSEDBY, F.DATECLOSED CLOSEDAT
								FROM RM_FOLDER F 
								JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
								JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
								JOIN RM_USER U ON (U.IDUSER = F.IDUSERLASTLYEDITEDBY) 
								WHERE PF.IDPARTNER IN 
								(
									SELECT IDPARTNER FROM RM_PARTNER WHERE IDENTNUMBER IS NOT NULL AND IDENTNUMBER = (SELECT IDENTNUMBER FROM RM_PARTNER WHERE IDPARTNER = @IDPARTNER) 
									UNION 
									SELECT IDPARTNER FROM RM_PARTNER WHERE IDENTIFICATIONNUMBER IS NOT NULL AND IDENTIFICATIONNUMBER = (SELECT IDENTIFICATIONNUMBER FROM RM_PARTNER WHERE IDPARTNER = @IDPARTNER)
								) 
								AND F.IDFOLDERTYPE = 102  AND F.DATECLOSED IS NOT NULL
								AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER') 
								AND FST.CODE = 'CLOSED' 
								ORDER BY CLOSEDAT DESC
							)
							WHERE ROWNUM = 1
						)
						UNION 
						(
							SELECT * FROM 
							(
								SELECT F.IDFOLDER, F.NAME, F.CODE, FST.NAME STATE, null IDUSERCLOSEDBY, null CLOSEDBY, null CLOSEDAT 
								FROM RM_FOLDER F 
								JOIN RM_PARTNERFOLDER PF ON (PF.IDFOLDER = F.IDFOLDER) 
								JOIN RM_FOLDERSTATETYPE FST ON (FST.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
								WHERE PF.IDPARTNER IN 
								(
									SELECT IDPARTNER FROM RM_PARTNER WHERE IDENTNUMBER IS NOT NULL AND IDENTNUMBER = (SELECT IDENTNUMBER FROM RM_PARTNER WHERE IDPARTNER = @IDPARTNER) 
									UNION 
									SELECT IDPARTNER FROM RM_PARTNER WHERE IDENTIFICATIONNUMBER IS NOT NULL AND IDENTIFICATIONNUMBER = (SELECT IDENTIFICATIONNUMBER FROM RM_PARTNER WHERE IDPARTNER = @IDPARTNER)
								) 
								AND F.IDFOLDERTYPE = 102 
								AND PF.IDPARTNERFOLDERTYPE = (SELECT IDPARTNERFOLDERTYPE FROM RM_PARTNERFOLDERTYPE WHERE CODE = 'MAINBORROWER') 
								AND FST.CODE = 'INPROCESS' 
								ORDER BY F.LASTLYEDITEDAT DESC
							)
							WHERE ROWNUM = 1
						)
					)
					WHERE IDFOLDER NOT IN 
						(SELECT IDANALYSIS 
							FROM ID_CORPANALYSISREL 
							WHERE IDFOLDER = @IDF 
							AND IDPARTNER = @IDPARTNER 
							AND IDAPPROVALPROCEDURE = @IDAP 
							AND @NOW BETWEEN VALIDFROM AND VALIDTO
						)";

			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDPARTNER", aIdPartner);
			param.AddLong("IDF", aIdFolder);
			// The exclusion uses the latest main approval round. Analyses already linked to that
			// round, and still valid now, are not offered again.
			param.AddLong("IDAP", GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
			param.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dt, query, param);

			return dt;
		}

		#region Schvalovaci kola
		/// <summary>
		/// Seznam schvalovacich kol
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu</param>
		public static DataTable GetMainApprovalProcedures(DBLib aDb, long aIdFolder, string aCodeLanguage)
		{
			// The language suffix is appended to the column name, so "EN" reads G.NAMEEN and "CZ"
			// reads G.NAME. aCodeLanguage must be a code for which such a column exists. It is
			// concatenated into the SQL and is not bound as a parameter. Rows come newest first,
			// and INDENT is 0 only for gravity C_TC_GRAVITY_S.
			string query = @"SELECT AP.IDAPPROVALPROCEDURE, AP.CREATEDAT, AP.DATECLOSED, AP.IDUSERCLOSEDBY, AP.LASTSTEPNAME, AP.DATEAPPROVAL, 
									U.SURNAME || ' ' || U.FIRSTNAME AS CLOSEDBY, DECODE(G.CODE, 'C_TC_GRAVITY_S', 0, 1) AS INDENT,
									G.NAME" + (aCodeLanguage == "CZ" ? "" : aCodeLanguage) + @" AS GRAVITY, AP.APPROVED,
									RM_Corporate_pkg.ExistCompletedChecklist(AP.IDAPPROVALPROCEDURE) AS CHECKLIST
									FROM RM_APPROVALPROCEDURE AP
									LEFT JOIN RM_USER U ON U.IDUSER = AP.IDUSERCLOSEDBY
									LEFT JOIN RM_LIST G ON G.IDLIST = AP.IDGRAVITY
									WHERE AP.IDFOLDER = @IDFOLDER AND AP.IDAPPROVALPROCEDURETYPE = 11101 ORDER BY AP.CREATEDAT DESC";

			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDFOLDER", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, query, param);

			return dt;
		}

		/// <summary>
		/// Vrati informace o vybranem schvalovacim kole
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola</param>
		/// <returns>Data</returns>
		public static DataTable GetApprovalProcedureInfo(DBLib aDb, long aIdApprovalProcedure)
		{
			// CLOSEDBY is a scalar subquery, so it yields null when no user is set. It raises an
			// error if IDUSER matched more than one user row.
			string query = "SELECT IDAPPROVALPROCEDURE, CREATEDAT, DATECLOSED, IDUSERCLOSEDBY, LASTSTEPNAME, DATEAPPROVAL, (SELECT SURNAME || ' ' || FIRSTNAME FROM RM_USER WHERE IDUSER = IDUSERCLOSEDBY) CLOSEDBY FROM RM_APPROVALPROCEDURE WHERE IDAPPROVALPROCEDURE = @IDAP";

			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDAP", aIdApprovalProcedure);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, query, param);

			return dt;
		}
		#endregion

		#region Skupiny ESS
		/// <summary>
		/// Vytvori zaznam skupiny propojene s vybranym schvalovacim kolem
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aGroupName">Nazev skupiny</param>
		/// <param name="aGroupCode">Kod skupiny</param>
		/// <param name="aGroupId">Efektivni id skupiny</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu ZL</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola</param>
		/// <param name="aUser">Login prihlaseneho uzivatele</param>
		public static long CreateLMGroup(DBLib aDb, string aGroupName, string aGroupCode, string aGroupId, long aIdFolder, long aIdApprovalProcedure, string aUser)
		{
			try
			{
				// The id is taken from the sequence before the insert so that it can be returned
				// to the caller. A failed insert still uses up that sequence value.
				string query = "SELECT ID_LMGROUP_SEQ.NEXTVAL FROM DUAL";
				long idNewLMGroup = aDb.GetLongResult(query, null);

				query = "INSERT INTO ID_LMGROUP (IDLMGROUP, GROUPNAME, GROUPCODE, GROUPID, IDFOLDER, IDAPPROVALPROCEDURE, CREATEDBY, CREATEDAT) VALUES (@ID, @GRNAME, @GRCODE, @GRID, @IDF, @IDAP, @U, @NOW)";

				ParameterCollection param = new ParameterCollection(aDb);
				param.AddString("GRNAME", aGroupName);
				param.AddString("GRCODE", aGroupCode);
				param.AddString("GRID", aGroupId);
				param.AddLong("ID", idNewLMGroup);
				param.AddLong("IDF", aIdFolder);
				param.AddLong("IDAP", aIdApprovalProcedure);
				param.AddString("U", aUser);
				param.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(query, param);

				return idNewLMGroup;
			}
			catch (Exception x)
			{
				log.Error(x);
				throw new Exception("CreateLMGroup:" + x.Message, x);
			}
		}
		
		/// <summary>
		/// This variant creates the group with no folder and no approval round. Such a row is never
		/// found by the lookups below, which all filter on IDFOLDER and IDAPPROVALPROCEDURE.
		/// </summary>
		public static long CreateLMGroupEmpty(DBLib aDb, string aGroupName, string aGroupCode, string aGroupId, string aUser)
		{
			try
			{
				string query = "SELECT ID_LMGROUP_SEQ.NEXTVAL FROM DUAL";
				long idNewLMGroup = aDb.GetLongResult(query, null);

				query = "INSERT INTO ID_LMGROUP (IDLMGROUP, GROUPNAME, GROUPCODE, GROUPID, CREATEDBY, CREATEDAT) VALUES (@ID, @GRNAME, @GRCODE, @GRID, @U, @NOW)";

				ParameterCollection param = new ParameterCollection(aDb);
				param.AddString("GRNAME", aGroupName);
				param.AddString("GRCODE", aGroupCode);
				param.AddString("GRID", aGroupId);
				param.AddLong("ID", idNewLMGroup);
				param.AddString("U", aUser);
				param.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(query, param);

				return idNewLMGroup;
			}
			catch (Exception x)
			{
				log.Error(x);
				// The message prefix matches CreateLMGroup, so a logged error does not say which
				// of the two methods failed.
				throw new Exception("CreateLMGroup:" + x.Message, x);
			}
		}

		/// <summary>
		/// Zmeni jmeno a kod skupiny ESS
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aGroupName">Nazev skupiny</param>
		/// <param name="aGroupCode">Kod skupiny</param>
		/// <param name="aGroupId">Efektivni id skupiny</param>
		/// <param name="aUser">Login prihlaseneho uzivatele</param>
		public static long UpdateLMGroup(DBLib aDb, long aIdFolder, string aGroupName, string aGroupCode, string aGroupId, string aUser)
		{
			try
			{
				// The group is resolved through the latest main approval round only. If none is
				// found, the id is long.MinValue and the UPDATE changes no rows without raising an
				// error.
				long idLMGroup = GetIdLMGroup(aDb, aIdFolder);

				string query = @"UPDATE ID_LMGROUP SET GROUPNAME = @N, GROUPCODE = @C, GROUPID = @GID, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
																WHERE IDLMGROUP = @ID";

				ParameterCollection param = new ParameterCollection(aDb);
				param.AddString("N", aGroupName);
				param.AddString("C", aGroupCode);
				param.AddString("GID", aGroupId);
				param.AddLong("ID", idLMGroup);
				param.AddString("U", aUser);
				param.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(query, param);

				return idLMGroup;
			}
			catch (Exception x)
			{
				log.Error(x);
				throw new Exception("UpdateLMGroup:" + x.Message, x);
			}
		}

		/// <summary>
		/// Vrati nazev ESS skupiny ke schvalovacimu kolu
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola skupiny</param>
		/// <returns>Jmeno skupiny</returns>
		public static string GetLMGroupName(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			string query = "SELECT GROUPNAME FROM ID_LMGROUP WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", aIdApprovalProcedure);
			DataTable lm = new DataTable();
			aDb.FillDataTable(lm, query, param);

			if (lm.Rows.Count > 0)
			{
				// Only the first row is used if several groups share a folder and round. An empty
				// string means no group exists.
				return lm.Rows[0]["GROUPNAME"].ToString();
			}

			return string.Empty;
		}
		
		/// <summary>
		/// Vrati id skupiny ESS ke schvalovacimu kolu (pozor skupina jiz nemusi byt existovat)
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <returns>Id skupiny (long.MinValue pokud neexistuje)</returns>
		public static long GetLMGroupId(DBLib aDb, long aIdFolder)
		{
			return GetLMGroupId(aDb, aIdFolder, GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
		}
		/// <summary>
		/// Vrati id skupiny ESS ke schvalovacimu kolu (pozor skupina jiz nemusi byt existovat)
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola skupiny</param>
		/// <returns>Id skupiny (long.MinValue pokud neexistuje)</returns>
		public static long GetLMGroupId(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			string query = "SELECT GROUPID FROM ID_LMGROUP WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", aIdApprovalProcedure);
			DataTable lm = new DataTable();
			aDb.FillDataTable(lm, query, param);

			// GROUPID can be null for a group record that has no ESS group. Null is treated the
			// same as a missing row and returns long.MinValue.
			if (lm.Rows.Count > 0 && lm.Rows[0]["GROUPID"] != DBNull.Value)
			{
				return Convert.ToInt64(lm.Rows[0]["GROUPID"]);
			}

			return long.MinValue;
		}

		/// <summary>
		/// Ziska skupinu ze SPD podle id skupiny v ESS a ID schvalovaciho kola (kdyz skupina neexistuje vraci se null).
		/// </summary>
		/// <param name="aDb">DB</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola skupiny</param>
		/// <returns>Objekt skupiny</returns>
		public static SubjebelleTixService.Group GetLMGroup(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			long idLMGroup = GetLMGroupId(aDb, aIdFolder, aIdApprovalProcedure);
			// Any negative value counts as missing, which covers the long.MinValue sentinel.
			if (idLMGroup < 0)
			{ // neexistuje skupina ke schvalovacimu kolu
				return null;
			}

			return SubjebelleTix.GetGroup(idLMGroup);
		}

		/// <summary>
		/// Vrati id skupiny ESS ke schv. kolu
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <returns>Id skupiny (long.MinValue pokud neexistuje)</returns>
		public static long GetIdLMGroup(DBLib aDb, long aIdFolder)
		{
			string query = "SELECT IDLMGROUP FROM ID_LMGROUP WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
			DataTable lm = new DataTable();
			aDb.FillDataTable(lm, query, param);

			if (lm.Rows.Count > 0)
			{
				return Convert.ToInt64(lm.Rows[0]["IDLMGROUP"]);
			}

			return long.MinValue;
		}

		/// <summary>
		/// Zaznam ESS skupiny ke schvalovacimu kolu
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <returns>Sada informaci o skupine (nebo null pokud neexistuje)</returns>
		private static DataRow GetLMGroup(DBLib aDb, long aIdFolder)
		{
			string query = "SELECT * FROM ID_LMGROUP WHERE IDFOLDER = @IDF AND IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
			DataTable lm = new DataTable();
			aDb.FillDataTable(lm, query, param);

			if (lm.Rows.Count > 0)
			{
				return lm.Rows[0];
			}

			return null;
		}
		#endregion

		#region Clenove ESS skupiny
		/// <summary>
		/// Vrati hlavni skupinu + jeji subskupiny financovanych partneru
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola skupiny</param>
		/// <param name="aFinancedPartners">Financovani partneri v SPD</param>
		public static DataTable GetGroupAndSubgroups(DBLib aDb, long aIdApprovalProcedure, DataTable aFinancedPartners)
		{
			// The first row is treated as the main group. Subgroups found below are appended after
			// it, so row order matters to callers.
			string query = "SELECT GROUPID AS ID, GROUPNAME AS NAME FROM ID_LMGROUP WHERE IDAPPROVALPROCEDURE = @IDAP AND GROUPID IS NOT NULL";
			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDAP", aIdApprovalProcedure);
			DataTable groups = new DataTable();
			aDb.FillDataTable(groups, query, param);

			//najizi hlavni skupinu z ESS
			int idGroup = -1;
			// The main ESS group id is needed so it can be left out of the subgroup list. If there
			// is no main group, idGroup stays -1 and every subgroup is kept.
			if (groups.Rows.Count > 0 && groups.Rows[0]["ID"] != DBNull.Value)
			{
				SubjebelleTixService.Group main = SubjebelleTix.GetGroup(Convert.ToInt64(groups.Rows[0]["ID"]));
				if (main == null)
				{
					// A group id is stored but the service cannot return it. This throws rather
					// than continuing with an incomplete list.
					throw new Exception("Nepodařilo se získat aktuální informace o ekonomicky spjaté skupině. ID:" + groups.Rows[0]["ID"]);
				}

				idGroup = main.Id;
			}

			//doplni subskupiny skupiny ESS
			List<SubjebelleTixService.Group> subs = new List<SubjebelleTixService.Group>();
			foreach (DataRow r in aFinancedPartners.Rows)
			{
				//najde subskupiny financovaneho partnera a ulozi ty, co jeste nejsou zadany
				SubjebelleTixService.Group[] sgs = SubjebelleTix.GetSubjebelleTixs(r["IDSD"], null, new string[] { "SUBGCC" });
				if (sgs != null && sgs.Length > 0)
				{
					foreach (SubjebelleTixService.Group sg in sgs)
					{
						//zahodi hl. skupinu
						if(sg.Id != idGroup && !subs.Exists(g => g.Id == sg.Id))
						{
							subs.Add(sg);
						}
					}
				}
			}

			foreach (SubjebelleTixService.Group sg in subs)
			{
				// The values must follow the column order ID, NAME from the query above.
				groups.Rows.Add(new object[] { sg.Id, sg.Name });
			}

			return groups;
		}

		/// <summary>
		/// Id schvalovatelu (RM_USER.IDUSER) primarni rizike financovanych partneru ve skupine ESS
		/// </summary>
		/// <param name="aDb">DB</param>
		/// <param name="aIdFolder">Id DZ</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola</param>
		/// <returns></returns>
		public static List<long> GetLMGroupMembersPrimaryRiscCare(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			List<long> ids = new List<long>();

			// Throws NullReferenceException if the Placement setting is missing. In TEST
			// placements the risk manager is read from RM_PARTNERCARE instead of the subject
			// directory service.
			if (ConfigurationManager.AppSettings["Placement"].StartsWith("TEST"))
			{ // v zatizitelne zadnou RCB, nastavuji se na test
				string q = "SELECT IDUSER FROM RM_PARTNERCARE WHERE IDPARTNER = @IDP AND SYSDATE BETWEEN VALIDFROM AND VALIDTO AND PARTNERCARETYPE = 'PrimaryCare.RiskManager'";
				foreach (DataRow r in GetLMGroupMembers(aDb, aIdFolder, aIdApprovalProcedure).Rows)
				{
					try
					{
						ParameterCollection param = new ParameterCollection(aDb);
						param.AddLong("IDP", r["IDPARTNER"]);
						// Lookup failures, such as no row found, are swallowed per partner, so a
						// partner without a risk manager is skipped. Duplicate user ids are not
						// removed in either branch.
						long idu = aDb.GetLongResult(q, param);
						if (idu > 0)
						{
							ids.Add(idu);
						}
					}
					catch (Exception) { }
				}
			}
			else
			{
				foreach (DataRow r in GetLMGroupMembers(aDb, aIdFolder, aIdApprovalProcedure).Rows)
				{
					// Every member triggers a call to the subject directory service under the
					// current user's short name.
					Partner p = SubjectDirectory.GetPartnerByIdPartner(aDb, Convert.ToInt64(r["IDPARTNER"]), UserIdentity.Current.ShortName);
					if (p != null && p.PrimaryCareRisk != null && p.PrimaryCareRisk.IdUser > 0)
					{
						ids.Add(p.PrimaryCareRisk.IdUser);
					}
				}
			}

			return ids;
		}

		/// <summary>
		/// Pocet financovanych partneru ve skupine ESS
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola skupiny</param>
		/// <returns>Pocet partneru</returns>
		public static long GetLMGroupMembersCount(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			// Only members with FINANCED = 'Y' are counted, matching the rows GetLMGroupMembers
			// returns.
			string query = "SELECT COUNT(1) FROM ID_LMGROUP G JOIN ID_LMGROUPMEMBER GM USING (IDLMGROUP) WHERE G.IDFOLDER = @IDF AND G.IDAPPROVALPROCEDURE = @IDAP AND GM.FINANCED = 'Y'";

			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", aIdApprovalProcedure);
			return aDb.GetLongResult(query, param);
		}

		/// <summary>
		/// Partneri pro vybranou skupinu ve schvalovacim kole
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aIdApprovalProcedure">Id schvalovaciho kola skupiny</param>
		/// <returns>Partneri skupiny</returns>
		public static DataTable GetLMGroupMembers(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			// For partner types 1 and 3 the name is the company name. For type 4 the display name
			// depends on IDPARTNERTYPE2. All other types use surname and first name. Sorting is by
			// P.NAME, which can be null for persons, so those rows sort separately from the
			// displayed name.
			string query = @"SELECT DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) NAME, P.IDPARTNER 
								FROM ID_LMGROUP G 
								JOIN ID_LMGROUPMEMBER GM ON (GM.IDLMGROUP = G.IDLMGROUP) 
								JOIN RM_PARTNER P ON (P.IDPARTNER = GM.IDPARTNER) 
								WHERE G.IDFOLDER = @IDF AND G.IDAPPROVALPROCEDURE = @IDAP AND GM.FINANCED = 'Y'
								ORDER BY P.NAME";

			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", aIdApprovalProcedure);
			DataTable gms = new DataTable();
			aDb.FillDataTable(gms, query, param);

			return gms;
		}

		/// <summary>
		/// Partneri pro vybranou skupinu ESS ke schv. kolu
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <returns>Partneri skupiny</returns>
		private static DataTable GetLMGroupMembers(DBLib aDb, long aIdFolder)
		{
			// This overload filters on OUTFROMGROUP = 'N' and ignores FINANCED, unlike the public
			// overload. It also uses the latest main round.
			string query = @"SELECT GM.* FROM ID_LMGROUP G
								JOIN ID_LMGROUPMEMBER GM ON (GM.IDLMGROUP = G.IDLMGROUP) 
								WHERE G.IDFOLDER = @IDF AND G.IDAPPROVALPROCEDURE = @IDAP AND GM.OUTFROMGROUP = 'N'";

			ParameterCollection param = new ParameterCollection(aDb);
			param.AddLong("IDF", aIdFolder);
			param.AddLong("IDAP", GetLatestIdMainApprovalProcedure(aDb, aIdFolder));
			DataTable gms = new DataTable();
			aDb.FillDataTable(gms, query, param);

			return gms;
		}

		/// <summary>
		/// Prida partnera ve skupine ESS
		/// Nacte do PP platny rating z RB
		/// </summary>
		/// <param name="aDb">db</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu skupiny</param>
		/// <param name="aIdLMGroup">Id skupiny</param>
		/// <param name="aName">Jmeno</param>
		/// <param name="aIdentifier">Identifikator</param>
		/// <param name="aClientType">Typ klienta</param>
		/// <param name="aIdPartner">Id partnera</param>
		/// <param name="aMain">Je hlavni spolecnost?</param>
		/// <param name="aFinanced">Je financovany?</param>
		/// <param name="aOutFromGroup">Nepatri do skupiny?</param>
		/// <param name="aIdUser">Id prihlaseneho uzivatele</param>
		/// <param name="aUser">Login prihlaseneho uzivatele</param>
		public static void AddLMGroupMember(DBLib aDb, long aIdFolder, long aIdLMGroup, string aName, string aIdentifier, string aClientType, object aIdPartner, string aIdSd, bool aMain, bool aFinanced, bool aOutFromGroup, long aIdUser, string aUser, out Partner p)
		{
			p = null;
			// mp records the current phase, so the rethrown message tells whether the insert, the
			// rating fetch or the rating save failed.
			string mp = "Insert LmGroupMember";

			try
			{
				string query = @"INSERT INTO ID_LMGROUPMEMBER (IDLMGROUPMEMBER, IDLMGROUP, MEMBERNAME, IDENTIFIER, CLIENTTYPECODE, IDPARTNER, IDSUBJECTDIRECTORY, MAINPARTNER, FINANCED, OUTFROMGROUP, CREATEDBY, CREATEDAT) 
									  VALUES (ID_LMGROUPMEMBER_SEQ.NEXTVAL, @IDGROUP, @MNAME, @MIDENT, @TYPECODE, @IDP, @IDSD, @MAIN, @FIN, @OUTGR, @U, @NOW)";

				ParameterCollection param = new ParameterCollection(aDb);
				param.AddString("MNAME", aName);
				param.AddString("MIDENT", aIdentifier);
				param.AddString("TYPECODE", aClientType);
				param.AddLong("IDGROUP", aIdLMGroup);
				param.AddLong("IDP", aIdPartner);
				param.AddString("IDSD", aIdSd);
				param.AddString("MAIN", aMain ? "Y" : "N");
				param.AddString("FIN", aFinanced ? "Y" : "N");
				param.AddString("OUTGR", aOutFromGroup ? "Y" : "N");
				param.AddString("U", aUser);
				param.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(query, param);

				// The member row is inserted before the rating is fetched. If a later phase fails,
				// the member row stays unless the caller rolls back. p is returned only for
				// financed members and stays null otherwise.
				if (aFinanced)
				{ // pro financovane partnery dotahne jeho rating z SD
					mp = "Get partner rating from RCB";
					long id = Convert.ToInt64(aIdPartner);
					p = SubjectDirectory.GetPartnerByIdPartner(aDb, id, aUser);
					long idDocClient = GetFolderDocumentId(aDb, aIdFolder, false, "C_NRD/001");
					mp = "Save partner rating";
					// A rating that is not valid for the corporate segment under the partner's
					// model is stored as null, see GetValidCustomerRating. Accessing p.RatingModel
					// throws if the directory returned no partner.
					isrNextReviewDoc.SaveClientReview(aDb, idDocClient, id, RatingType.GetIdByCodeSafe(aDb, p.RatingModel),
						GetValidCustomerRating(aDb, Rating.GetIdRatingByNameSafe(aDb, RatingSegment.Corp, p.Rating), RatingType.GetIdByCodeSafe(aDb, p.RatingModel))
						, p.RatingApprovalDate, null, null
						, RM.ListDb.GetIdListItemByCode(p.Crs, "C_NRD_CRS"), null, null, null, null, null, null
						, aIdUser, aUser, false, null);
				}
			}
			catch (Exception x)
			{
				log.Error(x);
				throw new Exception("AddLMGroupMember(" + aName + "):faze-" + mp + ": " + x.Message, x);
			}
		}
		#endregion

		#region Attributy schvalovaci zakazky
		/// <summary>
		/// Doplni hodnoty do atributu schvalovaci zakazky na zaklade dat o partnerech v  ESS skupine (GA, PAM, GICS)
		/// </summary>
		/// <param name="aDb">DB</param>
		/// <param name="aIdFolder">Id dosjeho zaznamu ESS skupiny</param>
		/// <param name="partners">Partneri (nactene z RCB)</param>
		/// <param name="aIdUser">Id prihlaseneho uzivatele</param>
		/// <param name="aUser">Login prihlaseneho uzivatele</param>
		public static void FillApprovalAttributes(DBLib aDb, long aIdFolder, List<Partner> partners, long aIdUser, string aUser)
		{
            // Rules for the flags: GAMS is "Y" if any partner is a GAMS client. PAM in RB CZ is
            // "Y" only if every partner has it. With an empty list, both keep their starting
            // values.
            string gamsClient = "N";
            string pamInRbCz = "Y";
            string pam = "";
            string gics = "";
			foreach (Partner p in partners)
			{
				if (p.GamsClient != null && p.GamsClient == 1)
				{
					gamsClient = "Y";
				}
				if (p.PamRbCz == null || p.PamRbCz == 0)
				{
					pamInRbCz = "N";
				}
				// PAM and GICS collapse to "MSMTCH" as soon as two partners differ. For example,
				// PAM values A, A, B give "MSMTCH", which is saved as empty. A partner with an
				// empty or null value resets the comparison.
				if (pam == "")
				{
					pam = p.Pam ?? "";
				}
				else if (!pam.Equals(p.Pam))
				{
					pam = "MSMTCH";
				}
				if (gics == "")
				{
					gics = p.Gics ?? "";
				}
				else if (!gics.Equals(p.Gics))
				{
					gics = "MSMTCH";
				}
			}

			isrApprovalAttributeDoc ad = new isrApprovalAttributeDoc(aDb, GetFolderDocumentId(aDb, aIdFolder, false, "C_APPATR/001"));
			ad.GAMSClient = gamsClient;
			ad.PAMinRBCZ = pamInRbCz;
			ad.PAM = pam == "MSMTCH" ? "" : pam;
			// The PAM unit is set only when every partner is in RB CZ. Otherwise long.MinValue
			// marks it as not set.
			ad.IdPAMUnit = pamInRbCz == "Y" ? Lib.GetIdListByCode(aDb, "CorpNWU", "RBCZ", "CZ") : long.MinValue;

			//takes actual yearly gics number
			if (gics != "" && gics != "MSMTCH")
			{
				Industry ind = Industry.GetValidByCodeNumber(gics);
				if (ind != null)
				{
					ad.IdSectorNew = ind.IdSector;
					ad.IdIndustryNew = ind.Id;
				}
			}

			ad.Save(aIdUser, aUser);
		}
		#endregion
		

		#region ============================================ Aux. ============================================
		protected static object GetValidCustomerRating(DBLib aDb, object aIdRating, object aIdRatingSegment)
		{
			try
			{
				// A null or non-numeric id makes Convert throw. The error is logged and null is
				// returned, so callers store no rating rather than failing.
				if (Rating.IsRatingValidInSegment(aDb, Convert.ToInt64(aIdRating), Convert.ToInt64(aIdRatingSegment), RatingSegment.Corp))
				{
					return aIdRating;
				}
			}
			catch (Exception x)
			{
				log.Error(x);
			}

			return null;
		}

		#endregion
	}
}
