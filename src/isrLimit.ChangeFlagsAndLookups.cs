/*
 * Static helpers on isrLimit read and update limit document items through DBLib, building
 * parameterized SQL with ParameterCollection and mostly keeping only rows whose VALIDFROM–VALIDTO
 * window contains the current time. Removing shift data closes rows by moving VALIDTO one second
 * into the past instead of deleting them. A change flag in ID_CORPLIMITPROPERTY is set directly by
 * SetLimitChanged, or spread from a collateral, covenant or attribute group to each limit
 * currently linked to it. ProcessLimitChanged later reads that flag and either asks for a request
 * description or inserts a default one. The remaining methods count tasks, resolve identifiers,
 * appendix types, list texts and product categories, mostly with one query each.
 */
using System;
using System.Data;
using System.Collections.Generic;
using cz.belletix.db;

namespace cz.belletix.ISRCorporateBase
{
	public partial class isrLimit : isrDocumentItem
	{
        /// <summary>
        /// Returns data table with Shift Limit Partners
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocumentItem"></param>
        /// <returns></returns>
        public static DataTable GetShiftLimitPartner(DBLib aDb, long aIdDocumentItem)
        {
            DataTable table = new DataTable();
            ParameterCollection uParameters = new ParameterCollection(aDb);
            // PARTNER is a computed display name: partner types 1 and 3 use NAME; type 4 repeats
            // that test on IDPARTNERTYPE2; anything else becomes SURNAME, a space, then
            // FIRSTNAME1. For example, type 4 with IDPARTNERTYPE2 = 2 yields "SURNAME FIRSTNAME1".
            string uSql = "SELECT S.*, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER FROM ID_SHIFTLIMPARTNER S JOIN RM_PARTNER P ON (P.IDPARTNER = S.IDPARTNER) WHERE S.IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN S.VALIDFROM AND S.VALIDTO";
            uParameters.AddLong("IDDI", aIdDocumentItem);
            // The time is taken at call time, so only partner rows valid at this moment are
            // returned; expired or future rows are left out.
            uParameters.AddDateTime("NOW", DateTime.Now);
            aDb.FillDataTable(table, uSql, uParameters);

            return table;
        }
        
        /// <summary>
        /// Removes all shift requests in documnet
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocument"></param>
        /// <param name="aIdShiftType"></param>
        /// <param name="aUser"></param>
        public static void RemoveAllShiftInDocument(DBLib aDb, long aIdDocument, long aIdShiftType, string aUser)
        {
            ParameterCollection uParameters = new ParameterCollection(aDb);
            // Rows are closed, not deleted: VALIDTO is moved just before now, so the same @NOW
            // BETWEEN VALIDFROM AND VALIDTO filter used across these queries stops seeing them.
            string uSql = "UPDATE ID_SHIFTPROPERTY SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                "								  WHERE IDDOCUMENT = @IDDOC AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            uParameters.AddLong("IDDOC", aIdDocument);
            uParameters.AddLong("IDSHIFTTYPE", aIdShiftType);
            uParameters.AddString("U", aUser);
            // Example: if now is 10:00:00, VALIDTO becomes 09:59:59, which lies before the NOW
            // value, so a closed row no longer matches the validity test.
            uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            uParameters.AddDateTime("NOW", DateTime.Now);
            // The four tables are closed one after another with the same filter; this method opens
            // no transaction, so whether earlier UPDATEs remain after a later one fails depends on
            // the caller's connection.
            aDb.ExecuteNonQuery(uSql, uParameters);

            // Each statement gets a new collection holding the same five values, so the document,
            // shift type, user and times match across all four tables.
            uParameters = new ParameterCollection(aDb);
            uSql = "UPDATE ID_SHIFTATTRIBUTE SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                "						   WHERE IDDOCUMENT = @IDDOC AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            uParameters.AddLong("IDDOC", aIdDocument);
            uParameters.AddLong("IDSHIFTTYPE", aIdShiftType);
            uParameters.AddString("U", aUser);
            uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            uParameters.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(uSql, uParameters);

            uParameters = new ParameterCollection(aDb);
            uSql = "UPDATE ID_SHIFTRELATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                "						   WHERE IDDOCUMENT = @IDDOC AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            uParameters.AddLong("IDDOC", aIdDocument);
            uParameters.AddLong("IDSHIFTTYPE", aIdShiftType);
            uParameters.AddString("U", aUser);
            uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            uParameters.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(uSql, uParameters);

            uParameters = new ParameterCollection(aDb);
            uSql = "UPDATE ID_SHIFTLIMPARTNER SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                "						   WHERE IDDOCUMENT = @IDDOC AND IDSHIFTTYPE = @IDSHIFTTYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            uParameters.AddLong("IDDOC", aIdDocument);
            uParameters.AddLong("IDSHIFTTYPE", aIdShiftType);
            uParameters.AddString("U", aUser);
            uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
            uParameters.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(uSql, uParameters);
        }


        /// <summary>
        /// Same four-table closing as the overload above, but without a shift type filter, so
        /// current rows of every shift type in the document are closed.
        /// </summary>
        public static void RemoveAllShiftInDocument(DBLib aDb, long aIdDocument, string aUser)
        {
            try
            {
                ParameterCollection uParameters = new ParameterCollection(aDb);
                string uSql = "UPDATE ID_SHIFTPROPERTY SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                    "								  WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                uParameters.AddLong("IDDOC", aIdDocument);
                uParameters.AddString("U", aUser);
                uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                uParameters.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(uSql, uParameters);

                uParameters = new ParameterCollection(aDb);
                uSql = "UPDATE ID_SHIFTATTRIBUTE SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                    "						   WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                uParameters.AddLong("IDDOC", aIdDocument);
                uParameters.AddString("U", aUser);
                uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                uParameters.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(uSql, uParameters);

                uParameters = new ParameterCollection(aDb);
                uSql = "UPDATE ID_SHIFTRELATION SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                    "						   WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                uParameters.AddLong("IDDOC", aIdDocument);
                uParameters.AddString("U", aUser);
                uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                uParameters.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(uSql, uParameters);

                uParameters = new ParameterCollection(aDb);
                uSql = "UPDATE ID_SHIFTLIMPARTNER SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW " +
                    "						   WHERE IDDOCUMENT = @IDDOC AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                uParameters.AddLong("IDDOC", aIdDocument);
                uParameters.AddString("U", aUser);
                uParameters.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                uParameters.AddDateTime("NOW", DateTime.Now);
                aDb.ExecuteNonQuery(uSql, uParameters);
            }
            catch (Exception e)
            {
                // Any failure is rethrown with the method name prefixed to the message, and the
                // original exception is kept as the inner exception.
                throw new Exception("RemoveAllShiftInDocument:" + e.Message, e);
            }
        }

        /// <summary>
        /// Counts RM_TASK rows that carry the given LIMIT_IDENT value, optionally narrowed to one
        /// task type.
        /// </summary>
        public static long GetUniqConnectedTaskCount(DBLib aDB, long aLimitIdent, string aTaskTypeCode)
        {
            ParameterCollection uParameters = new ParameterCollection(aDB);
            string uSql = "SELECT COUNT(1) FROM RM_TASK T WHERE LIMIT_IDENT = @UNIQ";
            uParameters.AddLong("UNIQ", aLimitIdent);

            // A null or empty code adds no filter, so tasks of all types are counted.
            if (!String.IsNullOrEmpty(aTaskTypeCode))
            {
                // The task type is resolved by code in a subquery; an unknown code makes the
                // subquery NULL, the equality matches no row, and the count is 0.
                uSql += " AND T.IDTASKTYPE = (SELECT IDTASKTYPE FROM RM_TASKTYPE WHERE CODE = @TTCODE)";
                uParameters.AddString("TTCODE", aTaskTypeCode);
            }

            return aDB.GetLongResult(uSql, uParameters);
        }
        /// <summary>
        /// Same counting as GetUniqConnectedTaskCount, but it matches tasks by their IDLIMIT column
        /// instead of LIMIT_IDENT.
        /// </summary>
        public static long GetConnectedTaskCount(DBLib aDB, long aIDLimit, string aTaskTypeCode)
        {
            ParameterCollection uParameters = new ParameterCollection(aDB);
            string uSql = "SELECT COUNT(1) FROM RM_TASK T WHERE IDLIMIT = @IDLIM";
            uParameters.AddLong("IDLIM", aIDLimit);

            if (!String.IsNullOrEmpty(aTaskTypeCode))
            {
                uSql += " AND T.IDTASKTYPE = (SELECT IDTASKTYPE FROM RM_TASKTYPE WHERE CODE = @TTCODE)";
                uParameters.AddString("TTCODE", aTaskTypeCode);
            }

            return aDB.GetLongResult(uSql, uParameters);
        }
        public static long GetLimitIdByUnique(DBLib aDB, long aIDLimit)
        {
            ParameterCollection uParameters = new ParameterCollection(aDB);

            // Finds the document item whose currently valid LIMIT_IDENT property value equals the
            // given number, joining the item's document to exclude the state found by the CANCELED
            // code.
            string uSql = "SELECT DI.IDDOCUMENTITEM FROM RM_DOCUMENTITEM DI " +
                                "JOIN ID_VALUE VAL ON DI.IDDOCUMENTITEM = VAL.IDDOCUMENTITEM AND @NOW BETWEEN VAL.VALIDFROM AND VAL.VALIDTO " +
                                "JOIN RM_DOCUMENT DOC ON DI.IDDOCUMENT = DOC.IDDOCUMENT " +
                                "WHERE VAL.IDPROPERTY = (SELECT P.IDPROPERTY FROM ID_PROPERTY P WHERE P.CODE = 'LIMIT_IDENT') " +
                                "AND VAL.NUMERICVALUE = @UNIQ " +
                                "AND DOC.IDDOCUMENTSTATETYPE <> (SELECT DIST.IDDOCUMENTITEMSTATETYPE FROM RM_DOCUMENTITEMSTATETYPE DIST WHERE DIST.CODE = 'CANCELED')";

            uParameters.AddLong("UNIQ", aIDLimit);
            // NOW limits the match to the ID_VALUE row valid at this moment, so older values of
            // the same property are ignored.
            uParameters.AddDateTime("NOW", DateTime.Now);

            return aDB.GetLongResult(uSql, uParameters);
        }
        public static string GetAppendixTypeByLimitId(DBLib aDB, long aIDLimit)
        {
            ParameterCollection uParameters = new ParameterCollection(aDB);
            // Follows the current APPENDIX_TYPE value of the item as an IDLIST into RM_LIST and
            // returns that list item's CODE, only if it belongs to list group C_TC_AG7000002.
            string uSql = "SELECT L.CODE FROM ID_VALUE V" +
                                  "  INNER JOIN RM_LIST L ON V.NUMERICVALUE = L.IDLIST " +
                                  "  WHERE V.IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'APPENDIX_TYPE')" +
                                  "  AND L.IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_AG7000002')" +
                                  "  AND V.IDDOCUMENTITEM = @ID AND @NOW BETWEEN V.VALIDFROM AND V.VALIDTO";

            uParameters.AddLong("ID", aIDLimit);
            uParameters.AddDateTime("NOW", DateTime.Now);
            return aDB.GetResult(uSql, uParameters);
        }
        public static void SetAppendixTypeByLimitId(DBLib aDB, long aIDLimit, string aAppCode)
        {
            try
            {
                ParameterCollection uParameters = new ParameterCollection(aDB);
                // Turns the given code into an IDLIST within list group C_TC_AG7000002 and writes
                // it to every APPENDIX_TYPE row of the item; there is no validity filter here, and
                // a code with no match makes the subquery NULL, so NUMERICVALUE is set to NULL.
                string uSql = "UPDATE ID_VALUE SET NUMERICVALUE = (SELECT IDLIST FROM RM_LIST WHERE CODE = @APPCODE AND IDLISTGROUP = (SELECT IDLISTGROUP FROM RM_LISTGROUP WHERE CODE = 'C_TC_AG7000002'))" +
                                  "  WHERE IDPROPERTY = (SELECT IDPROPERTY FROM ID_PROPERTY WHERE CODE = 'APPENDIX_TYPE')" +
                                  "  AND IDDOCUMENTITEM = @ID";

                uParameters.AddString("APPCODE", aAppCode);
                uParameters.AddLong("ID", aIDLimit);

                aDB.ExecuteNonQuery(uSql, uParameters);
            }
            catch (Exception e)
            {
                // Failures are rethrown with the method name in front of the message, and the
                // cause is kept as the inner exception.
                throw new Exception("SetAppendixTypeByLimitId:" + e.Message, e);
            }
        }

        /// <summary>
        /// Returns formated textValue with comma delimeter
        /// Fo bank added code and currency also added code
        /// </summary>
        /// <param name="aDB"></param>
        /// <param name="aListGroupCode"></param>
        /// <param name="aIdLists"></param>
        /// <param name="aCodeLanguage"></param>
        /// <returns></returns>
        public static string GetMultiAttributeText(DBLib aDB, string aListGroupCode, string aIdLists, string aCodeLanguage)
        {
            string result = string.Empty;
            // The ids arrive as one comma-separated string; an empty string splits into a single
            // empty element, which each lookup below then receives.
            string[] ids = aIdLists.Split(new char[]{','});

            // The list group code chooses the lookup: currency groups give currency codes, BANK
            // gives a bank code combination, and any other group gives the list item name in the
            // requested language.
            switch (aListGroupCode)
            {
                case "CURRENCY":
                case "CURRENCY3":
                    foreach (string id in ids)
                    {
                        // A separator is added only once something has been written, so "3,7"
                        // becomes "A, B" with no leading comma.
                        if (result.Length > 0)
                        {
                            result += ", ";
                        }
                        // Currency ids are converted to long first; a non-numeric or empty element
                        // makes Convert.ToInt64 throw FormatException.
                        result += RB.Isor.Common.Lists.Currency.GetCurrencyCode(aDB, Convert.ToInt64(id));
                    }
                    break;
                case "BANK":
                    foreach (string id in ids)
                    {
                        if (result.Length > 0)
                        {
                            result += ", ";
                        }

                         // Bank ids are passed on as strings with no conversion.
                         result += Lib.GetBankItemCodeCombi(aDB, id);
                    }
                    break;
                default:
                    foreach (string id in ids)
                    {
                        if (result.Length > 0)
                        {
                            result += ", ";
                        }

                        // Items of other groups are looked up by group code, the raw id string and
                        // the language code.
                        result += Lib.GetListItemName(aDB, aListGroupCode, id, aCodeLanguage);
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns data table with LimitContractItem info
        /// </summary>
        /// <param name="aDB"></param>
        /// <param name="aIDLimit"></param>
        /// <returns></returns>
        public static DataTable GetLimitContractItems(DBLib aDB, long aIDLimit)
		{
            // Delegates to RM.CorpLimitDb with only the limit id.
            return RM.CorpLimitDb.GetLimitContractItems(aIDLimit);
        }


        public static object GetIdFolderByLimitUID(DBLib aDb, object aIntegrationIDLimit)
        {
            // Goes from the integration LIMIT_UID through the corporate limit property and the
            // document item to the folders that hold the document; DISTINCT merges duplicate
            // folders.
            string uSql = @"SELECT DISTINCT DIF.IDFOLDER
							FROM RM_DOCINFOLDER DIF
							JOIN RM_DOCUMENTITEM DI ON DI.IDDOCUMENT = DIF.IDDOCUMENT
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDDOCUMENTITEM = DI.IDDOCUMENTITEM
							WHERE CP.LIMIT_UID = @UIDX";
            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("UIDX", aIntegrationIDLimit);
            // GetLongResult returns a long, which is boxed to match the object return type.
            return aDb.GetLongResult(uSql, uParameters);
        }


        public static void SetLimitChanged(DBLib DB, long IdDocumentItem, bool changed)
        {
            // LIMITCHANGED is stored as a 'Y'/'N' string, which ProcessLimitChanged reads back.
            string uSql = @"UPDATE ID_CORPLIMITPROPERTY
						   SET LIMITCHANGED = @LIMITCHANGED
						   WHERE IDDOCUMENTITEM = @ID";
            ParameterCollection uParameters = new ParameterCollection(DB);
            uParameters.AddString("LIMITCHANGED", changed ? "Y" : "N");
            uParameters.AddLong("ID", IdDocumentItem);
            DB.ExecuteNonQuery(uSql, uParameters);
        }

        public static bool ProcessLimitChanged(DBLib DB, long IdDocumentItem, out string limitName)
        {
            // limitName stays null when the item has no ID_CORPLIMITPROPERTY row.
            limitName = null;
            // One row gives the flag, the name, the request type and REQCNT, the number of request
            // descriptions valid now for the same item.
            string uSql = @"SELECT LIMITCHANGED, LIMITNAME, IDREQUESTTYPE, (SELECT COUNT(1) FROM ID_REQUESTDESCRIPTION WHERE IDDOCUMENTITEM = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO) REQCNT
							FROM ID_CORPLIMITPROPERTY
							WHERE IDDOCUMENTITEM = @ID";
            ParameterCollection uParameters = new ParameterCollection(DB);
            uParameters.AddLong("ID", IdDocumentItem);
            uParameters.AddDateTime("NOW", DateTime.Now);
            DataTable uChange = new DataTable();
            DB.FillDataTable(uChange, uSql, uParameters);
            
            // With no property row nothing is inserted and the method falls through to return
            // false.
            if (uChange.Rows.Count > 0)
            {
                DataRow uRow = uChange.Rows[0];
                limitName = uRow["LIMITNAME"].ToString();
                string lChanged = "N";
                // A NULL or blank flag counts as "N"; a DBNull value turns into an empty string
                // through ToString.
                if (!String.IsNullOrEmpty(uRow["LIMITCHANGED"].ToString().Trim()))
                {
                    lChanged = uRow["LIMITCHANGED"].ToString();
                }

                // True only when the limit is flagged changed, has no request type and no current
                // request description, meaning the caller has to get one entered.
                if (lChanged == "Y" && string.IsNullOrEmpty(uRow["IDREQUESTTYPE"].ToString().Trim()) && Convert.ToInt64(uRow["REQCNT"].ToString()) == 0)
                {
                    return true;
                }
                else if (lChanged != "Y" && Convert.ToInt64(uRow["REQCNT"].ToString()) == 0)
                {
                    // Reached when the flag is not "Y" and no description exists: a default
                    // description from list item C_TC_RQ19 is inserted, valid from now until
                    // Lib.sMaxDate, so a later call sees REQCNT above 0 and inserts nothing more.
                    uSql = @"INSERT INTO ID_REQUESTDESCRIPTION (IDREQUESTDESCRIPTION, IDDOCUMENTITEM, IDLIST, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
							 VALUES (ID_REQUESTDESCRIPTION_SEQ.NEXTVAL, @IDDI, (SELECT IDLIST FROM RM_LIST WHERE CODE = 'C_TC_RQ19' AND IDLISTGROUP = 1239), @NOW, @MAXDATE, @U, @NOW)";
                    uParameters = new ParameterCollection(DB);
                    uParameters.AddLong("IDDI", IdDocumentItem);
                    uParameters.AddDateTime("MAXDATE", Lib.sMaxDate);
                    // The creator is the short name of the current frame user, not a parameter, so
                    // this branch needs a user identity in context.
                    uParameters.AddString("U", cz.belletix.isor.Frame.UserIdentity.Current.ShortName);
                    uParameters.AddDateTime("NOW", DateTime.Now);
                    DB.ExecuteNonQuery(uSql, uParameters);

                    // Together with the default description, the limit's gravity is set to the
                    // list item C_TC_GRAVITY_NI.
                    uSql = @"UPDATE ID_CORPLIMITPROPERTY SET IDGRAVITY = (SELECT IDLIST FROM RM_LIST WHERE CODE = 'C_TC_GRAVITY_NI' AND IDLISTGROUP = 1296) WHERE IDDOCUMENTITEM = @ID";
                    uParameters = new ParameterCollection(DB);
                    uParameters.AddLong("ID", IdDocumentItem);
                    DB.ExecuteNonQuery(uSql, uParameters);
                }
            }

            // False covers a missing row, the automatic insert, and every case where a request
            // type or description already exists.
            return false;
        }

        public static DataTable GetDocumentLimitCollRels(DBLib aDb, long IdCollateral)
        {
            // DISTINCT returns each limit document item once, even if it has several current links
            // to the collateral.
            string uSql = @"SELECT DISTINCT IDDOCUMENTITEM FROM ID_CORPLIMITCOLLATERALREL 
								  WHERE IDCORPLIMITCOLLATERAL = @ID 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("ID", IdCollateral);
            uParameters.AddDateTime("NOW", DateTime.Now);
            DataTable rels = new DataTable();
            aDb.FillDataTable(rels, uSql, uParameters);
            return rels;
        }

        public static void SetLimitChangedByCollateral(DBLib db, long IdCollateral)
        {
            // Every limit currently linked to the collateral is flagged changed and then has its
            // WcvLimit data removed through isrCollateralSheetNew.
            DataTable rels = GetDocumentLimitCollRels(db, IdCollateral);
            foreach (DataRow row in rels.Rows)
            {
                // IDDOCUMENTITEM holds the limit's document item id, which both calls below take
                // as their key.
                long limitDi = Convert.ToInt64(row["IDDOCUMENTITEM"]);
                SetLimitChanged(db, limitDi, true);
                // set empty list in WcvLimit
                isrCollateralSheetNew.DeleteWcvLimit(db, limitDi);
            }
        }

        public static DataTable GetLimitsByCovenant(DBLib aDb, long IdCovenant)
        {
            // Current covenant links from ID_COVENANTPARTNERREL, reduced to distinct limit
            // document items.
            string uSql = @"SELECT DISTINCT IDDOCUMENTITEM 
								  FROM ID_COVENANTPARTNERREL 
								  WHERE IDCORPLIMITCOVENANT = @IDCOV AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("IDCOV", IdCovenant);
            uParameters.AddDateTime("NOW", DateTime.Now);
            DataTable rels = new DataTable();
            aDb.FillDataTable(rels, uSql, uParameters);
            return rels;
        }


        public static void SetLimitChangedByCovenant(DBLib db, long IdCovenant)
        {
            // Unlike the collateral case, covenant changes only set the change flag and clear no
            // other data.
            DataTable rels = GetLimitsByCovenant(db, IdCovenant);
            foreach (DataRow row in rels.Rows)
            {
                long limitDi = Convert.ToInt64(row["IDDOCUMENTITEM"]);
                SetLimitChanged(db, limitDi, true);
            }
        }

        public static DataTable GetLimitsByAttrGroup(DBLib aDb, long IdCorpLimitAttrGroup)
        {
            // Current attribute group links from ID_ATTRGROUPPARTNERREL, reduced to distinct limit
            // document items.
            string uSql = @"SELECT DISTINCT IDDOCUMENTITEM 
								  FROM ID_ATTRGROUPPARTNERREL 
								  WHERE IDCORPLIMITATTRGROUP = @IDAG AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("IDAG", IdCorpLimitAttrGroup);
            uParameters.AddDateTime("NOW", DateTime.Now);
            DataTable rels = new DataTable();
            aDb.FillDataTable(rels, uSql, uParameters);
            return rels;
        }

        public static void SetLimitChangedByAttrGroup(DBLib db, long IdCorpLimitAttrGroup)
        {
            DataTable rels = GetLimitsByAttrGroup(db, IdCorpLimitAttrGroup);
            foreach (DataRow row in rels.Rows)
            {
                long limitDi = Convert.ToInt64(row["IDDOCUMENTITEM"]);
                SetLimitChanged(db, limitDi, true);
                // After flagging, each limit linked to the attribute group is also passed to
                // SetLimitCanOpce.
                SetLimitCanOpce(db, limitDi);
            }
        }

        public static bool IsOportunityMandatory(DBLib aDb, List<long> aIdRequestType, object aIdProductRCCG, object aIdProductType, object aIdLimitTree, object aIdProduct)
        {
            // Request type ids are turned into codes of list group C_TC_REQUESTTYPE using language
            // "CZ"; the first id whose code is C_TC_RQ01 or C_TC_RQ06 decides the result.
            foreach (long requestType in aIdRequestType)
            {
                string rtCode = Lib.GetListItemCode(aDb, "C_TC_REQUESTTYPE", requestType, "CZ");

                if (rtCode == "C_TC_RQ01" || rtCode == "C_TC_RQ06")
                {
                    // A matching request type makes the opportunity mandatory exactly when it is
                    // visible for the product combination.
                    return IsOportunityVisible(aDb, aIdProductRCCG, aIdProductType, aIdLimitTree, aIdProduct);
                }
            }

            // An empty list, or one without either code, gives false without touching the product
            // tables.
            return false;
        }

        public static bool IsOportunityVisible(DBLib aDb, object aIdProductRCCG, object aIdProductType, object aIdLimitTree, object aIdProduct)
        {
            try
            {
                // MANDATORY is read for the tree row matching both the RCCG product type pair and
                // the limit tree category pair; NVL turns a NULL flag into 0.
                string uSql = @"	SELECT NVL(MANDATORY, 0)
								FROM ID_RCCGPRODUCTLIMITTREE
								WHERE IDRCCGPRODUCTTYPE IN (SELECT IDRCCGPRODUCTTYPE
															FROM ID_RCCGPRODUCTTYPE
															WHERE IDPRODUCTRCCG = @IDRCCG
															AND IDPRODUCTTYPE = @IDPT) 
								AND IDLIMITTREECATEGORY IN (SELECT IDLIMITTREECATEGORY
															FROM ID_LIMITTREECATEGORY
															WHERE IDLISTLIMITTREE = @IDLT
															AND IDLISTPRODUCT = @IDP)";

                ParameterCollection uParameters = new ParameterCollection(aDb);
                uParameters.AddLong("IDRCCG", aIdProductRCCG);
                uParameters.AddLong("IDPT", aIdProductType);
                uParameters.AddLong("IDLT", aIdLimitTree);
                uParameters.AddLong("IDP", aIdProduct);
                // Any positive MANDATORY value means visible.
                return (aDb.GetLongResult(uSql, uParameters) > 0);
            }
            catch (FormatException)
            {
                // A FormatException raised while binding or reading is reported as not visible;
                // other exceptions propagate.
                return false;
            }
        }

        /// <summary>
        /// Check if product is in Category
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdProduct"></param>
        /// <param name="aCategoryCode"></param>
        /// <returns></returns>
        public static bool IsProductInCategory(DBLib aDb, long aIdProduct, string aCategoryCode)
        {
            // Counts the product's current category rows whose category type has the given code;
            // one or more gives true.
            string uSql = @"SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C 
							JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
							WHERE C.IDPRODUCT = @ID AND T.CODE = @CAT AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";

            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("ID", aIdProduct);
            uParameters.AddString("CAT", aCategoryCode);
            uParameters.AddDateTime("NOW", DateTime.Now);
            return (aDb.GetLongResult(uSql, uParameters) > 0);
        }

        /// <summary>
        /// Check if product is in Category with limitTree
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdProduct"></param>
        /// <param name="aCategoryCode"></param>
        /// <returns></returns>
        public static bool IsProductInCategory(DBLib aDb, long aIdProduct, long aIdLimitTree, string aCategoryCode)
        {
            string uSql = @"SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C 
							JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
							WHERE C.IDPRODUCT = @ID AND (C.IDLIMITTREE = @IDL OR C.IDLIMITTREE IS NULL) AND T.CODE = @CAT AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";

            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("ID", aIdProduct);
            uParameters.AddLong("IDL", aIdLimitTree);
            uParameters.AddString("CAT", aCategoryCode);
            uParameters.AddDateTime("NOW", DateTime.Now);
            return (aDb.GetLongResult(uSql, uParameters) > 0);
        }
        /// <summary>
        /// Check if product in limit is in Category with limitTree
        /// </summary>
        /// <param name="aDb"></param>
        /// <param name="aIdDocumentItem"></param>
        /// <param name="aCategoryCode"></param>
        /// <returns></returns>
        public static bool IsLimitInProductCategory(DBLib aDb, long aIdDocumentItem, string aCategoryCode)
        {
            // The product is taken from the limit's ID_CORPLIMITPROPERTY row and then tested the
            // same way as in IsProductInCategory, ignoring the limit tree.
            string uSql = @"SELECT COUNT(1) FROM ID_PRODUCTCATEGORY C 
							JOIN ID_PRODUCTCATEGORYTYPE T ON T.IDPRODUCTCATEGORYTYPE = C.IDPRODUCTCATEGORYTYPE
							JOIN ID_CORPLIMITPROPERTY CP ON CP.IDPRODUCT = C.IDPRODUCT
							WHERE CP.IDDOCUMENTITEM = @ID AND T.CODE = @CAT AND @NOW BETWEEN C.VALIDFROM AND C.VALIDTO";

            ParameterCollection uParameters = new ParameterCollection(aDb);
            uParameters.AddLong("ID", aIdDocumentItem);
            uParameters.AddString("CAT", aCategoryCode);
            uParameters.AddDateTime("NOW", DateTime.Now);
            return (aDb.GetLongResult(uSql, uParameters) > 0);
        }
    }
}
