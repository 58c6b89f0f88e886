/*
 * Keeps the links between collateral and a limit document item (optionally narrowed to a
 * sublimit), and decides which collateral attributes are shown for a collateral. Visibility rules
 * come from a condition table that GetCollateralAttrConds loads and keeps in the ASP.NET cache for
 * 30 minutes; the overloads and IsCollAttrVisible only filter that shared table.
 * AddDocumentCollLimitRel and RemoveDocumentCollLimitRel never delete rows: they insert rows valid
 * until Lib.sMaxDate or end them by setting VALIDTO one second before now. Depending on the
 * folder's approval mode, both then write or withdraw ID_SHIFTRELATION records, using
 * GetLimitCollateralRelShifts to find earlier ones. Both finish by calling SetLimitChanged and
 * DeleteWcvLimit.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;

namespace cz.belletix.ISRCorporateBase {
	using cz.belletix.db;
	using cz.belletix.isor.Frame;

	public partial class isrLimit: isrDocumentItem {

        /// <summary>
        /// Returns the currently valid conditions, cached under "Cache_CollAttrConds" with a
        /// 30-minute absolute expiry. Each row pairs a controlling attribute (IDCOLLATTRCONTROL1,
        /// with its COLUMNNAME and DATATYPE from the join) with a dependent attribute
        /// (IDCOLLATTRCONTROL2) and the value that makes it visible. The validity window is checked
        /// only at load time, so a condition that starts or ends mid-period is seen only after
        /// expiry. All requests share the same table instance, and HttpContext.Current must be
        /// available.
        /// </summary>
        public static DataTable GetCollateralAttrConds(DBLib aDb) {
            DataTable dt = (DataTable)HttpContext.Current.Cache.Get("Cache_CollAttrConds");
            if (dt == null) {
                // The join also drops a condition when its controlling attribute's own control row
                // is not valid now.
                string sql = @"SELECT CN.COLUMNNAME, CN.DATATYPE, C.IDCOLLATTRCONTROL1, C.IDCOLLATTRCONTROL2, C.VALUEVISIBLE 
								FROM ID_COLLATTRIBUTECOND C 
								JOIN ID_CORPCOLLATTRCONTROL CN ON (CN.IDCORPCOLLATTRCONTROL = C.IDCOLLATTRCONTROL1) 
								WHERE @NOW BETWEEN C.VALIDFROM AND C.VALIDTO AND @NOW BETWEEN CN.VALIDFROM AND CN.VALIDTO";
                ParameterCollection p = new ParameterCollection(aDb);
                p.AddDateTime("NOW", DateTime.Now);

                dt = new DataTable();
                aDb.FillDataTable(dt, sql, p);

                // Cache.Add does not overwrite an existing entry, so if two requests miss at once,
                // both query and the first stored table stays cached.
                HttpContext.Current.Cache.Add("Cache_CollAttrConds", dt, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            } 
            return dt;
        }

        /// <summary>
        /// Selects the conditions that govern the given attribute, i.e. rows where it is the
        /// dependent side. The id is concatenated into the filter text, e.g. 42 gives
        /// "IDCOLLATTRCONTROL2 = 42", so a null argument throws on ToString.
        /// </summary>
        public static DataRow[] GetCollateralAttrConds(DBLib aDb, object aIdCollAttribute) {
            DataRow[] drs = GetCollateralAttrConds(aDb).Select("IDCOLLATTRCONTROL2 = " + aIdCollAttribute.ToString());
            return drs;
        }

        /// <summary>
        /// The reverse lookup: true when the attribute controls at least one other attribute, i.e.
        /// appears as IDCOLLATTRCONTROL1.
        /// </summary>
        public static bool ExistCollAttrSubconds(DBLib aDb, object aIdCollAttribute) {
            DataTable dt = GetCollateralAttrConds(aDb);

            DataRow[] drs = dt.Select("IDCOLLATTRCONTROL1 = " + aIdCollAttribute.ToString());

            return drs.Length > 0;
        }

        /// <summary>
        /// Attributes whose name starts with "Count" are hidden unless it starts with "Country"
        /// ("CountItems" is hidden, "CountryCode" goes on to the checks). An attribute with no
        /// conditions is visible. Otherwise rows of the same controller are OR'ed and different
        /// controllers are AND'ed: every controller needs at least one row whose value matches the
        /// collateral.
        /// </summary>
        public static bool IsCollAttrVisible(DBLib aDb, DataRow aCollateral, DataRow aAttribute) {
            if (aAttribute["ATTRIBUTENAME"].ToString().StartsWith("Count") && !aAttribute["ATTRIBUTENAME"].ToString().StartsWith("Country")) {
                return false;
            }

            DataRow[] drs = GetCollateralAttrConds(aDb, aAttribute["IDCORPCOLLATTRCONTROL"]);

            if (drs.Length == 0) {
                return true;
            }

            // ar holds controllers already satisfied, whose later rows are skipped. hidden holds
            // controllers not yet satisfied. Example: controller 7 has rows visible for "A" and
            // "B" and the collateral holds "B". The "A" row puts 7 into hidden, then the "B" row
            // moves it to ar, so the result is visible.
            ArrayList ar = new ArrayList();
            ArrayList hidden = new ArrayList();

            foreach (DataRow dr in drs) {
                if (!ar.Contains(dr["IDCOLLATTRCONTROL1"].ToString())) {
                    // For YESNO controllers, VALUEVISIBLE "1" means the collateral column must
                    // hold "Y"; any other value means it must hold "N".
                    if (dr["DATATYPE"].ToString() == "YESNO") {
                        string value2 = dr["VALUEVISIBLE"].ToString() == "1" ? "Y" : "N";

                        // The collateral row must contain a column named by COLUMNNAME, otherwise
                        // the DataRow indexer throws.
                        if (aCollateral[dr["COLUMNNAME"].ToString()].ToString().Equals(value2)) {
                            ar.Add(dr["IDCOLLATTRCONTROL1"].ToString());

                            if (hidden.Contains(dr["IDCOLLATTRCONTROL1"].ToString())) {
                                hidden.Remove(dr["IDCOLLATTRCONTROL1"].ToString());
                            }
                        } else {
                            if (!hidden.Contains(dr["IDCOLLATTRCONTROL1"].ToString())) {
                                hidden.Add(dr["IDCOLLATTRCONTROL1"].ToString());
                            }
                        }
                    } else {
                        // Other data types compare the string forms exactly and case-sensitively.
                        // A DBNull column becomes "" and matches only an empty VALUEVISIBLE.
                        if (aCollateral[dr["COLUMNNAME"].ToString()].ToString().Equals(dr["VALUEVISIBLE"].ToString())) {
                            ar.Add(dr["IDCOLLATTRCONTROL1"].ToString());

                            if (hidden.Contains(dr["IDCOLLATTRCONTROL1"].ToString())) {
                                hidden.Remove(dr["IDCOLLATTRCONTROL1"].ToString());
                            }
                        } else {
                            if (!hidden.Contains(dr["IDCOLLATTRCONTROL1"].ToString())) {
                                hidden.Add(dr["IDCOLLATTRCONTROL1"].ToString());
                            }
                        }
                    }
                }
            }

            // Visible only when no controller was left unsatisfied.
            return hidden.Count == 0;
        }

        /// <summary>
        /// Links a collateral to a document item. It returns early when a currently valid link
        /// already exists, so repeated calls add nothing, and that early return also skips the
        /// shift bookkeeping and SetLimitChanged. Otherwise it inserts a row with a sequence id,
        /// valid from now to Lib.sMaxDate, then records shift relations for the folder's approval
        /// mode.
        /// </summary>
        public static void AddDocumentCollLimitRel(DBLib aDb, DBLib aWfDb, long aIdCollateral, long aIdDocumentItem, long aIdSublimit, string aUser) {
            ParameterCollection p = new ParameterCollection(aDb);
            string sql;

            // A sublimit of 0 or less means none: the check then matches any valid link of this
            // collateral and item whatever its sublimit, and the insert leaves IDCORPSUBLIMIT
            // empty.
            if (aIdSublimit>0) {
                sql = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLATERALREL WHERE IDCORPLIMITCOLLATERAL = @IDCOLL 
								AND IDDOCUMENTITEM = @IDDI AND IDCORPSUBLIMIT = @IDSLIM AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                p.AddLong("IDSLIM", aIdSublimit);
            } else {
                sql = @"SELECT COUNT(1) FROM ID_CORPLIMITCOLLATERALREL WHERE IDCORPLIMITCOLLATERAL = @IDCOLL 
								AND IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            }

            p.AddLong("IDCOLL", aIdCollateral);
            p.AddLong("IDDI", aIdDocumentItem);
            p.AddDateTime("NOW", DateTime.Now);

            if (aDb.GetLongResult(sql, p) > 0) {
                return;
            }

            p = new ParameterCollection(aDb);
            sql = "SELECT ID_CORPLIMITCOLLATERALREL_SEQ.NEXTVAL FROM DUAL";
            string sql2;

            // The id is taken from the sequence before the insert so the same value can be passed
            // to SaveShiftRelation below.
            long idSql = aDb.GetLongResult(sql, null);

            if (aIdSublimit>0) {
                sql2 = @"INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, 
								IDDOCUMENTITEM, IDCORPSUBLIMIT, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
								VALUES (@ID, @IDCOLL, @IDDI, @IDSLIM, @NOW, @MAXDATE, @U, @NOW)";

                p.AddLong("IDSLIM", aIdSublimit);
            } else {
                sql2 = @"INSERT INTO ID_CORPLIMITCOLLATERALREL (IDCORPLIMITCOLLATERALREL, IDCORPLIMITCOLLATERAL, 
								IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) 
								VALUES (@ID, @IDCOLL, @IDDI, @NOW, @MAXDATE, @U, @NOW)";
            }

            p.AddLong("IDCOLL", aIdCollateral);
            p.AddLong("IDDI", aIdDocumentItem);
            p.AddLong("ID", idSql);
            p.AddDateTime("MAXDATE", Lib.sMaxDate);
            p.AddString("U", aUser);
            p.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(sql2, p);

            // isLegacy and isFin4 are independent, so both kinds of shift record can be written
            // for one call. When neither holds, only SetLimitChanged and DeleteWcvLimit run.
            bool isSpecialDepartmentLimitAdding = false;
            long shiftType = 0;
            long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
            long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

            bool isLegacy = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
            bool isFin4 = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

            if (isLegacy || isFin4) {
                if (isFin4) {
                    // The shift type is SHIFTTYPE_RISC when the folder's active step group
                    // template code equals "SGTE/005", otherwise SHIFTTYPE_ACC.
                    isSpecialDepartmentLimitAdding = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";
                    if (isSpecialDepartmentLimitAdding) {
                        shiftType = SHIFTTYPE_RISC;
                    } else {
                        shiftType = SHIFTTYPE_ACC;
                    }
                    // The Fin4 records are skipped when IsNewLimitInShift reports the limit as new
                    // in that shift type.
                    isFin4 = isFin4 && !isrLimit.IsNewLimitInShift(aDb, aIdDocumentItem, shiftType);
                }

                // Loaded once and filtered by both branches. The link just inserted has no shift
                // record yet, so any match belongs to an earlier link of the same collateral,
                // possibly an ended one, because the query filters only the shift record's
                // validity.
                DataTable dt = GetLimitCollateralRelShifts(aDb, aIdDocumentItem);

                DataRow[] rows;
                if (isLegacy) {
                    if (aIdSublimit > 0) { 
                        // The legacy filter uses the literal shift type 1.
                        rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDCORPSUBLIMIT = " + aIdSublimit.ToString() + " AND IDSHIFTTYPE = 1");
                    } else {
                        rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDSHIFTTYPE = 1");
                    }

                    // With no earlier record, an "added" relation is saved for the new link id. If
                    // the first matching record marks a removal, that record is passed to
                    // RemoveShiftRelation instead. If it marks an addition, nothing is written.
                    if (rows.Length == 0) {
                        isrLimit.SaveShiftRelation(aDb, idDocument, "ID_CORPLIMITCOLLATERALREL", idSql, isrLimit.SHIFTTYPE_BIG, isrLimit.SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    } else {
                        if (Convert.ToInt64(rows[0]["IDSHIFTRELTYPE"]) == isrLimit.SHIFTRELTYPE_REMOVED) {
                            isrLimit.RemoveShiftRelation(aDb, "ID_CORPLIMITCOLLATERALREL", Convert.ToInt64(rows[0]["IDCORPLIMITCOLLATERALREL"]), isrLimit.SHIFTTYPE_BIG, isrLimit.SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                        }
                    }
                }

                // Same rule as the legacy branch, using the shift type chosen above.
                if (isFin4) {
                    if (aIdSublimit > 0) {
                        rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDCORPSUBLIMIT = " + aIdSublimit.ToString() + " AND IDSHIFTTYPE = " + shiftType.ToString());
                    } else {
                        rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDSHIFTTYPE = " + shiftType.ToString());
                    }

                    if (rows.Length == 0) {
                        isrLimit.SaveShiftRelation(aDb, idDocument, "ID_CORPLIMITCOLLATERALREL", idSql, shiftType, isrLimit.SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                    } else {
                        if (Convert.ToInt64(rows[0]["IDSHIFTRELTYPE"]) == isrLimit.SHIFTRELTYPE_REMOVED) {
                            isrLimit.RemoveShiftRelation(aDb, "ID_CORPLIMITCOLLATERALREL", Convert.ToInt64(rows[0]["IDCORPLIMITCOLLATERALREL"]), shiftType, isrLimit.SHIFTRELTYPE_REMOVED, UserIdentity.Current.ShortName);
                        }
                    }
                }
            }

			// Reached on every path past the early return, whether or not shift records were
			// written.
			SetLimitChanged(aDb, aIdDocumentItem, true);
			isrCollateralSheetNew.DeleteWcvLimit(aDb, aIdDocumentItem);
		}

		/// <summary>
		/// Returns a new, uncached table of the item's currently valid shift relations for
		/// collateral links, joined by ID0 to the link rows. The link rows are not filtered by
		/// validity, so ended links still appear.
		/// </summary>
		private static DataTable GetLimitCollateralRelShifts(DBLib aDb, long aIdDocumentItem) {
			ParameterCollection parameters = new ParameterCollection(aDb);
			string sql = @"SELECT C.IDCORPLIMITCOLLATERALREL, C.IDCORPLIMITCOLLATERAL, C.IDDOCUMENTITEM, C.IDCORPSUBLIMIT, 
				R.IDSHIFTTYPE, R.IDSHIFTRELTYPE
				FROM ID_SHIFTRELATION R 
				JOIN ID_CORPLIMITCOLLATERALREL C ON (C.IDCORPLIMITCOLLATERALREL = R.ID0) 
				WHERE R.TABLENAME = 'ID_CORPLIMITCOLLATERALREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
				AND C.IDDOCUMENTITEM = @IDDI";
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parameters);
			return dt;
		}

		/// <summary>
		/// The PARTNER column is NAME for partner types 1 and 3. For type 4 the same choice is made
		/// on IDPARTNERTYPE2. All other cases give SURNAME, a space and FIRSTNAME1.
		/// </summary>
		private static DataTable GetLimitCovenantRelShifts(DBLib aDb, long aIdDocumentItem) {
			ParameterCollection parameters = new ParameterCollection(aDb);
			string sql = @"SELECT C.IDCOVENANTPARTNERREL, C.IDCORPLIMITCOVENANT, C.IDDOCUMENTITEM, C.IDPARTNER,
				R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1)  PARTNER
				FROM ID_SHIFTRELATION R 
				JOIN ID_COVENANTPARTNERREL C ON (C.IDCOVENANTPARTNERREL = R.ID0) 
				JOIN RM_PARTNER P ON (P.IDPARTNER = C.IDPARTNER) 
				WHERE R.TABLENAME = 'ID_COVENANTPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
				AND C.IDDOCUMENTITEM = @IDDI";
			parameters.AddLong("IDDI", aIdDocumentItem);
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parameters);
			return dt;
		}

		/// <summary>
		/// Like the covenant query, but for attribute group partner links, filtered by attribute
		/// group rather than by document item.
		/// </summary>
		private static DataTable GetAttrGroupRelShifts(DBLib aDb, long aIdAttrGroup) {
			ParameterCollection parameters = new ParameterCollection(aDb);
			string sql = @"SELECT A.IDATTRGROUPPARTNERREL, A.IDCORPLIMITATTRGROUP, A.IDPARTNER,
				R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER
				FROM ID_SHIFTRELATION R 
				JOIN ID_ATTRGROUPPARTNERREL A ON (A.IDATTRGROUPPARTNERREL = R.ID0) 
				JOIN RM_PARTNER P ON (P.IDPARTNER = A.IDPARTNER) 
				WHERE R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
				AND A.IDCORPLIMITATTRGROUP = @IDAG";
			parameters.AddLong("IDAG", aIdAttrGroup);
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parameters);
			return dt;
		}

		/// <summary>
		/// Adds the link's document item and its LIMITNAME. The inner join drops links whose item
		/// has no ID_CORPLIMITPROPERTY row.
		/// </summary>
		private static DataTable GetOthAttrGroupRelShifts(DBLib aDb, long aIdAttrGroup) {
			ParameterCollection parameters = new ParameterCollection(aDb);
			string sql = @"SELECT A.IDATTRGROUPPARTNERREL, A.IDCORPLIMITATTRGROUP, A.IDPARTNER, A.IDDOCUMENTITEM,
				R.IDSHIFTTYPE, R.IDSHIFTRELTYPE, DECODE(P.IDPARTNERTYPE, 1, P.NAME, 3, P.NAME, 4, DECODE(P.IDPARTNERTYPE2, 1, P.NAME, 3, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1), P.SURNAME || ' ' || P.FIRSTNAME1) PARTNER, PR.LIMITNAME
				FROM ID_SHIFTRELATION R 
				JOIN ID_ATTRGROUPPARTNERREL A ON (A.IDATTRGROUPPARTNERREL = R.ID0) 
				JOIN RM_PARTNER P ON (P.IDPARTNER = A.IDPARTNER) 
				JOIN ID_CORPLIMITPROPERTY PR ON (A.IDDOCUMENTITEM = PR.IDDOCUMENTITEM)
				WHERE R.TABLENAME = 'ID_ATTRGROUPPARTNERREL' AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO 
				AND A.IDCORPLIMITATTRGROUP = @IDAG";
			parameters.AddLong("IDAG", aIdAttrGroup);
			parameters.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			aDb.FillDataTable(dt, sql, parameters);
			return dt;
		}

		/// <summary>
		/// Ends the currently valid link of the collateral and item. When none is found (id 0),
		/// nothing at all is changed. After ending the link, it ends the attribute groups and
		/// partner links that come from this collateral's attributes, then mirrors the shift
		/// bookkeeping of AddDocumentCollLimitRel with added and removed swapped.
		/// </summary>
		public static void RemoveDocumentCollLimitRel(DBLib aDb, DBLib aWfDb, long aIdCollateral, long aIdDocumentItem, long aIdSublimit, string aUser) {
			ParameterCollection p = new ParameterCollection(aDb);
			string sql = @"SELECT IDCORPLIMITCOLLATERALREL FROM ID_CORPLIMITCOLLATERALREL WHERE IDCORPLIMITCOLLATERAL = @IDCOLL AND IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";

			if (aIdSublimit>0) {
				sql += " AND IDCORPSUBLIMIT = @IDSLIM";
				p.AddLong("IDSLIM", aIdSublimit);
			}

			p.AddLong("IDCOLL", aIdCollateral);
			p.AddLong("IDDI", aIdDocumentItem);
			p.AddDateTime("NOW", DateTime.Now);

			long idRel = aDb.GetLongResult(sql, p);

			if (idRel>0) {
				p = new ParameterCollection(aDb);
				string sql2 = @"UPDATE ID_CORPLIMITCOLLATERALREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW 
					  WHERE IDCORPLIMITCOLLATERALREL = @IDREL";
				p.AddLong("IDREL", idRel);
				p.AddString("U", aUser);
				// VALIDTO is set one second before now, so the row no longer satisfies "@NOW
				// BETWEEN VALIDFROM AND VALIDTO" in the statements that follow.
				p.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				p.AddDateTime("NOW", DateTime.Now);

				aDb.ExecuteNonQuery(sql2, p);

				p = new ParameterCollection(aDb);
				string sub = String.Empty;

				// With a sublimit, a group is ended only when no valid partner link of it points
				// to a different sublimit, so groups shared with other sublimits are kept.
				if (aIdSublimit>0){
					sub = @" AND (SELECT COUNT(1) FROM ID_ATTRGROUPPARTNERREL WHERE IDCORPLIMITATTRGROUP = A.IDCORPLIMITATTRGROUP AND IDCORPSUBLIMIT <> @IDSLIM 
					AND @NOW BETWEEN VALIDFROM AND VALIDTO) = 0";
					p.AddLong("IDSLIM", aIdSublimit);
				}

				// Targets this item's groups built on attributes whose IDLIST is the collateral
				// and whose type is in the COLLATERAL list group. Groups with IDLIMATTRGROUPTYPE
				// of 10000 or more are left alone.
				sql2 = String.Format(@"UPDATE ID_CORPLIMITATTRGROUP SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW  
							   WHERE IDCORPLIMITATTRGROUP IN 
											(SELECT A.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRIBUTE A JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) 
											 WHERE A.IDLIST = @IDCOLL AND AT.LISTGROUPCODE = 'COLLATERAL' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO{0}) 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI AND IDLIMATTRGROUPTYPE < 10000", sub);

				p.AddLong("IDCOLL", aIdCollateral);
				p.AddLong("IDDI", aIdDocumentItem);
				p.AddString("U", aUser);
				p.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				p.AddDateTime("NOW", DateTime.Now);

				aDb.ExecuteNonQuery(sql2, p);

				// Ends the partner links of the same attribute groups for this item.
				sql2 = @"UPDATE ID_ATTRGROUPPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW  
							   WHERE IDCORPLIMITATTRGROUP IN 
											(SELECT A.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRIBUTE A JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) 
											 WHERE A.IDLIST = @IDCOLL AND AT.LISTGROUPCODE = 'COLLATERAL' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI";
				p = new ParameterCollection(aDb);

				// With a sublimit, partner links are ended only when no valid link of this
				// collateral to the item remains, e.g. under another sublimit. The link ended
				// above no longer counts.
				if (aIdSublimit>0) {
					sql2 += @" AND (SELECT COUNT(1) FROM ID_CORPLIMITCOLLATERALREL WHERE IDCORPLIMITCOLLATERAL = @IDCOLL AND IDDOCUMENTITEM = @IDDI 
										AND @NOW BETWEEN VALIDFROM AND VALIDTO) = 0";
				}

				p.AddLong("IDCOLL", aIdCollateral);
				p.AddLong("IDDI", aIdDocumentItem);
				p.AddString("U", aUser);
				p.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				p.AddDateTime("NOW", DateTime.Now);

				aDb.ExecuteNonQuery(sql2, p);

				// A final pass ends the item's collateral attribute groups left without any valid
				// partner link. It must run after the partner links are ended, or those groups
				// would still be kept.
				sql2 = @"UPDATE ID_CORPLIMITATTRGROUP SET VALIDTO = @BEFORSEC, LASTLYEDITEDBY = @U, LASTLYEDITEDAT = @NOW  
								WHERE IDCORPLIMITATTRGROUP NOT IN 
										(SELECT IDCORPLIMITATTRGROUP FROM ID_ATTRGROUPPARTNERREL WHERE @NOW BETWEEN VALIDFROM AND VALIDTO) 
									AND IDCORPLIMITATTRGROUP IN 
										(SELECT A.IDCORPLIMITATTRGROUP FROM ID_CORPLIMITATTRIBUTE A JOIN ID_LIMATTRIBUTETYPE AT ON (AT.IDLIMATTRIBUTETYPE = A.IDLIMATTRIBUTETYPE) 
											WHERE A.IDLIST = @IDCOLL AND AT.LISTGROUPCODE = 'COLLATERAL' AND @NOW BETWEEN A.VALIDFROM AND A.VALIDTO) 
									AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDDOCUMENTITEM = @IDDI";

				p = new ParameterCollection(aDb);

				p.AddLong("IDCOLL", aIdCollateral);
				p.AddLong("IDDI", aIdDocumentItem);
				p.AddString("U", aUser);
				p.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
				p.AddDateTime("NOW", DateTime.Now);

				aDb.ExecuteNonQuery(sql2, p);

                // The shift bookkeeping below runs only when a link was actually ended.
                bool isSpecialDepartmentLimitAdding = false;
                long shiftType = 0;
                long idDocument = isrDocument.GetIdDocumentOfItem(aDb, aIdDocumentItem);
                long idFolder = isrFolder.GetIdFolderOfDocument(aDb, idDocument);

                bool isLegacy = !isrEssApprovalFolder.IsFirstApprovalProcedure(aDb, idFolder);
                bool isFin4 = !isrEssApprovalFolder.IsFolderFirstInBusiness(aDb, idFolder);

                if (isLegacy || isFin4) {
                    if (isFin4) {
                        isSpecialDepartmentLimitAdding = isrFolder.GetActiveStepGroupTemplateCode(aDb, aWfDb, idFolder) == "SGTE/005";
                        if (isSpecialDepartmentLimitAdding) {
                            shiftType = SHIFTTYPE_RISC;
                        } else {
                            shiftType = SHIFTTYPE_ACC;
                        }
                        isFin4 = isFin4 && !isrLimit.IsNewLimitInShift(aDb, aIdDocumentItem, shiftType);
                    }

                    DataTable dt = GetLimitCollateralRelShifts(aDb, aIdDocumentItem);

                    DataRow[] rows;
                    if (isLegacy) {
                        if (aIdSublimit > 0) {
                            rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDCORPSUBLIMIT = " + aIdSublimit.ToString() + " AND IDSHIFTTYPE = 1");
                        } else {
                            rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDSHIFTTYPE = 1");
                        }

                        // With no earlier record, a removal record for the ended link is written.
                        // If the first match marks an addition, that addition is passed to
                        // RemoveShiftRelation instead. If it already marks a removal, nothing is
                        // written.
                        if (rows.Length == 0) {
                            AddShiftRemoveCollateralRel(aDb, idDocument, idRel, SHIFTTYPE_BIG, UserIdentity.Current.ShortName);
                        } else {
                            if (Convert.ToInt64(rows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED) {
                                RemoveShiftRelation(aDb, "ID_CORPLIMITCOLLATERALREL", Convert.ToInt64(rows[0]["IDCORPLIMITCOLLATERALREL"]), SHIFTTYPE_BIG, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                            }
                        }
                    }

                    if (isFin4) {
                        if (aIdSublimit > 0) {
                            rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDCORPSUBLIMIT = " + aIdSublimit.ToString() + " AND IDSHIFTTYPE = " + shiftType.ToString());
                        } else {
                            rows = dt.Select("IDCORPLIMITCOLLATERAL = " + aIdCollateral.ToString() + " AND IDSHIFTTYPE = " + shiftType.ToString());
                        }

                        if (rows.Length == 0) {
                            AddShiftRemoveCollateralRel(aDb, idDocument, idRel, shiftType, UserIdentity.Current.ShortName);
                        } else {
                            if (Convert.ToInt64(rows[0]["IDSHIFTRELTYPE"]) == SHIFTRELTYPE_ADDED) {
                                RemoveShiftRelation(aDb, "ID_CORPLIMITCOLLATERALREL", Convert.ToInt64(rows[0]["IDCORPLIMITCOLLATERALREL"]), shiftType, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                            }
                        }
                    }
                }

                // Marks the limit changed and clears its WCV value, as the add path does.
                SetLimitChanged(aDb, aIdDocumentItem, true);
				isrCollateralSheetNew.DeleteWcvLimit(aDb, aIdDocumentItem);
			}
        }

        /// <summary>
        /// Writes one shift record for a removed collateral link. Its id comes inline from
        /// ID_SHIFTRELATION_SEQ, the relation type is the literal 12, and it stays valid until
        /// Lib.sMaxDate.
        /// </summary>
        private static void AddShiftRemoveCollateralRel(DBLib aDb, long aIdDocument, long aIdCollateralRel, long aIdShiftType, string aUser) {
            ParameterCollection parameters = new ParameterCollection(aDb);
            string sql = @"INSERT INTO ID_SHIFTRELATION(IDSHIFTRELATION, IDDOCUMENT, TABLENAME, ID0, IDSHIFTTYPE, IDSHIFTRELTYPE, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT)
				VALUES (ID_SHIFTRELATION_SEQ.NEXTVAL, @IDDOC, 'ID_CORPLIMITCOLLATERALREL', @IDREL, @IDSHIFTTYPE, 12, @NOW, @MAXDATE, @U, @NOW)";
            parameters.AddLong("IDDOC", aIdDocument);
            parameters.AddLong("IDREL", aIdCollateralRel);
            parameters.AddLong("IDSHIFTTYPE", aIdShiftType);
            parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
            parameters.AddString("U", aUser);
            parameters.AddDateTime("NOW", DateTime.Now);

            aDb.ExecuteNonQuery(sql, parameters);
        }
    }
}
