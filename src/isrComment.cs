/*
 * Reads and writes folder comments and the workflow that approves them. The query methods join
 * ID_FOLDERCOMMENT with document, list and user tables to fill grid tables. The write methods
 * change the comment, its partner and limit links and its owner row inside a transaction on aDb.
 * CreateNewComment maps the comment type to a process template, starts a workflow process through
 * aWfDb and opens its first step for the chosen owner. AddNewCommentItem later records each
 * decision, moves the owner and either advances or closes the step. Partner, limit and owner links
 * are time-versioned: a row is current while now lies between VALIDFROM and VALIDTO, and a
 * replaced row gets VALIDTO one second before now.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using cz.belletix.db;
using cz.belletix.isor.Frame;
using cz.belletix.isor.Utils;
using RB.Isor.Common.Services;
using cz.belletix.workflow.workflowbase;

namespace cz.belletix.ISRCorporateBase
{
	/// <summary>
	/// Holds only static members. Each method receives the DBLib it runs on; workflow-related
	/// methods also receive a second DBLib for the workflow tables, and the two are never mixed
	/// within one statement.
	/// </summary>
	public class isrComment
	{
		/// <summary>
		/// Only the notification part of AddNewCommentItem writes to this logger, and only at Debug
		/// level.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		#region "const"

		// procesni sablony
		public const string PROC_RISCINTERVENT = "COTE/001";
		public const string PROC_CCTEXCEPTION = "COTE/002";
		public const string PROC_WAIVER = "COTE/003";
		public const string PROC_OPENDDN = "COTE/004";
		public const string PROC_TPL_LIII = "COTE/005";
		public const string PROC_TPL_LII = "COTE/006";
		public const string PROC_TPL_LI = "COTE/007";
		public const string PROC_TPL_CC = "COTE/008";
		public const string PROC_PRODUCTUNITS = "COTE/009";
		public const string PROC_COMMENTWOAPPROVAL = "COTE/010";
		public const string PROC_REAPPROVAL = "COTE/011";
		public const string PROC_REAPPROVAL2 = "COTE/012";
		/// <summary>
		/// CreateNewComment maps COMMENTTYPE_TECHPROLONG to this template, not to any of the
		/// PROC_TPL_ codes above.
		/// </summary>
		public const string PROC_TPL_NEW = "COTE/013";
		public const string PROC_CHNGAUTH = "COTE/014";
		public const string PROC_FORBEARANCE = "COTE/015";
		public const string PROC_CSP = "COTE/016";
		public const string PROC_EBA = "COTE/017";
		public const string PROC_REAPPROVALSTRF = "COTE/018";

		// role
		public const string ROLE_AM = "ESS_CORP_AM";
		public const string ROLE_AM_LC = "ESS_CORP_AM_LC";
		/// <summary>
		/// The values of ROLE_CRT and ROLE_CCT also appear as literals in the ORDER BY of
		/// GetUserCommentTypes, which ranks these two groups first and second; changing a value
		/// here does not change that query.
		/// </summary>
		public const string ROLE_CRT = "ESS_CORP_RM";
		public const string ROLE_CCT = "ESS_CORP_CCT";
		public const string ROLE_CC = "ESS_CORP_CC";
		public const string ROLE_PLC = "ESS_CORP_PLC";
		public const string ROLE_LII = "ESS_CORP_LII";
		public const string ROLE_LI = "ESS_CORP_LI";
		public const string ROLE_SU = "ESS_CORP_SU";

		// ciselnik typu komentare
		public const string LISTGROUP_COMMENTTYPE = "C_COMM_COMMENTTYPE";
		public const string LISTGROUP_APPRAUTH = "C_COMM_APPRAUTH";
		public const string LISTGROUP_APPREQ = "C_COMM_APPREQ";
		/// <summary>
		/// Used only to name the result in the closing email that AddNewCommentItem sends for
		/// technical prolongation comments.
		/// </summary>
		public const string LISTGROUP_RESULT = "C_COMM_RESULT";
		public const string COMMENTTYPE_RISCINTERVENT = "C_COMMT_001";
		public const string COMMENTTYPE_CCTEXCEPTION = "C_COMMT_002";
		public const string COMMENTTYPE_WAIVER = "C_COMMT_003";
		public const string COMMENTTYPE_OPENDDN = "C_COMMT_004";
		public const string COMMENTTYPE_PRODUCTUNITS = "C_COMMT_005";
		public const string COMMENTTYPE_TECHPROLONG = "C_COMMT_006";
		public const string COMMENTTYPE_COMMENTWOAPPROVAL = "C_COMMT_007";
		public const string COMMENTTYPE_COMMENTREAPPROVAL = "C_COMMT_008";
		/// <summary>
		/// This code and COMMENTTYPE_REAPPROVALSTRF are repeated as literals in
		/// HasFolderInprocessReapprovalComments and GetFolderInprocessReapprovalComments, so a
		/// change here must be copied there.
		/// </summary>
		public const string COMMENTTYPE_COMMENTREAPPROVAL2 = "C_COMMT_009";
		public const string COMMENTTYPE_COMMENTCHNGAUTH = "C_COMMT_010";
		public const string COMMENTTYPE_FORBEARANCE = "C_COMMT_015";
		public const string COMMENTTYPE_CSP = "C_COMMT_016";
		public const string COMMENTTYPE_EBA = "C_COMMT_017";
		public const string COMMENTTYPE_REAPPROVALSTRF = "C_COMMT_018";

		// ciselnik apr_auth
		public const string APPRAUTH_LEVELIII = "C_COMMAA_001";
		public const string APPRAUTH_LEVELII = "C_COMMAA_002";
		public const string APPRAUTH_LEVELI = "C_COMMAA_003";
		public const string APPRAUTH_CC = "C_COMMAA_004";
		public const string APPRAUTH_EMPTY = "C_COMMAA_005";          // prazdny zaznam
		#endregion



		#region "Comment next methods"

		/// <summary>
		/// Returns every comment of the folder, newest first, across all approval procedures. List
		/// names are in Czech when aLanguage is exactly "CZ" and come from NAMEENG for any other
		/// value, including null. The comment type is an inner join, so a comment whose
		/// IDCOMMENTTYPE has no RM_LIST row is dropped. Result, request, author and the three extra
		/// list columns are left joins and come back as DBNull when missing. AddNewCommentItem uses
		/// this overload to find the comment row for its emails.
		/// </summary>
		public static DataTable GetFolderComments(DBLib aDb, long aIdFolder, string aLanguage)
		{
			// COMMENTTYPECODE and COM_TYPECODE both carry LCT.CODE; AddNewCommentItem reads
			// COM_TYPECODE. FORBEARANCE, TECHPROLONG and SALESCOMMENT always read NAME, whatever
			// the language.
			string s = @"SELECT C.IDDOCUMENT, D.NAME, C.IDPROCESS, C.PROCTEMPLCODE, C.STARTDATE, C.LASTUAFDATE,
								C.IDCOMMENTTYPE, LCT.CODE COMMENTTYPECODE, LCT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMENTTYPE, C.IDAUTHOR, U.SURNAME || ' ' || U.FIRSTNAME AUTHOR,
								C.IDOWNER, C.IDOWNERROLE, C.IDRESULT, LR." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" RESULT,
								C.IDAPPREQ, LA." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" APPREQ, C.DESCRIPTION, C.IDAPPRAUTH, LCT.CODE COM_TYPECODE,
								C.IDFORBEARANCETYPE, C.IDTECHPROLONGTYPE, C.IDSALESCOMMENT, LF.NAME FORBEARANCE, TP.NAME TECHPROLONG, SC.NAME SALESCOMMENT
								FROM ID_FOLDERCOMMENT C 
								JOIN RM_DOCUMENT D ON D.IDDOCUMENT = C.IDDOCUMENT
								JOIN RM_LIST LCT ON LCT.IDLIST = C.IDCOMMENTTYPE
								LEFT JOIN RM_LIST LR ON LR.IDLIST = C.IDRESULT
								LEFT JOIN RM_LIST LA ON LA.IDLIST = C.IDAPPREQ
								LEFT JOIN RM_USER U ON C.IDAUTHOR = U.IDUSER
								LEFT JOIN RM_LIST LF ON LF.IDLIST = C.IDFORBEARANCETYPE
								LEFT JOIN RM_LIST TP ON TP.IDLIST = C.IDTECHPROLONGTYPE
								LEFT JOIN RM_LIST SC ON SC.IDLIST = C.IDSALESCOMMENT
								WHERE C.IDFOLDER = @ID ORDER BY C.STARTDATE DESC";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);
			return dt;
		}

		/// <summary>
		/// Same as the folder-wide overload but limited to one approval procedure. It adds the
		/// owner's name, RESULTCODE and ITEMINPROCESS. ITEMINPROCESS is 'Y' when ID_COMMENTITEMTEMP
		/// holds a draft from the owner or from a user whom RM_User_pkg.AreUsersInSameTeam reports
		/// as a teammate; SaveCommentItemTemp uses the same owner-or-team test.
		/// </summary>
		public static DataTable GetFolderComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aLanguage)
		{
			string s = @"SELECT C.IDDOCUMENT, D.NAME, C.IDPROCESS, C.PROCTEMPLCODE, C.STARTDATE, C.LASTUAFDATE, O.SURNAME || ' ' || O.FIRSTNAME OWNER,
								C.IDCOMMENTTYPE, LCT.CODE COMMENTTYPECODE, LCT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMENTTYPE, C.IDAUTHOR, U.SURNAME || ' ' || U.FIRSTNAME AUTHOR,
								C.IDOWNER, C.IDOWNERROLE, C.IDRESULT, LR." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" RESULT, C.IDAPPREQ, LA." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" APPREQ,
								C.DESCRIPTION, C.IDAPPRAUTH, DECODE(TMP.IDCOMMENTITEMTEMP, NULL, 'N', 'Y') ITEMINPROCESS,
								C.IDFORBEARANCETYPE, C.IDTECHPROLONGTYPE, C.IDSALESCOMMENT, LF.NAME FORBEARANCE, TP.NAME TECHPROLONG, SC.NAME SALESCOMMENT, LR.CODE RESULTCODE
								FROM ID_FOLDERCOMMENT C
								JOIN RM_DOCUMENT D ON D.IDDOCUMENT = C.IDDOCUMENT
								JOIN RM_LIST LCT ON LCT.IDLIST = C.IDCOMMENTTYPE
								LEFT JOIN RM_LIST LR ON LR.IDLIST = C.IDRESULT
								LEFT JOIN RM_LIST LA ON LA.IDLIST = C.IDAPPREQ
								LEFT JOIN RM_USER U ON C.IDAUTHOR = U.IDUSER
								LEFT JOIN RM_USER O ON C.IDOWNER = O.IDUSER
								LEFT JOIN ID_COMMENTITEMTEMP TMP ON TMP.IDFOLDERCOMMENT = C.IDDOCUMENT AND (TMP.IDUSER = C.IDOWNER OR RM_User_pkg.AreUsersInSameTeam(TMP.IDUSER, C.IDOWNER) = 'Y')
								LEFT JOIN RM_LIST LF ON LF.IDLIST = C.IDFORBEARANCETYPE
								LEFT JOIN RM_LIST TP ON TP.IDLIST = C.IDTECHPROLONGTYPE
								LEFT JOIN RM_LIST SC ON SC.IDLIST = C.IDSALESCOMMENT
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP 
								ORDER BY C.STARTDATE DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);
			return dt;
		}

		/// <summary>
		/// Adds a filter on specific comment ids to the per-procedure query. aIdCommentString is a
		/// comma-separated id list cleaned by ToIdList. An empty or fully invalid list becomes IN
		/// (NULL), which matches no row, so the table comes back empty rather than failing.
		/// </summary>
		public static DataTable GetFolderComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aIdCommentString, string aLanguage)
		{
			string s = @"SELECT C.IDDOCUMENT, D.NAME, C.IDPROCESS, C.PROCTEMPLCODE, C.STARTDATE, C.LASTUAFDATE, O.SURNAME || ' ' || O.FIRSTNAME OWNER,
								C.IDCOMMENTTYPE, LCT.CODE COMMENTTYPECODE, LCT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMENTTYPE, C.IDAUTHOR, U.SURNAME || ' ' || U.FIRSTNAME AUTHOR,
								C.IDOWNER, C.IDOWNERROLE, C.IDRESULT, LR." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" RESULT, C.IDAPPREQ, LA." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" APPREQ,
								C.DESCRIPTION, C.IDAPPRAUTH, DECODE(TMP.IDCOMMENTITEMTEMP, NULL, 'N', 'Y') ITEMINPROCESS,
								C.IDFORBEARANCETYPE, C.IDTECHPROLONGTYPE, C.IDSALESCOMMENT, LF.NAME FORBEARANCE, TP.NAME TECHPROLONG, SC.NAME SALESCOMMENT, LR.CODE RESULTCODE
								FROM ID_FOLDERCOMMENT C
								JOIN RM_DOCUMENT D ON D.IDDOCUMENT = C.IDDOCUMENT
								JOIN RM_LIST LCT ON LCT.IDLIST = C.IDCOMMENTTYPE
								LEFT JOIN RM_LIST LR ON LR.IDLIST = C.IDRESULT
								LEFT JOIN RM_LIST LA ON LA.IDLIST = C.IDAPPREQ
								LEFT JOIN RM_USER U ON C.IDAUTHOR = U.IDUSER
								LEFT JOIN RM_USER O ON C.IDOWNER = O.IDUSER
								LEFT JOIN ID_COMMENTITEMTEMP TMP ON TMP.IDFOLDERCOMMENT = C.IDDOCUMENT AND (TMP.IDUSER = C.IDOWNER OR RM_User_pkg.AreUsersInSameTeam(TMP.IDUSER, C.IDOWNER) = 'Y')
								LEFT JOIN RM_LIST LF ON LF.IDLIST = C.IDFORBEARANCETYPE
								LEFT JOIN RM_LIST TP ON TP.IDLIST = C.IDTECHPROLONGTYPE
								LEFT JOIN RM_LIST SC ON SC.IDLIST = C.IDSALESCOMMENT
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP AND C.IDDOCUMENT IN (" + ToIdList(aIdCommentString) + @")
								ORDER BY C.STARTDATE DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);
			return dt;
		}

		/// <summary>
		/// Rebuilds a comma list from the parts that parse as long. Each part is trimmed first, and
		/// parts that do not parse are skipped. For example, " 12, x ,7,-3" becomes "12,7,-3".
		/// Duplicates are kept, and the text placed into the SQL is the ToString of each parsed
		/// long.
		/// </summary>
		private static string ToIdList(string aIds)
		{
			List<string> ids = new List<string>();
			if (!string.IsNullOrEmpty(aIds))
			{
				foreach (string part in aIds.Split(','))
				{
					long id;
					if (long.TryParse(part.Trim(), out id))
					{
						ids.Add(id.ToString());
					}
				}
			}
			// The "NULL" fallback avoids producing "IN ()", which is not valid SQL.
			return ids.Count > 0 ? string.Join(",", ids.ToArray()) : "NULL";
		}

		/// <summary>
		/// True when the procedure has at least one comment in this folder, whatever its state or
		/// result.
		/// </summary>
		public static bool HasFolderComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			string s = @"SELECT Count(C.IDDOCUMENT) COMMENTCOUNT
								FROM ID_FOLDERCOMMENT C
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);

			return aDb.GetLongResult(s, pc) > 0;
		}

		/// <summary>
		/// A non-null IDOWNER marks a comment that is still being processed, because
		/// AddNewCommentItem clears the owner only when it closes the step. The two list codes are
		/// the reapproval types COMMENTTYPE_COMMENTREAPPROVAL2 and COMMENTTYPE_REAPPROVALSTRF.
		/// </summary>
		public static bool HasFolderInprocessReapprovalComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			string s = @"SELECT Count(C.IDDOCUMENT) COMMENTCOUNT
								FROM ID_FOLDERCOMMENT C
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP AND C.IDOWNER IS NOT NULL
								AND C.IDCOMMENTTYPE IN (SELECT IDLIST FROM RM_LIST WHERE CODE IN ('C_COMMT_009','C_COMMT_018'))";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);

			return aDb.GetLongResult(s, pc) > 0;
		}

		/// <summary>
		/// A closed comment here has no owner and one of the three listed result codes. A comment
		/// invalidated by InvalidateCommentItem gets C_COMMRES_005 instead, so it is never counted
		/// here.
		/// </summary>
		public static bool HasFolderClosedComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure)
		{
			string s = @"SELECT Count(C.IDDOCUMENT) COMMENTCOUNT
								FROM ID_FOLDERCOMMENT C
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP AND C.IDOWNER IS NULL
								AND C.IDRESULT IN (SELECT IDLIST FROM RM_LIST WHERE CODE IN ('C_COMMRES_001','C_COMMRES_002','C_COMMRES_003'))";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);

			return aDb.GetLongResult(s, pc) > 0;
		}

		/// <summary>
		/// Uses the same closed-comment filter as HasFolderClosedComments. The distinct types come
		/// back in list ORDERNUM order, and their IDLIST values are the ones
		/// GetFolderClosedComments accepts as aIdCommentType.
		/// </summary>
		public static DataTable GetFolderCommentTypes(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aLanguage)
		{
			string s = @"SELECT DISTINCT LCT.IDLIST, LCT.CODE, LCT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" NAME, LCT.ORDERNUM
								FROM ID_FOLDERCOMMENT C
								JOIN RM_LIST LCT ON LCT.IDLIST = C.IDCOMMENTTYPE
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP AND C.IDOWNER IS NULL
								AND C.IDRESULT IN (SELECT IDLIST FROM RM_LIST WHERE CODE IN ('C_COMMRES_001','C_COMMRES_002','C_COMMRES_003'))
								ORDER BY LCT.ORDERNUM";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);
			return dt;
		}

		/// <summary>
		/// Lists the in-process reapproval comments of the procedure, newest first, using the same
		/// filter as HasFolderInprocessReapprovalComments. Each row also gets HTML partner and
		/// limit lists.
		/// </summary>
		public static DataTable GetFolderInprocessReapprovalComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, string aLanguage)
		{
			// NULL AS PARTNER and NULL AS LIMIT reserve columns that the loop below fills. RESULT
			// is a fixed label in the chosen language and ENDDATE is NULL, as these rows are still
			// in process and have no final result.
			string s = @"SELECT C.IDDOCUMENT, D.NAME, C.IDCOMMENTTYPE, LCT.CODE COMMENTTYPECODE, LCT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMENTTYPE,
										 NULL AS PARTNER, NULL AS LIMIT, " + (aLanguage == "CZ" ? "'Rozpracován'" : "'Inprocess'") + @" AS RESULT,
										 C.STARTDATE, NULL ENDDATE
								FROM ID_FOLDERCOMMENT C
								JOIN RM_DOCUMENT D ON D.IDDOCUMENT = C.IDDOCUMENT                
								JOIN RM_LIST LCT ON LCT.IDLIST = C.IDCOMMENTTYPE
								LEFT JOIN RM_LIST LR ON LR.IDLIST = C.IDRESULT
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP AND C.IDOWNER IS NOT NULL
								AND C.IDCOMMENTTYPE IN (SELECT IDLIST FROM RM_LIST WHERE CODE IN ('C_COMMT_009','C_COMMT_018'))
								ORDER BY C.STARTDATE DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			// Every row costs two more queries, one through GetCommentPartnerList and one through
			// GetCommentLimitList, so n comments mean 2n extra round trips. Each cell receives
			// "<br/>"-separated HTML, or "&nbsp;" when nothing is linked.
			long l;
			foreach (DataRow dr in dt.Rows)
			{
				l = Convert.ToInt64(dr["IDDOCUMENT"].ToString());
				dr["PARTNER"] = GetCommentPartnerList(aDb, l);
				dr["LIMIT"] = GetCommentLimitList(aDb, l);
			}

			return dt;
		}

		/// <summary>
		/// Lists closed comments of the procedure, optionally narrowed to one comment type and to
		/// comments currently linked to one partner. ENDDATE is the latest VALIDTO among the
		/// comment's type-6 folder-user rows. When AddNewCommentItem closes a comment at 10:00:00,
		/// it sets the owner row's VALIDTO to 09:59:59, so ENDDATE shows 09:59:59.
		/// </summary>
		public static DataTable GetFolderClosedComments(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, long? aIdCommentType, long? aIdPartner, string aLanguage)
		{
			string w = "";
			// Each optional SQL fragment is paired with its parameter below under the same
			// HasValue test. Adding one without the other leaves a bound name missing from the
			// text, or an unbound name in it.
			w += aIdCommentType.HasValue ? " AND C.IDCOMMENTTYPE = @IDCT" : "";
			w += aIdPartner.HasValue ? " AND C.IDDOCUMENT IN (SELECT IDFOLDERCOMMENT FROM ID_COMMENTPARTNER WHERE IDPARTNER = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO)" : "";

			string s = @"SELECT C.IDDOCUMENT, D.NAME, C.IDCOMMENTTYPE, LCT.CODE COMMENTTYPECODE, LCT." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" COMMENTTYPE,
										 NULL AS PARTNER, NULL AS LIMIT, C.IDRESULT, LR." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" AS RESULT,
										 C.STARTDATE, (SELECT MAX(VALIDTO) FROM RM_FOLDERUSER WHERE IDFOLDERUSERTYPE = 6 AND IDDOCUMENT = C.IDDOCUMENT) ENDDATE
								FROM ID_FOLDERCOMMENT C
								JOIN RM_DOCUMENT D ON D.IDDOCUMENT = C.IDDOCUMENT                
								JOIN RM_LIST LCT ON LCT.IDLIST = C.IDCOMMENTTYPE
								LEFT JOIN RM_LIST LR ON LR.IDLIST = C.IDRESULT
								WHERE C.IDFOLDER = @ID AND C.IDAPPROVALPROCEDURE = @IDAP AND C.IDOWNER IS NULL
								AND C.IDRESULT IN (SELECT IDLIST FROM RM_LIST WHERE CODE IN ('C_COMMRES_001','C_COMMRES_002','C_COMMRES_003'))" + w + " ORDER BY C.STARTDATE DESC";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			pc.AddLong("IDAP", aIdApprovalProcedure);
			if (aIdCommentType.HasValue)
			{
				pc.AddLong("IDCT", aIdCommentType.Value);
			}
			// NOW is needed only by the partner fragment, which keeps just partner links that are
			// current at the moment of the query.
			if (aIdPartner.HasValue)
			{
				pc.AddLong("IDP", aIdPartner.Value);
				pc.AddDateTime("NOW", DateTime.Now);
			}
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			// Fills the reserved PARTNER and LIMIT cells in the same way as
			// GetFolderInprocessReapprovalComments.
			long l;
			foreach (DataRow dr in dt.Rows)
			{
				l = Convert.ToInt64(dr["IDDOCUMENT"].ToString());
				dr["PARTNER"] = GetCommentPartnerList(aDb, l);
				dr["LIMIT"] = GetCommentLimitList(aDb, l);
			}

			return dt;
		}

		/// <summary>
		/// Loads the editable fields of one comment. When no comment matches, a new detached row of
		/// the same table is returned with every column DBNull. Callers therefore never get null,
		/// but they must check the values.
		/// </summary>
		public static DataRow GetComment(DBLib aDb, long aIdComment)
		{
			string s = @"SELECT C.IDDOCUMENT, D.NAME, C.IDCOMMENTTYPE, C.IDAUTHOR, C.IDOWNER, C.DESCRIPTION, C.IDFORBEARANCETYPE, C.IDTECHPROLONGTYPE, C.IDSALESCOMMENT
								FROM ID_FOLDERCOMMENT C
								JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = C.IDDOCUMENT)
								WHERE C.IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			if (dt.Rows.Count > 0)
			{
				return dt.Rows[0];
			}
			else
			{
				return dt.NewRow();
			}
		}

		/// <summary>
		/// For an unknown comment id, IDAUTHOR of the empty row gives an empty string, and
		/// Convert.ToInt64 then throws FormatException.
		/// </summary>
		public static long GetCommentIdAuthor(DBLib aDb, long aIdComment)
		{
			return Convert.ToInt64(GetComment(aDb, aIdComment)["IDAUTHOR"].ToString());
		}

		/// <summary>
		/// Saves the edited comment in one transaction. It renames the RM_DOCUMENT row, rewrites
		/// the description and the three optional ids, and then reconciles the partner and limit
		/// links. Suppose the current partners are {1,2} and aPartnerList is {2,3}. Partner 1 is
		/// closed with VALIDTO = now−1s, partner 2 keeps its row and its original VALIDFROM, and
		/// partner 3 is inserted with VALIDFROM now and VALIDTO Lib.sMaxDate. An empty list closes
		/// every current link.
		/// </summary>
		public static void UpdateComment(DBLib aDb, long aIdComment, string aCommentName, string aDescription,
									List<long> aPartnerList, List<long> aLimitList, object aIdForbearanceType, object aIdTechProlongType, object aIdSalesComment, string aUser)
		{
			// BeginTransaction reports whether this call opened the transaction. Commit and
			// rollback run only in that case, so inside a caller's transaction the caller decides
			// the outcome.
			bool startedTrans = aDb.BeginTransaction();
			try
			{
				string s = "UPDATE RM_DOCUMENT SET NAME = @N, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDDOC";

				ParameterCollection pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				pc.AddString("N", aCommentName);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				s = "UPDATE ID_FOLDERCOMMENT SET DESCRIPTION = @D, IDFORBEARANCETYPE = @F, IDTECHPROLONGTYPE = @TP, IDSALESCOMMENT = @SC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDDOC";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				pc.AddString("D", aDescription);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				// A null optional id is written as a literal NULL by replacing its parameter name
				// in the SQL text. The parameter is then never added, which keeps the text and the
				// collection in step.
				if (aIdForbearanceType != null)
				{
					pc.AddLong("F", aIdForbearanceType);
				}
				else
				{
					s = s.Replace("@F", "NULL");
				}
				if (aIdTechProlongType != null)
				{
					pc.AddLong("TP", aIdTechProlongType);
				}
				else
				{
					s = s.Replace("@TP", "NULL");
				}
				if (aIdSalesComment != null)
				{
					pc.AddLong("SC", aIdSalesComment);
				}
				else
				{
					s = s.Replace("@SC", "NULL");
				}
				aDb.ExecuteNonQuery(s, pc);

				s = @"UPDATE ID_COMMENTPARTNER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
							WHERE IDFOLDERCOMMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				// The NOT IN list is built from the longs of aPartnerList, so only partners absent
				// from the new list are closed. Without this condition every current link is
				// closed.
				if (aPartnerList.Count > 0)
				{
					s += " AND IDPARTNER NOT IN (" + String.Join(",", aPartnerList.ConvertAll<string>(t => t.ToString()).ToArray()) + ")";
				}
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				// VALIDTO one second before now means a closed row no longer meets "@NOW BETWEEN
				// VALIDFROM AND VALIDTO" for the current moment. It also means a replacement
				// starting at now does not overlap it; for example, now 10:00:00 gives old
				// 09:59:59 and new 10:00:00.
				pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				// After the closing update, this reads only the links that remain current. The
				// loop then inserts just the partners missing from them, so kept partners are not
				// duplicated.
				s = @"SELECT IDPARTNER FROM ID_COMMENTPARTNER 
							WHERE IDFOLDERCOMMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				pc = new ParameterCollection(aDb);
				pc.AddDateTime("NOW", DateTime.Now);
				pc.AddLong("ID", aIdComment);
				DataTable dt = new DataTable();
				aDb.FillDataTable(dt, s, pc);

				foreach (long l in aPartnerList)
				{
					// DataTable.Select with "IDPARTNER = 5" finds a kept row. Zero matches means
					// partner 5 needs a new link row.
					if (dt.Select("IDPARTNER = " + l.ToString()).Length == 0)
					{
						s = @"INSERT INTO ID_COMMENTPARTNER (IDCOMMENTPARTNER, IDFOLDERCOMMENT, IDPARTNER, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO)
									VALUES (ID_COMMENTPARTNER_SEQ.NEXTVAL, @IDCOMMENT, @IDP, @U, @NOW, @NOW, @MAXDATE)";
						pc = new ParameterCollection(aDb);
						pc.AddLong("IDP", l);
						pc.AddLong("IDCOMMENT", aIdComment);
						pc.AddString("U", aUser);
						pc.AddDateTime("MAXDATE", Lib.sMaxDate);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(s, pc);
					}
				}

				// Reconciles the limit links in the same close-then-insert way, keyed by
				// IDDOCUMENTITEM instead of IDPARTNER.
				s = @"UPDATE ID_COMMENTLIMIT SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW
							WHERE IDFOLDERCOMMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				if (aLimitList.Count > 0)
				{
					s += " AND IDDOCUMENTITEM NOT IN (" + String.Join(",", aLimitList.ConvertAll<string>(t => t.ToString()).ToArray()) + ")";
				}
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				s = @"SELECT IDDOCUMENTITEM FROM ID_COMMENTLIMIT
							WHERE IDFOLDERCOMMENT = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				pc = new ParameterCollection(aDb);
				pc.AddLong("ID", aIdComment);
				pc.AddDateTime("NOW", DateTime.Now);
				dt = new DataTable();
				aDb.FillDataTable(dt, s, pc);
				foreach (long l in aLimitList)
				{
					if (dt.Select("IDDOCUMENTITEM = " + l.ToString()).Length == 0)
					{
						s = @"INSERT INTO ID_COMMENTLIMIT (IDCOMMENTLIMIT, IDFOLDERCOMMENT, IDDOCUMENTITEM, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO)
									VALUES (ID_COMMENTPARTNER_SEQ.NEXTVAL, @IDCOMMENT, @IDL, @U, @NOW, @NOW, @MAXDATE)";
						pc = new ParameterCollection(aDb);
						pc.AddLong("IDL", l);
						pc.AddLong("IDCOMMENT", aIdComment);
						pc.AddString("U", aUser);
						pc.AddDateTime("MAXDATE", Lib.sMaxDate);
						pc.AddDateTime("NOW", DateTime.Now);
						aDb.ExecuteNonQuery(s, pc);
					}
				}

				if (startedTrans)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (startedTrans)
				{
					aDb.RollbackTransaction();
				}
				// Rethrows with the same message and keeps the original exception as
				// InnerException, after any rollback this call owns.
				throw new Exception(ex.Message, ex);
			}
		}

		/// <summary>
		/// Hands the comment to another user. It sets IDOWNER, closes the current type-6
		/// folder-user row of this comment and folder, and inserts a new open row for aIdUser. It
		/// does not change IDOWNERROLE or the workflow step, and it sends no email.
		/// </summary>
		public static void UpdateCommentOwner(DBLib aDb, long aIdComment, long aIdFolder, long aIdUser, string aUser)
		{
			bool startedTrans = aDb.BeginTransaction();
			try
			{
				string s = "UPDATE ID_FOLDERCOMMENT SET IDOWNER = @IDU, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDDOC";

				ParameterCollection pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				pc.AddLong("IDU", aIdUser);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				// The row is matched by folder, type 6, the current time and this comment's
				// IDDOCUMENT. Rows of other comments in the folder stay untouched.
				s = @"UPDATE RM_FOLDERUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
								WHERE IDFOLDER = @IDFOLDER AND IDFOLDERUSERTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENT = @IDCOMMENT";
				pc = new ParameterCollection(aDb);
				pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pc.AddLong("IDFOLDER", aIdFolder);
				pc.AddLong("IDCOMMENT", aIdComment);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);

				aDb.ExecuteNonQuery(s, pc);

				// The new owner row runs from now to Lib.sMaxDate, so it stays current until the
				// next handover closes it.
				s = @"INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDUSER, IDFOLDER, IDDOCUMENT, IDFOLDERUSERTYPE, 
								CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO) VALUES (RM_FOLDERUSER_SEQ.NEXTVAL, 
								@IDUSER, @IDFOLDER, @IDCOMMENT, 6, @U, @NOW, @NOW, @MAXDATE)";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDUSER", aIdUser);
				pc.AddLong("IDFOLDER", aIdFolder);
				pc.AddLong("IDCOMMENT", aIdComment);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				pc.AddDateTime("MAXDATE", Lib.sMaxDate);

				aDb.ExecuteNonQuery(s, pc);

				if (startedTrans)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception e1)
			{
				if (startedTrans)
				{
					aDb.RollbackTransaction();
				}
				throw new Exception(e1.Message, e1);
			}
		}

		/// <summary>
		/// Returns the comment's current partners as HTML. The DECODE builds each display name:
		/// partner types 1 and 3 use NAME(IDENTNUMBER); type 4 applies the same rule to
		/// IDPARTNERTYPE2; every other type uses SURNAME FIRSTNAME1(IDENTIFICATIONNUMBER).
		/// </summary>
		public static string GetCommentPartnerList(DBLib aDb, long aIdComment)
		{
			string s = @"SELECT DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER
								FROM ID_COMMENTPARTNER CP
								JOIN RM_PARTNER P ON (P.IDPARTNER = CP.IDPARTNER)
								WHERE CP.IDFOLDERCOMMENT = @ID AND @NOW BETWEEN CP.VALIDFROM AND CP.VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			// HTML for a grid cell: one partner per line with "<br/>", or "&nbsp;" when there are
			// none so the cell is not empty.
			string sp = "";
			if (dt.Rows.Count > 0)
			{
				foreach (DataRow dr in dt.Rows)
				{
					// Every name, including the last, is followed by "<br/>".
					sp += dr["PARTNER"].ToString() + "<br/>";
				}
			}
			else
			{
				sp = "&nbsp;";
			}

			return sp;
		}

		/// <summary>
		/// Returns three parallel comma-separated strings for the current partners: display names,
		/// MIDAS values and rating displays. The i-th entry of each belongs to the same partner.
		/// With no partners, all three are empty strings.
		/// </summary>
		public static string[] GetCommentPartneInfo(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, long aIdComment)
		{
			string s = @"SELECT P.IDPARTNER, DECODE(P.IDPARTNERTYPE, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME || '(' || P.IDENTNUMBER || ')', 3, P.NAME || '(' || P.IDENTNUMBER || ')', P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')'), P.SURNAME || ' ' || P.FIRSTNAME1 || '(' || P.IDENTIFICATIONNUMBER || ')') PARTNER
									FROM ID_COMMENTPARTNER CP
									JOIN RM_PARTNER P ON (P.IDPARTNER = CP.IDPARTNER)
									WHERE CP.IDFOLDERCOMMENT = @ID AND @NOW BETWEEN CP.VALIDFROM AND CP.VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			string[] sa = { "", "", "" };
			// The rating document is looked up once for the folder and procedure, even when no
			// partner is linked, and is shared by every partner in the loop.
			long idDoc = isrFolder.GetApprovedDocumentId(aDb, aIdFolder, aIdApprovalProcedure, "C_NRD/001");
			if (dt.Rows.Count > 0)
			{
				long idp;
				foreach (DataRow dr in dt.Rows)
				{
					idp = Convert.ToInt64(dr["IDPARTNER"].ToString());
					// A separator is added to all three strings before every entry except the
					// first, which keeps their entries aligned.
					if (sa[0].Length > 0)
					{
						sa[0] += ", "; sa[1] += ", "; sa[2] += ", ";
					}
					sa[0] += dr["PARTNER"].ToString();
					// A partner whose MIDAS is null shows "N/A", so no position in the list is
					// left empty.
					sa[1] += SubjectDirectory.GetPartnerByIdPartner(aDb, idp, "COMM").MIDAS ?? "N/A";
					sa[2] += isrNextReviewDoc.GetPartnerRatingDisplay(aDb, idDoc, idp);
				}
			}

			return sa;
		}

		/// <summary>
		/// Returns the names of the comment's current limits from ID_CORPLIMITPROPERTY as
		/// "&lt;br/&gt;"-separated HTML, in the same shape as GetCommentPartnerList.
		/// </summary>
		public static string GetCommentLimitList(DBLib aDb, long aIdComment)
		{
			string s = @"SELECT P.LIMITNAME
									FROM ID_COMMENTLIMIT CL
									JOIN ID_CORPLIMITPROPERTY P ON (P.IDDOCUMENTITEM = CL.IDDOCUMENTITEM)
									WHERE CL.IDFOLDERCOMMENT = @ID AND @NOW BETWEEN CL.VALIDFROM AND CL.VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			string sl = "";
			if (dt.Rows.Count > 0)
			{
				foreach (DataRow dr in dt.Rows)
				{
					sl += dr["LIMITNAME"].ToString() + "<br/>";
				}
			}
			else
			{
				// "&nbsp;" keeps an HTML cell from being empty when no limit is linked.
				sl = "&nbsp;";
			}

			return sl;
		}

		/// <summary>
		/// Returns four parallel comma-separated strings for the current limits: product name, new
		/// amount with currency, short maturity date and collaterals. Each limit is loaded as an
		/// isrLimit, so n limits mean n object loads plus n collateral lookups.
		/// </summary>
		public static string[] GetCommentLimitInfo(DBLib aDb, long aIdFolder, long aIdApprovalProcedure, long aIdComment)
		{
			string s = @"SELECT CL.IDDOCUMENTITEM FROM ID_COMMENTLIMIT CL WHERE CL.IDFOLDERCOMMENT = @ID AND @NOW BETWEEN CL.VALIDFROM AND CL.VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			string[] sa = { "", "", "", "" };
			if (dt.Rows.Count > 0)
			{
				isrLimit limit;
				foreach (DataRow dr in dt.Rows)
				{
					// The language passed to isrLimit is always "ENG", whatever the user's
					// language.
					limit = new isrLimit(aDb, null, Convert.ToInt64(dr["IDDOCUMENTITEM"].ToString()), "ENG");
					if (sa[0].Length > 0)
					{
						sa[0] += ", "; sa[1] += ", "; sa[2] += ", "; sa[3] += ", ";
					}
					sa[0] += limit.ProductName;
					// For example, a New value of 5000000 with currency EUR gives
					// Format.NumberToString(5000000) followed by " EUR".
					sa[1] += Format.NumberToString(limit.New) + " " + limit.LimitCurrency;
					sa[2] += Format.DateToStringShortSafe(limit.Maturity);
					sa[3] += isrLimit.GetLimitCollateralsAsString(aDb, limit.ID);
				}
			}

			return sa;
		}

		/// <summary>
		/// Returns the comment's decision items, newest first. ROLECODE and ROLENAME are the
		/// owner-role code and name that AddNewCommentItem copied when it inserted the item. The
		/// inner join on RM_USER drops items whose creator has no user row.
		/// </summary>
		public static DataTable GetCommentItems(DBLib aDb, long aIdComment)
		{
			string s = @"SELECT DI.IDDOCUMENTITEM, DI.IDUSERCREATEDBY IDAUTHOR, DI.CODE ROLECODE, DI.NAME ROLENAME, DI.NOTE, DI.CREATEDAT, U.SURNAME || ' ' || U.FIRSTNAME AUTHOR FROM RM_DOCUMENTITEM DI JOIN RM_USER U ON (DI.IDUSERCREATEDBY = U.IDUSER) WHERE DI.IDDOCUMENT = @ID ORDER BY DI.CREATEDAT DESC";

			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);
			return dt;
		}

		/// <summary>
		/// Returns the RM_LIST id of the comment type stored on the comment.
		/// </summary>
		public static long GetIdCommentType(DBLib aDb, long aIdComment)
		{
			string s = "SELECT IDCOMMENTTYPE FROM ID_FOLDERCOMMENT WHERE IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			return aDb.GetLongResult(s, pc);
		}

		/// <summary>
		/// Turns the stored type id into its list code, passing "CZ" as the language.
		/// </summary>
		public static string GetCommentTypeCode(DBLib aDb, long aIdComment)
		{
			return Lib.GetListItemCode(aDb, LISTGROUP_COMMENTTYPE, GetIdCommentType(aDb, aIdComment), "CZ");
		}

		#endregion

		#region "Add comment"

		/// <summary>
		/// Creates a comment and starts its approval. It maps the type code to a template, creates
		/// the workflow process, saves the RM_DOCUMENT, inserts the ID_FOLDERCOMMENT row, partner
		/// links, limit links and the owner row, and opens the first step for aIdNextOwner. All of
		/// this runs under aDb's transaction, and this method begins no transaction on aWfDb. The
		/// email is sent only after commit, so a rollback sends nothing.
		/// </summary>
		public static void CreateNewComment(DBLib aDb, DBLib aWfDb, long aIdFolder,
												object aIdCommentType, string aCommentName,
												object aIdApprAuth, object aIdNextOwner, object aIdNextOwnerRole, object aIdAppReq, object aIdResult, string aDescription,
												List<long> aPartnerList, List<long> aLimitList, object aIdForbearanceType, object aIdTechProlongType, object aIdSalesComment,
												long aIdUser, string aUser, string aLanguage, string aFrameUrl,
												long aIdApprovalProcedure)
		{
			bool startedTrans = aDb.BeginTransaction();
			long idDoc;
			isrDocument doc;
			try
			{
				// A type code with no case below, such as COMMENTTYPE_WAIVER or
				// COMMENTTYPE_OPENDDN, reaches default and throws ArgumentException. The catch
				// then rolls back and rewraps it.
				string procTemplCode = Lib.GetListItemCode(aDb, LISTGROUP_COMMENTTYPE, Convert.ToInt64(aIdCommentType), aLanguage);
				string procTemplId;
				switch (procTemplCode)
				{
					case COMMENTTYPE_RISCINTERVENT:
						procTemplId = PROC_RISCINTERVENT;
						break;
					case COMMENTTYPE_CCTEXCEPTION:
						procTemplId = PROC_CCTEXCEPTION;
						break;
					case COMMENTTYPE_PRODUCTUNITS:
						procTemplId = PROC_PRODUCTUNITS;
						break;
					case COMMENTTYPE_COMMENTWOAPPROVAL:
						procTemplId = PROC_COMMENTWOAPPROVAL;
						break;
					case COMMENTTYPE_COMMENTREAPPROVAL:
						procTemplId = PROC_REAPPROVAL;
						break;
					case COMMENTTYPE_COMMENTREAPPROVAL2:
						procTemplId = PROC_REAPPROVAL2;
						break;
					case COMMENTTYPE_TECHPROLONG:
						procTemplId = PROC_TPL_NEW;
						break;
					case COMMENTTYPE_COMMENTCHNGAUTH:
						procTemplId = PROC_CHNGAUTH;
						break;
					case COMMENTTYPE_FORBEARANCE:
						procTemplId = PROC_FORBEARANCE;
						break;
					case COMMENTTYPE_CSP:
						procTemplId = PROC_CSP;
						break;
					case COMMENTTYPE_EBA:
						procTemplId = PROC_EBA;
						break;
					case COMMENTTYPE_REAPPROVALSTRF:
						procTemplId = PROC_REAPPROVALSTRF;
						break;
					default:
						throw new ArgumentException("Process Template can not be chosen. Invalid Comment type: " + procTemplCode);
				}

				// rules for comment process
				DataSet ds = wfUtils.GetProcesTemplateRules(aWfDb, procTemplId);
				// Copies the template's rule rows into RuleDescription objects, which
				// CreateProcess receives as an array.
				ArrayList rules = new ArrayList();
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					RuleDescription rule = new RuleDescription();
					rule.IdStepRuleTemplate = Convert.ToInt64(dr["IDSTEPRULETEMPLATE"]);
					rule.ruleDesc = dr["RULEDESC"].ToString();
					rules.Add(rule);
				}

				// nova instance procesu pro schvalovani komentare
				long idProc = wfUtils.CreateProcess(aWfDb, procTemplId, (RuleDescription[])rules.ToArray(typeof(RuleDescription)), aIdUser);

				// nova instance dokumentu komentare
				doc = new isrDocument(aDb);
				doc.Name = aCommentName;
				doc.SetDocumentType(1019);
				// The folder's main borrower becomes the document partner; the notification email
				// also names this partner.
				doc.IdPartner = isrFolder.GetFolderMainBorrower(aDb, aIdFolder);
				// The returned document id becomes the comment's IDDOCUMENT, so each
				// ID_FOLDERCOMMENT row shares its key with one RM_DOCUMENT row.
				idDoc = doc.Save("INPROCESS", aIdUser, aUser, true);

				// insert do komentare
				string s = @"INSERT INTO ID_FOLDERCOMMENT (IDDOCUMENT, IDFOLDER, IDPROCESS, PROCTEMPLCODE, STARTDATE, LASTUAFDATE, IDCOMMENTTYPE, 
								IDAUTHOR, IDOWNER, IDOWNERROLE, IDRESULT, IDAPPREQ, DESCRIPTION, IDAPPRAUTH, CREATEDBY, CREATEDAT, IDAPPROVALPROCEDURE, IDFORBEARANCETYPE, IDTECHPROLONGTYPE, IDSALESCOMMENT) 
								VALUES (@IDDOC, @IDF, @IDPROC, @PTCODE, @NOW, @CLOSEDATE, @IDCOMTYPE, @IDU, @IDOWN, @IDROLE, @IDRES, @IDAR, @DESCR, @IDAA, @U, @NOW, @IDAP, @F, @TP, @SC)";

				ParameterCollection pc = new ParameterCollection(aDb);
				// This single NOW value fills both STARTDATE and CREATEDAT.
				pc.AddDateTime("NOW", DateTime.Now);
				pc.AddLong("IDDOC", idDoc);
				pc.AddLong("IDF", aIdFolder);
				pc.AddLong("IDPROC", idProc);
				pc.AddString("PTCODE", procTemplId);

				DateTime? lastApprDate = isrEssApprovalFolder.GetLastApprovalDate(aDb, aIdFolder);
				// LASTUAFDATE gets the folder's last approval date. When there is none, or it
				// equals DateTime.MinValue, it is stored as NULL.
				if (lastApprDate.HasValue && lastApprDate.Value != DateTime.MinValue)
				{
					pc.AddDateTime("CLOSEDATE", lastApprDate);
				}
				else
				{
					s = s.Replace("@CLOSEDATE", "NULL");
				}
				// IDAPPROVALPROCEDURE is taken from the folder's last approved main approval
				// procedure as isrEssApprovalFolder returns it, not from aIdApprovalProcedure.
				pc.AddLong("IDAP", isrEssApprovalFolder.GetLastApprovedIdMainApprovalProcedure(aDb, aIdFolder));
				pc.AddLong("IDCOMTYPE", aIdCommentType);
				pc.AddLong("IDU", aIdUser);
				// Unlike the optional ids, the owner and owner role always get a parameter. The
				// owner also drives the RM_FOLDERUSER row, the first step and the email below.
				pc.AddLong("IDOWN", aIdNextOwner);
				pc.AddLong("IDROLE", aIdNextOwnerRole);
				if (aIdResult != null)
				{
					pc.AddLong("IDRES", aIdResult);
				}
				else
				{
					s = s.Replace("@IDRES", "NULL");
				}
				if (aIdAppReq != null)
				{
					pc.AddLong("IDAR", aIdAppReq);
				}
				else
				{
					s = s.Replace("@IDAR", "NULL");
				}
				pc.AddString("DESCR", aDescription);
				if (aIdApprAuth != null)
				{
					pc.AddLong("IDAA", aIdApprAuth);
				}
				else
				{
					s = s.Replace("@IDAA", "NULL");
				}
				pc.AddString("U", aUser);
				if (aIdForbearanceType != null)
				{
					pc.AddLong("F", aIdForbearanceType);
				}
				else
				{
					s = s.Replace("@F", "NULL");
				}
				if (aIdTechProlongType != null)
				{
					pc.AddLong("TP", aIdTechProlongType);
				}
				else
				{
					s = s.Replace("@TP", "NULL");
				}
				if (aIdSalesComment != null)
				{
					pc.AddLong("SC", aIdSalesComment);
				}
				else
				{
					s = s.Replace("@SC", "NULL");
				}
				aDb.ExecuteNonQuery(s, pc);

				// insert partnerů komentáře
				foreach (long l in aPartnerList)
				{
					// Each partner link starts now and is open until Lib.sMaxDate; UpdateComment
					// later closes or keeps it.
					s = @"INSERT INTO ID_COMMENTPARTNER (IDCOMMENTPARTNER, IDFOLDERCOMMENT, IDPARTNER, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO)
									VALUES (ID_COMMENTPARTNER_SEQ.NEXTVAL, @IDCOMMENT, @IDP, @U, @NOW, @NOW, @MAXDATE)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDP", l);
					pc.AddLong("IDCOMMENT", idDoc);
					pc.AddString("U", aUser);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					pc.AddDateTime("NOW", DateTime.Now);
					aDb.ExecuteNonQuery(s, pc);
				}

				// insert limitů komentáře
				foreach (long l in aLimitList)
				{
					s = @"INSERT INTO ID_COMMENTLIMIT (IDCOMMENTLIMIT, IDFOLDERCOMMENT, IDDOCUMENTITEM, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO)
									VALUES (ID_COMMENTPARTNER_SEQ.NEXTVAL, @IDCOMMENT, @IDL, @U, @NOW, @NOW, @MAXDATE)";
					pc = new ParameterCollection(aDb);
					pc.AddDateTime("NOW", DateTime.Now);
					pc.AddLong("IDL", l);
					pc.AddLong("IDCOMMENT", idDoc);
					pc.AddString("U", aUser);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					aDb.ExecuteNonQuery(s, pc);
				}

				// insert ownera komentáře
				s = @"INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDUSER, IDFOLDER, IDDOCUMENT, IDFOLDERUSERTYPE, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO) VALUES (RM_FOLDERUSER_SEQ.NEXTVAL, @IDUSER, @IDFOLDER, @IDCOMMENT, 6, @U, @NOW, @NOW, @MAXDATE)";
				// Records aIdNextOwner as the comment's current type-6 folder user, which the
				// handover and invalidation methods later close.
				pc = new ParameterCollection(aDb);
				pc.AddDateTime("NOW", DateTime.Now);
				pc.AddLong("IDUSER", aIdNextOwner);
				pc.AddLong("IDFOLDER", aIdFolder);
				pc.AddLong("IDCOMMENT", idDoc);
				pc.AddString("U", aUser);
				pc.AddDateTime("MAXDATE", Lib.sMaxDate);
				aDb.ExecuteNonQuery(s, pc);

				// Open step
				long stepId = wfProcess.GetFirstStepId(aWfDb, idProc);
				wfStep step = new wfStep(aWfDb, stepId);
				long[] usItm = new long[] { Convert.ToInt64(aIdNextOwner) };
				// The first step is opened with the next owner as its only user. Any result other
				// than Success throws, which rolls back aDb.
				StepActionResult saRes = step.OpenStep(aIdUser, usItm, true);
				if (saRes != StepActionResult.Success)
				{
					throw new Exception("Cannot open first step");
				}

				if (startedTrans)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception e1)
			{
				if (startedTrans)
				{
					aDb.RollbackTransaction();
				}
				throw new Exception(e1.Message, e1);
			}


			// EMAIL NOTIFIKACE     ---------------------------------------------------------------------------------------
			if (UserIdentity.Current.IdUser != Convert.ToInt64(aIdNextOwner))
			{
				// Emails the next owner unless that user is the one creating the comment. The
				// exception returned through ex is not inspected, so a mail failure does not fail
				// the call.
				string strSubj = "Předání komentáře";
				// The message ends with a link built from Lib.GetServerAppUrl(), aFrameUrl and a
				// query string that opens this folder's detail page.
				string strText = "Bylo Vám předáno ke zpracování schvalování komentáře typ " + Lib.GetListItemName(aDb, LISTGROUP_COMMENTTYPE, Convert.ToInt64(aIdCommentType), aLanguage) + ", zadaného " + Format.DateToStringShort(DateTime.Now) + " uživatelem " + UserIdentity.Current.Name + " na schvalovací složce pro partnera " + isrPartner.GetPartnerName(aDb, doc.IdPartner) + ". " +
												 Lib.GetServerAppUrl() + aFrameUrl +
												 "?IdFolder=" + aIdFolder.ToString() + "&IdTab=ESS&PgUrl=EssCorp/CorporateFolderDetail.ascx";

				Exception ex;
				Mail.SendEmail(aDb, strSubj, strText, Convert.ToInt64(aIdNextOwner), out ex);
			}
			// -----------------------------------------------------------------------------------------------------------
		}

		/// <summary>
		/// Stores a draft decision for the comment. There is one draft per comment shared by a user
		/// and their teammates. If no draft of this user or a teammate exists, one is inserted;
		/// otherwise every matching draft is updated and keeps its original IDUSER. Null optional
		/// values are left out, so on update they keep the values saved earlier instead of being
		/// cleared.
		/// </summary>
		public static void SaveCommentItemTemp(DBLib aDb, long aIdComment, long aIdUser, object aIdNextOwner, object aIdNextOwnerRole,
												object aIdAppReq, object aIdResult, string aDescription, string aUser)
		{
			string s = @"SELECT COUNT(1) FROM ID_COMMENTITEMTEMP WHERE IDFOLDERCOMMENT = @IDC AND (IDUSER = @IDU OR RM_User_pkg.AreUsersInSameTeam(IDUSER, @IDU) = 'Y')";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDC", aIdComment);
			pc.AddLong("IDU", aIdUser);
			// A count of zero means no draft of this user or a teammate exists yet, so the insert
			// branch runs.
			bool insert = aDb.GetLongResult(s, pc) == 0;

			if (insert)
			{
				// The column list in s and the value list in v grow together, each optional field
				// adding to both. For example, with only aIdResult set the result is "(…, IDUSER,
				// IDLISTRESULT, ITEMDESCRIPTION, CREATEDBY, CREATEDAT) VALUES (…, @IDU, @IDR,
				// @DESCR, @U, @NOW)".
				s = @"INSERT INTO ID_COMMENTITEMTEMP (IDCOMMENTITEMTEMP, IDFOLDERCOMMENT, IDUSER, ";
				string v = @"ITEMDESCRIPTION, CREATEDBY, CREATEDAT) VALUES (ID_COMMENTITEMTEMP_SEQ.NEXTVAL, @IDC, @IDU, ";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDC", aIdComment);
				pc.AddLong("IDU", aIdUser);
				if (aIdNextOwner != null)
				{
					s += "IDUSERNEXT, ";
					v += "@IDUN, ";
					pc.AddLong("IDUN", aIdNextOwner);
				}
				if (aIdNextOwnerRole != null)
				{
					s += "IDUSERNEXTROLE, ";
					v += "@IDUNR, ";
					pc.AddLong("IDUNR", aIdNextOwnerRole);
				}
				if (aIdAppReq != null)
				{
					s += "IDLISTAPPREQ, ";
					v += "@IDA, ";
					pc.AddLong("IDA", aIdAppReq);
				}
				if (aIdResult != null)
				{
					s += "IDLISTRESULT, ";
					v += "@IDR, ";
					pc.AddLong("IDR", aIdResult);
				}
				pc.AddString("DESCR", aDescription);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				v += "@DESCR, @U, @NOW)";
				aDb.ExecuteNonQuery(s + v, pc);
			}
			else
			{
				s = @"UPDATE ID_COMMENTITEMTEMP SET ";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDC", aIdComment);
				pc.AddLong("IDU", aIdUser);
				pc.AddString("DESCR", aDescription);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				if (aIdNextOwner != null)
				{
					s += "IDUSERNEXT = @IDUN, ";
					pc.AddLong("IDUN", aIdNextOwner);
				}
				if (aIdNextOwnerRole != null)
				{
					s += "IDUSERNEXTROLE = @IDUNR, ";
					pc.AddLong("IDUNR", aIdNextOwnerRole);
				}
				if (aIdAppReq != null)
				{
					s += "IDLISTAPPREQ = @IDA, ";
					pc.AddLong("IDA", aIdAppReq);
				}
				if (aIdResult != null)
				{
					s += "IDLISTRESULT = @IDR, ";
					pc.AddLong("IDR", aIdResult);
				}
				// The fixed tail always follows, so each optional fragment's trailing ", " lands
				// before ITEMDESCRIPTION and the statement stays valid.
				s += "ITEMDESCRIPTION = @DESCR, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDFOLDERCOMMENT = @IDC AND (IDUSER = @IDU OR RM_User_pkg.AreUsersInSameTeam(IDUSER, @IDU) = 'Y')";

				aDb.ExecuteNonQuery(s, pc);
			}
		}

		/// <summary>
		/// Returns the drafts visible to the user, matched the same owner-or-team way as
		/// SaveCommentItemTemp.
		/// </summary>
		public static DataTable GetCommentItemTemp(DBLib aDb, long aIdComment, long aIdUser)
		{
			string s = @"SELECT * FROM ID_COMMENTITEMTEMP WHERE IDFOLDERCOMMENT = @IDC AND (IDUSER = @IDU OR RM_User_pkg.AreUsersInSameTeam(IDUSER, @IDU) = 'Y')";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDC", aIdComment);
			pc.AddLong("IDU", aIdUser);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);
			return dt;
		}

		/// <summary>
		/// Records one decision on a comment under transactions on both aDb and aWfDb. In order, it
		/// deletes the draft, inserts the decision item, updates owner, role, result and request,
		/// closes the old owner row, opens a new one if there is a next owner, and acts on the
		/// workflow step. A non-null aIdNextOwner hands the comment on with NEXT; null closes it
		/// with CLOSE and clears IDOWNER. Emails follow after both commits.
		/// </summary>
		public static void AddNewCommentItem(DBLib aDb, DBLib aWfDb, long aIdFolder, string aFolderPartnerName, long aIdComment,
												object aIdNextOwner, object aIdNextOwnerRole, object aIdAppReq, object aIdResult, string aDescription,
												long aIdUser, string aUser, string aLanguage, string aFrameUrl)
		{
			bool startedTrans = aDb.BeginTransaction();
			bool startedTransWf = aWfDb.BeginTransaction();
			try
			{
				// smazani docasneho zapisu
				string s = "DELETE FROM ID_COMMENTITEMTEMP WHERE IDFOLDERCOMMENT = @IDC AND (IDUSER = @IDU OR RM_User_pkg.AreUsersInSameTeam(IDUSER, @IDU) = 'Y')";
				// Removes the drafts of this user and teammates, because the decision is now being
				// saved for real.
				ParameterCollection pc = new ParameterCollection(aDb);
				pc.AddLong("IDC", aIdComment);
				pc.AddLong("IDU", aIdUser);
				aDb.ExecuteNonQuery(s, pc);

				// zapis do itemu komentare
				s = @"INSERT INTO RM_DOCUMENTITEM (IDDOCUMENTITEM, IDDOCUMENTITEMTYPE, IDDOCUMENT, IDUSERCREATEDBY, CODE, NAME, NOTE, ORDERNUM, CREATEDBY, CREATEDAT) VALUES (RM_DOCUMENTITEM_SEQ.NEXTVAL, 101901, @IDDOC, @IDU, (SELECT CODE FROM RM_USERGROUP WHERE IDUSERGROUP = (SELECT IDOWNERROLE FROM ID_FOLDERCOMMENT WHERE IDDOCUMENT = @IDDOC)), (SELECT NAME FROM RM_USERGROUP WHERE IDUSERGROUP = (SELECT IDOWNERROLE FROM ID_FOLDERCOMMENT WHERE IDDOCUMENT = @IDDOC)), @DESCR, 1, @U, @NOW)";
				// The item's CODE and NAME are read from the user group in IDOWNERROLE before the
				// update below replaces it. That way the item records the role under which the
				// current owner acted; moving this insert after the update would record the next
				// owner's role instead.
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				pc.AddLong("IDU", aIdUser);
				pc.AddString("DESCR", aDescription);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				// update komentare
				s = "UPDATE ID_FOLDERCOMMENT SET IDOWNER = @IDOWN, IDOWNERROLE = @IDOWNR, IDRESULT = @IDRES";
				pc = new ParameterCollection(aDb);
				// IDAPPREQ is changed only when a value is given; otherwise the stored request
				// stays.
				if (aIdAppReq != null)
				{
					s += ", IDAPPREQ = @IDAR";
					pc.AddLong("IDAR", aIdAppReq);
				}
				s += " WHERE IDDOCUMENT = @ID";
				if (aIdNextOwner != null)
				{
					pc.AddLong("IDOWN", aIdNextOwner);
					pc.AddLong("IDOWNR", aIdNextOwnerRole);
				}
				else
				{
					// @IDOWNR must be replaced before @IDOWN, because replacing @IDOWN first would
					// turn "@IDOWNR" into "NULLR". Clearing the owner here is what later marks the
					// comment as closed.
					s = s.Replace("@IDOWNR", "NULL").Replace("@IDOWN", "NULL");
				}
				if (aIdResult != null)
				{
					pc.AddLong("IDRES", aIdResult);
				}
				else
				{
					// Removing the whole ", IDRESULT = @IDRES" clause keeps the stored result when
					// none is given, and the remaining SET list stays valid.
					s = s.Replace(", IDRESULT = @IDRES", "");
				}
				pc.AddLong("ID", aIdComment);
				aDb.ExecuteNonQuery(s, pc);

				// invalidace predchoziho ownera
				s = @"UPDATE RM_FOLDERUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDFOLDER = @IDFOLDER AND IDFOLDERUSERTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENT = @IDCOMMENT";
				// Closes the current owner row one second before now, whether or not a next owner
				// follows.
				pc = new ParameterCollection(aDb);
				pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pc.AddLong("IDFOLDER", aIdFolder);
				pc.AddLong("IDCOMMENT", aIdComment);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				// insersrt noveho ownera komentare
				if (aIdNextOwner != null)
				{
					// Only a handover opens a new owner row; after a close the comment has no
					// current type-6 row.
					s = @"INSERT INTO RM_FOLDERUSER (IDFOLDERUSER, IDUSER, IDFOLDER, IDDOCUMENT, IDFOLDERUSERTYPE, CREATEDBY, CREATEDAT, VALIDFROM, VALIDTO) VALUES (RM_FOLDERUSER_SEQ.NEXTVAL, @IDUSER, @IDFOLDER, @IDCOMMENT, 6, @U, @NOW, @NOW, @MAXDATE)";
					pc = new ParameterCollection(aDb);
					pc.AddLong("IDUSER", aIdNextOwner);
					pc.AddLong("IDFOLDER", aIdFolder);
					pc.AddLong("IDCOMMENT", aIdComment);
					pc.AddString("U", aUser);
					pc.AddDateTime("NOW", DateTime.Now);
					pc.AddDateTime("MAXDATE", Lib.sMaxDate);
					aDb.ExecuteNonQuery(s, pc);
				}

				// posunuti workflow procesu
				s = "SELECT IDPROCESS FROM ID_FOLDERCOMMENT WHERE IDDOCUMENT = @ID";
				pc = new ParameterCollection(aDb);
				pc.AddLong("ID", aIdComment);
				long idProc = aDb.GetLongResult(s, pc);
				long idStep = wfProcess.GetActiveStepId(idProc, aWfDb);
				wfStep stepAct = new wfStep(aWfDb, idStep);
				// The active step's template code is passed to ActStep as the name of the step to
				// act on.
				string procName = stepAct.getCodeStepTemplate();
				Hashtable values = new Hashtable();
				string action = "CLOSE";
				// Passing the next owner as IdStepOwners with NEXT assigns the following step to
				// that user; without an owner the step is closed.
				if (aIdNextOwner != null)
				{
					long[] usItm = new long[] { Convert.ToInt64(aIdNextOwner) };
					values.Add(wfActionAttributeType.IdStepOwners, usItm);
					action = "NEXT";
				}
				StepActionResult saRes = wfUtils.ActStep(aWfDb, idProc, procName, action, values, aIdUser, true, true);
				if (saRes != StepActionResult.Success)
				{
					// The wrapper rethrown by the catch then carries the default Exception
					// message.
					throw new Exception();
				}

				// aDb is committed before aWfDb.
				if (startedTrans)
				{
					aDb.CommitTransaction();
				}
				if (startedTransWf)
				{
					aWfDb.CommitTransaction();
				}
			}
			catch (Exception e1)
			{
				// Each rollback has its own try, so a failure rolling back one database does not
				// skip the other. Each rollback runs only when this call started that
				// transaction.
				try
				{
					if (startedTrans)
					{
						aDb.RollbackTransaction();
					}
				}
				catch { }
				try
				{
					if (startedTransWf)
					{
						aWfDb.RollbackTransaction();
					}
				}
				catch { }
				throw new Exception(e1.Message, e1);
			}

			// EMAIL NOTIFIKACE     ---------------------------------------------------------------------------------------
			if (aIdNextOwner == null)
			{
				// Branch for a closed comment: the last folder AM is notified, and for technical
				// prolongation also the last team head. Nobody is emailed about their own action.
				log.Debug("AddNewCommentItem - mailová notifikace - aIdNextOwner == null ");
				// Reloads all folder comments and takes this one with Select(...)[0]. If the row
				// is missing, for example when its type has no RM_LIST row, this throws after both
				// commits, so the saved decision stands.
				DataRow drc = GetFolderComments(aDb, aIdFolder, aLanguage).Select("IDDOCUMENT IN (" + aIdComment.ToString() + ")")[0];

				long idAM = isrEssApprovalFolder.GetLastFolderAM(aDb, aWfDb, aIdFolder);
				log.Debug("AddNewCommentItem - mailová notifikace - AM = " + idAM);
				Exception ex;
				string strSubjAM;
				string strTextAM;
				// A positive id means an AM was found; otherwise no AM email is sent.
				if (idAM > 0)
				{
					strSubjAM = "Ukončení schvalování komentáře";
					strTextAM = string.Format("Bylo ukončeno schvalování komentáře typ {0}, zadaného {1} uživatelem {2} na schvalovací složce pro partnera {3}.\n\n{4}",
										 new object[] { drc["COMMENTTYPE"].ToString(), Format.DateToStringShort(drc["STARTDATE"]),
											drc["AUTHOR"].ToString(), isrFolder.GetFolderGroupTitle(aDb, aIdFolder),
											Lib.GetServerAppUrl() + aFrameUrl + "?IdFolder=" + aIdFolder.ToString() + "&IdTab=ESS&PgUrl=EssCorp/CorporateFolderDetail.ascx"});
					if (UserIdentity.Current.IdUser != idAM)
					{
						log.Debug("AddNewCommentItem - mailová notifikace - UserIdentity.Current.IdUser != AM ( " + UserIdentity.Current.IdUser + " / " + idAM + ")" );
						Mail.SendEmail(aDb, strSubjAM, strTextAM, idAM, out ex);
					}
				}

				// u komentářů typu technická prolongace je zaangažovaný ještě vedoucí týmu, pokud je to poslední krok
				if (drc["COM_TYPECODE"].ToString() == COMMENTTYPE_TECHPROLONG)
				{
					// A team head is notified only when the comment's type code equals
					// COMMENTTYPE_TECHPROLONG and a positive id is found.
					long idTH = isrEssApprovalFolder.GetLastFolderTeamHead(aDb, aWfDb, aIdFolder);
					log.Debug("AddNewCommentItem - mailová notifikace - TH = " + idTH);

					string strSubjTH;
					string strTextTH;
					if (idTH > 0)
					{
						strSubjTH = "Ukončení schvalování komentáře";
						// The result name is looked up from LISTGROUP_RESULT; a null aIdResult
						// converts to 0 here.
						strTextTH = string.Format("Bylo ukončeno schvalování komentáře typ {0}, zadaného {1} uživatelem {2} na schvalovací složce pro partnera {3} s výsledkem {4}.\n\n{5}",
											 new object[] { drc["COMMENTTYPE"].ToString(), Format.DateToStringShort(drc["STARTDATE"]),
										drc["AUTHOR"].ToString(), isrFolder.GetFolderGroupTitle(aDb, aIdFolder), Lib.GetListItemName(aDb, LISTGROUP_RESULT, Convert.ToInt64(aIdResult), aLanguage, false),
										Lib.GetServerAppUrl() + aFrameUrl + "?IdFolder=" + aIdFolder.ToString() + "&IdTab=ESS&PgUrl=EssCorp/CorporateFolderDetail.ascx"});
						if (UserIdentity.Current.IdUser != idTH)
						{
							log.Debug("AddNewCommentItem - mailová notifikace - UserIdentity.Current.IdUser != TH ( " + UserIdentity.Current.IdUser + " / " + idTH + ")");
							Mail.SendEmail(aDb, strSubjTH, strTextTH, idTH, out ex);
						}
					}
				}
			}
			else
			{
				// Branch for a handover: only the next owner is emailed, and not when they are the
				// acting user.
				log.Debug("AddNewCommentItem - mailová notifikace - aIdNextOwner != null ");
				if (UserIdentity.Current.IdUser != Convert.ToInt64(aIdNextOwner))
				{
					log.Debug("AddNewCommentItem - mailová notifikace - UserIdentity.Current.IdUser != aIdNextOwner ( " + UserIdentity.Current.IdUser + " / " + aIdNextOwner + " )");

					// Uses the same lookup as the close branch, and is reached only when an email
					// will be sent.
					DataRow drc = GetFolderComments(aDb, aIdFolder, aLanguage).Select("IDDOCUMENT IN (" + aIdComment.ToString() + ")")[0];

					string strSubj = "Předání komentáře";
					string strText = string.Format("Bylo Vám předáno ke zpracování schvalování komentáře typ {0}, zadaného {1} uživatelem {2} na schvalovací složce pro partnera {3}.\n\n{4}",
										 new object[] { drc["COMMENTTYPE"].ToString(), Format.DateToStringShort(drc["STARTDATE"]),
										drc["AUTHOR"].ToString(), isrFolder.GetFolderGroupTitle(aDb, aIdFolder),
										Lib.GetServerAppUrl() + aFrameUrl + "?IdFolder=" + aIdFolder.ToString() + "&IdTab=ESS&PgUrl=EssCorp/CorporateFolderDetail.ascx"});

					Exception ex;
					Mail.SendEmail(aDb, strSubj, strText, Convert.ToInt64(aIdNextOwner), out ex);
				}
			}
			// -----------------------------------------------------------------------------------------------------------
		}

		#endregion

		#region "Potřebné informace pro workflow"

		/// <summary>
		/// Lists who may take the first step of a comment type: every current member of each group
		/// configured in ID_COMMENTFIRSTROLE for that type, with RESULTREQUIRED. A user in two
		/// configured groups appears twice. SELECTED starts as 'N', and SelectLastFolderOwner marks
		/// at most one row 'Y'.
		/// </summary>
		public static DataTable GetCommentTypeFirstUsers(DBLib aDb, long aIdFolder, long aIdCommentType)
		{
			// combobox
			string s = @"SELECT CFR.IDCOMMENTTYPE, U.IDUSER, U.SURNAME || ' ' || U.FIRSTNAME || ' - ' || UG.NOTE DISPLAYNAME,
					UG.IDUSERGROUP, UG.CODE USERGROUPCODE, CFR.RESULTREQUIRED, 'N' SELECTED FROM ID_COMMENTFIRSTROLE CFR
					JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = CFR.IDUSERGROUP)
					JOIN RM_USERINGROUP UIG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP)
					JOIN RM_USER U ON (U.IDUSER = UIG.IDUSER)
					WHERE CFR.IDCOMMENTTYPE = @IDCT AND @NOW BETWEEN CFR.VALIDFROM AND CFR.VALIDTO AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO
					ORDER BY UG.IDUSERGROUP, DISPLAYNAME";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("IDCT", aIdCommentType);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable won = new DataTable();
			aDb.FillDataTable(won, s, pc);

			// select posledniho ownera
			return SelectLastFolderOwner(aDb, aIdFolder, won);
		}

		/// <summary>
		/// Lists the comment types the user may start, one row per type, in the order of the cached
		/// type list. For each type the query returns the user's current configured groups;
		/// IDUSERGROUP takes the first by the DECODE order, so ESS_CORP_RM beats ESS_CORP_CCT,
		/// which beats any other group. This runs one query per type in the list.
		/// </summary>
		public static DataTable GetUserCommentTypes(DBLib aDb, long aIdUser, string aLanguage)
		{
			string s = @"SELECT CFR.IDUSERGROUP 
									FROM ID_COMMENTFIRSTROLE CFR 
									JOIN RM_USERGROUP UG ON (UG.IDUSERGROUP = CFR.IDUSERGROUP) 
									JOIN RM_USERINGROUP UIG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP) 
									JOIN RM_USER U ON (U.IDUSER = UIG.IDUSER) 
									WHERE @NOW BETWEEN CFR.VALIDFROM AND CFR.VALIDTO AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO 
									AND U.IDUSER = @IDU AND CFR.IDCOMMENTTYPE = @IDCT 
									ORDER BY DECODE(UG.CODE, 'ESS_CORP_RM', 1, 'ESS_CORP_CCT', 2, 3)";

			DataTable ct = Lib.GetCachedList(aDb, LISTGROUP_COMMENTTYPE, aLanguage);
			DataTable won = new DataTable();
			// Columns added by name only are string-typed, so IDLIST and IDUSERGROUP hold text in
			// this table.
			won.Columns.Add("IDLIST");
			won.Columns.Add("NAME");
			won.Columns.Add("IDUSERGROUP");
			won.Columns.Add("CODE");

			ParameterCollection pc;
			DataTable userGroups;
			DataRow newrow;
			foreach (DataRow dr in ct.Rows)
			{
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDU", aIdUser);
				pc.AddLong("IDCT", dr["IDLIST"]);
				pc.AddDateTime("NOW", DateTime.Now);
				userGroups = new DataTable();
				aDb.FillDataTable(userGroups, s, pc);
				// A type is included only when the user is a current member of at least one group
				// configured for it.
				if (userGroups.Rows.Count > 0)
				{
					newrow = won.NewRow();
					newrow["IDLIST"] = dr["IDLIST"];
					newrow["NAME"] = dr["NAME"];
					newrow["IDUSERGROUP"] = userGroups.Rows[0]["IDUSERGROUP"];
					newrow["CODE"] = dr["CODE"];
					won.Rows.Add(newrow);
				}
			}

			return won;
		}

		/// <summary>
		/// Lists users who may act at the step after the comment's active step. Candidates are the
		/// current members of the groups that the workflow allows there. IDCOMBI joins user and
		/// group ids, so user 42 in group 7 gives "42_7". Rows of group 11005 sort after all other
		/// groups, and SelectLastFolderOwner preselects one row.
		/// </summary>
		public static DataTable GetCommentNextUsers(DBLib aDb, DBLib aWfDb, long aIdFolder, long aIdComment)
		{
			string s = @"SELECT IDPROCESS FROM ID_FOLDERCOMMENT WHERE IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			long idProc = aDb.GetLongResult(s, pc);

			long[] usg = wfStep.getAllowedUserGroupsToAct(aWfDb, wfStep.GetNextStepId(aWfDb, wfUtils.GetActiveStep(aWfDb, idProc), true));
			string usgstr = string.Empty;
			// Builds the group id list without a trailing comma; for example, groups 3 and 8 give
			// "3,8".
			foreach (long l in usg)
			{
				if (usgstr.Length > 0) { usgstr += ","; }
				usgstr += l.ToString();
			}

			s = @"SELECT U.IDUSER, UG.IDUSERGROUP, TO_CHAR(U.IDUSER) || '_' || TO_CHAR(UG.IDUSERGROUP) IDCOMBI, 
								U.SURNAME || ' ' || U.FIRSTNAME || ' - ' || UG.NAME DISPLAYNAME, UG.CODE USERGROUPCODE, 'N' SELECTED 
							FROM RM_USERGROUP UG 
							JOIN RM_USERINGROUP UIG ON (UG.IDUSERGROUP = UIG.IDUSERGROUP) 
							JOIN RM_USER U ON (U.IDUSER = UIG.IDUSER) 
							WHERE UG.IDUSERGROUP IN (" + usgstr + ") AND @NOW BETWEEN UIG.VALIDFROM AND UIG.VALIDTO " +
							"ORDER BY DECODE(UG.IDUSERGROUP, 11005, 2, 1), UG.IDUSERGROUP, DISPLAYNAME";

			DataTable dt = new DataTable();
			pc = new ParameterCollection(aDb);
			pc.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(dt, s, pc);

			// select posledniho ownera
			return SelectLastFolderOwner(aDb, aIdFolder, dt);
		}

		/// <summary>
		/// Marks one candidate as preselected and returns the same table, changed in place. Past
		/// type-2 folder users are read newest VALIDTO first, and the first one found among the
		/// candidates gets SELECTED 'Y', which ends the loop. For example, with owners [15, 9] and
		/// candidates containing 9 but not 15, user 9 is marked. Ids not above zero are skipped.
		/// </summary>
		private static DataTable SelectLastFolderOwner(DBLib aDb, long aIdFolder, DataTable aUsers)
		{
			string s = "SELECT IDUSER FROM RM_FOLDERUSER WHERE IDFOLDER = @ID AND IDFOLDERUSERTYPE = 2 ORDER BY VALIDTO DESC"; // Owner
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdFolder);
			DataTable dtLastFolderOwners = new DataTable();
			aDb.FillDataTable(dtLastFolderOwners, s, pc);
			if (dtLastFolderOwners.Rows.Count > 0)
			{
				// cyklus pres refapp foldery zavedeny od posledniho
				for (int i = 0; i < dtLastFolderOwners.Rows.Count; i++)
				{
					// posledni refapp folder privedl ownery v systemu       
					if (Convert.ToInt64(dtLastFolderOwners.Rows[i]["IDUSER"]) > 0 && aUsers.Select("IDUSER IN (" + dtLastFolderOwners.Rows[i]["IDUSER"].ToString() + ")").Length > 0)
					{
						// When the user appears in several candidate rows, only the first matching
						// row in the table's current order is marked.
						aUsers.Select("IDUSER IN (" + dtLastFolderOwners.Rows[i]["IDUSER"].ToString() + ")")[0]["SELECTED"] = "Y";
						break;
					}
				}
			}

			return aUsers;
		}

		/// <summary>
		/// Reads the comment's process id and asks the workflow for the active step id.
		/// </summary>
		public static long GetCommentActiveStep(DBLib aDb, DBLib aWfDb, long aIdComment)
		{
			string s = @"SELECT IDPROCESS FROM ID_FOLDERCOMMENT WHERE IDDOCUMENT = @ID";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			long idProc = aDb.GetLongResult(s, pc);
			return wfUtils.GetActiveStep(aWfDb, idProc);
		}

		/// <summary>
		/// Returns the active step's template code, or an empty string on any exception, such as a
		/// process without an active step.
		/// </summary>
		public static string GetCommentActiveStepTemplateCode(DBLib aDb, DBLib aWfDb, long aIdComment)
		{
			try
			{
				wfStep step = new wfStep(aWfDb, GetCommentActiveStep(aDb, aWfDb, aIdComment));
				return step.getCodeStepTemplate();
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Returns the id of the step after the active one. IsLastCommentStep treats a negative id
		/// as having no next step.
		/// </summary>
		public static long GetCommentNextStep(DBLib aDb, DBLib aWfDb, long aIdComment)
		{
			wfStep step = new wfStep(aWfDb, GetCommentActiveStep(aDb, aWfDb, aIdComment));
			return step.GetNextStepId(true);
		}

		/// <summary>
		/// Reads the template code that follows the active step's template in STEPTEMPLATESEQUENCE,
		/// counting only sequence and template rows valid now. Any exception gives an empty string.
		/// </summary>
		public static string GetCommentNextStepTemplateCode(DBLib aDb, DBLib aWfDb, long aIdComment)
		{
			try
			{
				wfStep step = new wfStep(aWfDb, GetCommentActiveStep(aDb, aWfDb, aIdComment));
				string s = @"SELECT ST.CODE FROM STEPTEMPLATE ST INNER JOIN
							   STEPTEMPLATESEQUENCE SQ ON ST.IDSTEPTEMPLATE = SQ.IDSTEPTEMPLATEAFTER
							   WHERE SQ.IDSTEPTEMPLATEBEFORE = @ID 
							   AND @NOW BETWEEN SQ.VALIDFROM AND SQ.VALIDTO 
							   AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO";

				ParameterCollection pc = new ParameterCollection(aWfDb);
				pc.AddLong("ID", step.IdStepTemplate);
				pc.AddDateTime("NOW", DateTime.Now);
				return aWfDb.GetResult(s, pc);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// True when there is no next step. Otherwise it is true only if the ID_COMMENTFIRSTROLE
		/// entry for the comment's type and current owner role has RESULTREQUIRED 'Y'. With a next
		/// step and no such entry, or an entry with 'N', it returns false.
		/// </summary>
		public static bool IsLastCommentStep(DBLib aDb, DBLib aWfDb, long aIdComment)
		{
			long stepId = GetCommentNextStep(aDb, aWfDb, aIdComment);
			if (stepId < 0)
			{
				return true;
			}

			string s = @"SELECT CFR.RESULTREQUIRED FROM ID_COMMENTFIRSTROLE CFR JOIN ID_FOLDERCOMMENT FC ON (FC.IDCOMMENTTYPE = CFR.IDCOMMENTTYPE AND FC.IDOWNERROLE = CFR.IDUSERGROUP) WHERE FC.IDDOCUMENT = @ID AND @NOW BETWEEN CFR.VALIDFROM AND CFR.VALIDTO";
			ParameterCollection pc = new ParameterCollection(aDb);
			pc.AddLong("ID", aIdComment);
			pc.AddDateTime("NOW", DateTime.Now);
			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, s, pc);

			if (dt.Rows.Count == 0)
			{
				return false;
			}
			else
			{
				return (dt.Rows[0]["RESULTREQUIRED"].ToString() == "Y");
			}
		}

		/// <summary>
		/// Compares the active step code with four fixed step template codes. An empty code from a
		/// failed lookup matches none and gives false.
		/// </summary>
		public static bool IsStepForCloseComment(DBLib aDb, DBLib aWfDb, long aIdComment)
		{
			string stepCode = GetCommentActiveStepTemplateCode(aDb, aWfDb, aIdComment);
			if (stepCode == "COST/012/02" || stepCode == "COST/013/02" || stepCode == "COST/016/03" || stepCode == "COST/018/03")
				return true;
			else
				return false;
		}

		/// <summary>
		/// Invalidates a comment in one transaction: it sets the document state to 4, closes its
		/// current owner row and sets the result to C_COMMRES_005. It does not touch IDOWNER or the
		/// workflow process.
		/// </summary>
		public static void InvalidateCommentItem(DBLib aDb, long aIdComment, string aUser)
		{
			bool startedTrans = aDb.BeginTransaction();
			try
			{
				string s = @"UPDATE RM_DOCUMENT SET IDDOCUMENTSTATETYPE = @IDSTATE, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDDOC";

				ParameterCollection pc = new ParameterCollection(aDb);
				pc.AddLong("IDDOC", aIdComment);
				pc.AddLong("IDSTATE", 4);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				// Unlike the handover methods, this match has no folder condition; any current
				// type-6 row of this comment is closed.
				s = @"UPDATE RM_FOLDERUSER SET VALIDTO = @BEFORESEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW WHERE IDDOCUMENT = @IDCOMMENT AND IDFOLDERUSERTYPE = 6 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				pc = new ParameterCollection(aDb);
				pc.AddDateTime("BEFORESEC", DateTime.Now.AddSeconds(-1));
				pc.AddLong("IDCOMMENT", aIdComment);
				pc.AddString("U", aUser);
				pc.AddDateTime("NOW", DateTime.Now);
				aDb.ExecuteNonQuery(s, pc);

				s = "UPDATE ID_FOLDERCOMMENT SET IDRESULT = ( SELECT IDLIST FROM RM_LIST WHERE CODE= 'C_COMMRES_005') WHERE IDDOCUMENT = @IDCOMMENT";
				pc = new ParameterCollection(aDb);
				pc.AddLong("IDCOMMENT", aIdComment);
				aDb.ExecuteNonQuery(s, pc);

				if (startedTrans)
				{
					aDb.CommitTransaction();
				}
			}
			catch (Exception e1)
			{
				if (startedTrans)
				{
					aDb.RollbackTransaction();
				}
				throw new Exception(e1.Message, e1);
			}
		}

		/// <summary>
		/// Lists users who may take over the comment: current members of any group allowed to act
		/// at its active step, plus the author. The author is included only if they have at least
		/// one current group membership. Group ids are placed into {0} with String.Format, and the
		/// results are sorted by name.
		/// </summary>
		public static DataTable GetUsersForCommentChangeOwner(DBLib aDb, DBLib aWfDb, long aIdUser, long aIdAuthor, long aIdFolder, long aIdComment)
        {

			ParameterCollection pc;
			string groupIdString = string.Empty;

			string sql = @" SELECT IDUSER, SURNAME || ' ' ||FIRSTNAME USRNAME FROM RM_USER WHERE IDUSER IN ( 
								  SELECT DISTINCT IDUSER FROM RM_USERINGROUP WHERE ( 
								  IDUSER IN ( SELECT IDUSER FROM RM_USERINGROUP WHERE IDUSERGROUP IN ( {0} ) 
								  AND @NOW BETWEEN VALIDFROM AND VALIDTO) OR 
								  IDUSER = @IDAU ) 
								  AND @NOW BETWEEN VALIDFROM AND VALIDTO) ORDER BY USRNAME ";

			long stepId = GetCommentActiveStep(aDb, aWfDb, aIdComment);
			long[] userGroupIds = wfStep.getAllowedUserGroupsToAct(aWfDb, stepId);
			foreach (long gid in userGroupIds)
			{
				groupIdString += gid.ToString() + ",";
			}
			// Drops the trailing comma, so "3,8," becomes "3,8". With no allowed groups the string
			// is empty, Length − 1 is −1, and Substring throws ArgumentOutOfRangeException.
			groupIdString = groupIdString.Substring(0, groupIdString.Length - 1);

			pc = new ParameterCollection(aDb);
			pc.AddDateTime("NOW", DateTime.Now);
			pc.AddLong("IDAU", aIdAuthor);
			DataTable dt = aDb.GetDataTable(String.Format(sql, groupIdString), pc);


			return dt;
		}

		#endregion



	}
}
