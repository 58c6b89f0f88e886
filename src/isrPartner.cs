/*
 * Wraps one partner record held in a typed dataset and exposes its columns as properties whose
 * setters raise the inherited change flag when a value differs. A new instance gets a blank row
 * from createNewDsRow, and Load replaces the dataset with the row read by a joined query over the
 * partner, extension, country, legal form and bank relation tables. Save writes back inside a
 * transaction: it inserts a new partner with its extension row, or updates the extension columns
 * of an existing one. The display properties pick company or person fields from the partner type
 * and the secondary type. Static helpers search partners, read ratings, details and folders, and
 * cache reference lists in the ASP.NET cache; the folder searches add workflow step names taken
 * from a second database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using cz.belletix.ISRCorporateBase.TypedDataSets;
using System.Web;
using RB.Isor.Common.Services;

namespace cz.belletix.ISRCorporateBase
{
	public class isrPartner : isrObject
	{
		/// <summary>
		/// Dataset holding the partner row in tblIsrPartner and the addresses in
		/// tblIsrPartnerAddress. createNewDsRow and Load each assign a new instance, so rows held
		/// from an earlier dataset are no longer part of this one.
		/// </summary>
		public tdsIsrPartner DS;
		public const string POSTADDRESSCELL_STREET = "ROW1";
		public const string POSTADDRESSCELL_CITY = "ROW2";
		public const string POSTADDRESSCELL_ZIP = "ROW3";
		/// <summary>
		/// Group returned by the subject service, kept after the first lookup made by GCC_Name so
		/// that later reads do not call the service again.
		/// </summary>
		private RB.Isor.Common.Services.SubjebelleTixService.Group mGCC = null;

		/// <summary>
		/// Always reads row 0 of tblIsrPartner, so every column property depends on that row
		/// existing. If Load found no row, indexing the empty collection throws
		/// IndexOutOfRangeException instead of returning null.
		/// </summary>
		public tdsIsrPartner.tblIsrPartnerRow DR
		{
			get
			{
				return this.DS.tblIsrPartner[0];
			}
		}
		public Int64 IdPartner
		{
			get { return this.DR.IDPARTNER; }
		}
		public Int64 IdPartnerType
		{
			get { return this.DR.IDPARTNERTYPE; }
			set
			{
				// Each setter follows this pattern: the flag is ORed, so once any property has
				// changed it stays true, and assigning the current value again leaves it as it
				// was. Example: with NAME "A", setting Name to "A" keeps the flag false, and
				// setting it to "B" makes it true.
				mIsChanged = mIsChanged || value != this.DR.IDPARTNERTYPE;
				this.DR.IDPARTNERTYPE = value;
			}
		}
		public Int64 IdPartnerType2
		{
			get { return this.DR.IDPARTNERTYPE2; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDPARTNERTYPE2;
				this.DR.IDPARTNERTYPE2 = value;
			}
		}
		public string PartnerTypeCode
		{
			get { return this.DR.PARTNERTYPECODE; }			
		}
		public string PartnerTypeName
		{
			get { return this.DR.PARTNERTYPENAME; }			
		}
		public string Name
		{
			get { return this.DR.NAME; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.NAME;
				this.DR.NAME = value;
			}
		}
		public string Code
		{
			get { return this.DR.CODE; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.CODE;
				this.DR.CODE = value;
			}
		}
		public Int64 IdCountry
		{
			get { return this.DR.IDCOUNTRY; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDCOUNTRY;
				this.DR.IDCOUNTRY = value;
			}
		}
		public string CountryCode
		{
			get { return this.DR.COUNTRYCODE; }
		}
		public string CountryName
		{
			get { return this.DR.COUNTRYNAME; }			
		}
		public Int64 IdLegalForm
		{
			get { return this.DR.IDLEGALFORM; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDLEGALFORM;
				this.DR.IDLEGALFORM = value;
			}
		}
		public string LegalFormName
		{
			get { return this.DR.LEGALFORMNAME; }
		}
		public string ShortName
		{
			get { return this.DR.SHORTNAME; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.SHORTNAME;
				this.DR.SHORTNAME = value;
			}
		}
		public string TaxIdentNumber
		{
			get { return this.DR.TAXIDENTNUMBER; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.TAXIDENTNUMBER;
				this.DR.TAXIDENTNUMBER = value;
			}
		}
		public string Note
		{
			get { return this.DR.NOTE; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.NOTE;
				this.DR.NOTE = value;
			}
		}
		public string FirstName2
		{
			get { return this.DR.FIRSTNAME2; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.FIRSTNAME2;
				this.DR.FIRSTNAME2 = value;
			}
		}
		public string BeforeTitle
		{
			get { return this.DR.BEFORETITLE; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.BEFORETITLE;
				this.DR.BEFORETITLE = value;
			}
		}
		public string AfterTitle
		{
			get { return this.DR.AFTERTITLE; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.AFTERTITLE;
				this.DR.AFTERTITLE = value;
			}
		}
		public string IdentificationCardNumber
		{
			get { return this.DR.IDENTIFICATIONCARDNUMBER; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDENTIFICATIONCARDNUMBER;
				this.DR.IDENTIFICATIONCARDNUMBER = value;
			}
		}
		public string Sex
		{
			get { return this.DR.SEX; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.SEX;
				this.DR.SEX = value;
			}
		}
		public DateTime Born
		{
			get { return this.DR.BORN; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.BORN;
				this.DR.BORN = value;
			}
		}
		public bool IsSysPartner
		{
			// Only the exact string "Y" counts as true; "N", an empty string or any other value
			// gives false.
			get { return this.DR.SYSPARTNER == "Y"; }
		}
		public bool IsTestPartner
		{
			get { return this.DR.ISTESTPARTNER == "Y"; }
		}
		public Int64 IdBornCountry
		{
			get { return this.DR.IDBORNCOUNTRY; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDBORNCOUNTRY;
				this.DR.IDBORNCOUNTRY = value;
			}
		}
		public string BornCountryName
		{
			get { return this.DR.BORNCOUNTRYNAME; }
		}
		public Int64 IdUserAM
		{
			get { return this.DR.IDUSERAM; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDUSERAM;
				this.DR.IDUSERAM = value;
			}
		}
		public Int64 IdUserRM
		{
			get { return this.DR.IDUSERRM; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDUSERRM;
				this.DR.IDUSERRM = value;
			}
		}
		public Int64 IdUserCA
		{
			get { return this.DR.IDUSERCA; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDUSERCA;
				this.DR.IDUSERCA = value;
			}
		}
		public Int64 IdIndustry
		{
			get { return this.DR.IDINDUSTRY; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDINDUSTRY;
				this.DR.IDINDUSTRY = value;
			}
		}
		public Int64 IdRegion
		{
			get { return this.DR.IDREGION; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDREGION;
				this.DR.IDREGION = value;
			}
		}
		public string Surname
		{
			get { return this.DR.SURNAME; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.SURNAME;
				this.DR.SURNAME = value;
			}
		}
		public string FirstName1
		{
			get { return this.DR.FIRSTNAME1; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.FIRSTNAME1;
				this.DR.FIRSTNAME1 = value;
			}
		}
		public string IdentNumber
		{
			get { return this.DR.IDENTNUMBER; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDENTNUMBER;
				this.DR.IDENTNUMBER = value;
			}
		}
		public string IdentificationNumber
		{
			get { return this.DR.IDENTIFICATIONNUMBER; }
			set
			{
				mIsChanged = mIsChanged || value != this.DR.IDENTIFICATIONNUMBER;
				this.DR.IDENTIFICATIONNUMBER = value;
			}
		}
		/// <summary>
		/// Returns Code, the subject directory's id, and an empty string for partners of type
		/// Delicate. GCC_Name uses this value as the subject id.
		/// </summary>
		public String SubjectIdentifier
		{
			get
			{
				if (IdPartnerType != (long)IdentifierPartnerType.Delicate)
				{
					return this.Code;
				}
				else
				{
					return string.Empty;
				}
			}
		}
		/// <summary>
		/// Name is used for Corporate and Municipality partners, and for Delicate partners whose
		/// IdPartnerType2 is one of those two types. Every other combination is shown as Surname, a
		/// space, then FirstName1. Example: type Delicate with type2 Corporate returns Name.
		/// </summary>
		public String DisplayName
		{
			get
			{
				if (IdPartnerType == (long)IdentifierPartnerType.Corporate
					|| IdPartnerType == (long)IdentifierPartnerType.Municipality
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Corporate)
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Municipality)
					)
				{
					return this.Name;
				}
				else
				{
					return this.Surname + " " + this.FirstName1;
				}
			}
		}
		public String DisplayNameWithId
		{
			get
			{
				// Starts from DisplayName and then adds an identifier chosen by the same type
				// test, so the name and the identifier always come from the same branch.
				String wName = this.DisplayName;
				if (IdPartnerType == (long)IdentifierPartnerType.Corporate
					|| IdPartnerType == (long)IdentifierPartnerType.Municipality
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Corporate)
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Municipality)
					)
				{
					// Company branch: the result looks like "Name (IČ:12345678)", taken from
					// IdentNumber.
					wName += " (IČ:" + (string)this.IdentNumber + ")";
				}
				else
				{
					// Person branch: IdentificationNumber goes in the " (RČ:...)" suffix.
					wName += " (RČ:" + this.IdentificationNumber + ")";
				}
				return wName;
			}
		}
		/// <summary>
		/// Returns IdentNumber for company-like partners and IdentificationNumber for all others,
		/// using the same type test as DisplayName.
		/// </summary>
		public String DisplayIdent
		{
			get
			{
				if (IdPartnerType == (long)IdentifierPartnerType.Corporate
					|| IdPartnerType == (long)IdentifierPartnerType.Municipality
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Corporate)
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Municipality)
					)
				{
					return this.IdentNumber;
				}
				else
				{
					return this.IdentificationNumber;
				}
			}
		}
		/// <summary>
		/// Uses the same test and returns the same values as DisplayIdent; GetPartnerIdentification
		/// reads this property.
		/// </summary>
		public String DisplayIdentification
		{
			get
			{
				if (IdPartnerType == (long)IdentifierPartnerType.Corporate
					|| IdPartnerType == (long)IdentifierPartnerType.Municipality
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Corporate)
					|| (IdPartnerType == (long)IdentifierPartnerType.Delicate && IdPartnerType2 == (long)IdentifierPartnerType.Municipality)
					)
				{
					return this.IdentNumber;
				}
				else
				{
					return this.IdentificationNumber;
				}
			}
		}

		public tdsIsrPartner.tblIsrPartnerAddressDataTable DtPartnerAddress
		{
			get { return this.DS.tblIsrPartnerAddress; }

		}
		public DataTable PostAddresses
		{
			get
			{
				// Clone copies only the schema, so the result starts empty and is then filled with
				// copies of the matching rows. It is detached from DS, and edits to it do not
				// change DtPartnerAddress.
				DataTable dtm = DtPartnerAddress.Clone();
				// Address type 1 is the only type kept here; MainPostAddress uses the same filter.
				DataRow[] drCollection = DtPartnerAddress.Select("IDADDRESSTYPE IN (1)");
				foreach (DataRow dri in drCollection)
				{
					dtm.ImportRow(dri);
				}
				return dtm;
			}
		}

		public DataRow MainPostAddress
		{
			get
			{
				try
				{
					// Takes the first row with address type 1 and role 2. When none match,
					// indexing the empty array throws, and the catch turns that into null, so
					// callers must check for null.
					return this.DtPartnerAddress.Select("IDADDRESSTYPE IN (1) AND IDADDRESSROLE IN (2)")[0];
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public DataRow RegisteredAddress
		{
			get
			{
				try
				{
					// First row with address role 1, of any address type; no match gives null
					// through the catch below.
					return this.DtPartnerAddress.Select("IDADDRESSROLE IN (1)")[0];
				}
				catch (Exception)
				{
					return null;
				}
			}
		}


		public DataRow GetEmptyAddressRow
		{
			get
			{
				// NewRow returns a row with the address table's schema that is not yet in the
				// table. The caller has to add it to DtPartnerAddress.Rows before the row becomes
				// part of DS.
				return DtPartnerAddress.NewRow();
			}
		}

		public String GCC_Name
		{
			get
			{
				// The lookup runs only while mGCC is null. A service result of null therefore
				// leaves it null, and every later read calls the service again. A Delicate partner
				// sends an empty SubjectIdentifier.
				if (mGCC == null)
				{
					mGCC = RB.Isor.Common.Services.SubjebelleTix.GetSubjectMainGroup((Object)this.SubjectIdentifier, null);
				}
				if (mGCC != null)
					return mGCC.Name;
				// With no group found the property returns an empty string, never null.
				return string.Empty;

			}
		}


		// ==================================================
		#region Konstruktory =============================

		public isrPartner(DBLib aDB)
			: base(aDB)
		{
			// A new, unsaved partner gets a dataset with one blank row at once, so DR and the
			// properties work before anything is loaded. IDPARTNER in that row is what Save tests
			// to choose between insert and update.
			this.createNewDsRow();
		}
		/// <summary>
		/// No blank row is created here; DR works only if DS is filled for aID by the time
		/// properties are read. The static helpers at the end of the file read display properties
		/// straight after calling this constructor.
		/// </summary>
		public isrPartner(DBLib aDB, Int64 aID)
			: base(aDB, aID)
		{
		}

		protected override void createNewDsRow()
		{
			this.DS = new tdsIsrPartner();
			tdsIsrPartner.tblIsrPartnerRow wRowOb = this.DS.tblIsrPartner.NewtblIsrPartnerRow();
			this.DS.tblIsrPartner.AddtblIsrPartnerRow(wRowOb);
			// Runs after the row has been added, so the new row is also passed through
			// ReplaceDBNulls.
			ReplaceDBNulls(this.DS);
		}
		protected override void setMyEntity()
		{
			// Entity name given to the base class: the main partner table.
			mEntity = "RM_PARTNER";
		}
		#endregion



		// ==================================================


		public override bool Load(Int64 aID)
		{
			// The load event is raised before any data is read, so handlers still see the previous
			// dataset.
			this.CallLoadEvent(this);
			// A fresh dataset drops the previous row and any addresses. This method fills only
			// tblIsrPartner, so DtPartnerAddress is empty afterwards unless something else fills
			// it.
			this.DS = new tdsIsrPartner();
			// Single row query keyed by @ID. DECODE turns the successor id and the fusion date
			// into 'Y'/'N' flags, and the outer joins keep the partner even when the extension,
			// country or bank relation rows are missing.
			mSqlString = @"SELECT 
									P.IDPARTNER, P.IDPARTNERTYPE, PT.NAME PARTNERTYPENAME, PT.CODE PARTNERTYPECODE, P.CODE, P.NAME, P.IDCOUNTRY, C.CODE COUNTRYCODE, C.NAME COUNTRYNAME, P.IDLEGALFORM, L.NAME LEGALFORMNAME, P.SHORTNAME, P.IDENTNUMBER, P.TAXIDENTNUMBER, P.NOTE, 
									P.FIRSTNAME1, P.FIRSTNAME2, P.SURNAME, P.BEFORETITLE, P.AFTERTITLE, P.IDENTIFICATIONNUMBER, P.IDENTIFICATIONCARDNUMBER, P.SEX, P.BORN, P.SYSPARTNER, P.CREATEDBY, P.CREATEDAT, P.LASTLYEDITEDBY, P.LASTLYEDITEDAT,
									P.ISTESTPARTNER, P.IDPARTNERTYPE2, 
									PE.PHONE, PE.MOBILE, PE.FAX, PE.EMAIL, PE.BORNPLACE, PE.IDBORNCOUNTRY, PEC.NAME BORNCOUNTRYNAME, PE.IDENTCARD, PE.IDENTCARDRELEASEDBY, PE.IDENTCARDRELEASEDDATE, PE.IDENTCARDVALIDDATE, 
									PE.COURTTYPE, PE.COURTCITY, PE.COURTPORTION, PE.COURTENCLOSURE, PE.BANKOFFICE, PE.POSTALPERSONFIRSTNAME, PE.POSTALPERSONSURNAME, 
									PE.IDUSERAM, PE.IDUSERCA, PE.IDUSERRM, PE.IDINDUSTRY, PE.IDREGION,
									PR.IDPARTNERBANKRELTYPE, PRT.NAME PARTNERBANKRELNAME,
									DECODE(P.IDPARTNER_SUCCESSOR, NULL, 'N', 'Y') HASPARTNERSUCCESOR, DECODE(P.FUSION_ACCEPTEDAT, NULL, 'N', 'Y') ISPARTNEROBSOLETE
									FROM RM_PARTNER P 
										JOIN RM_PARTNERTYPE PT ON (P.IDPARTNERTYPE = PT.IDPARTNERTYPE)
										LEFT OUTER JOIN RM_COUNTRY C ON (P.IDCOUNTRY = C.IDCOUNTRY)
										LEFT OUTER JOIN RM_LEGALFORM L ON (P.IDLEGALFORM = L.IDLEGALFORM)
										LEFT OUTER JOIN RM_PARTNEREX PE ON (P.IDPARTNER = PE.IDPARTNER)
										LEFT OUTER JOIN RM_COUNTRY PEC ON (PE.IDBORNCOUNTRY = PEC.IDCOUNTRY)										
										LEFT OUTER JOIN RM_PARTNERBANKREL PR ON (PR.IDPARTNERBANKREL = (SELECT MAX(IDPARTNERBANKREL) FROM RM_PARTNERBANKREL WHERE IDPARTNER = P.IDPARTNER))
										LEFT OUTER JOIN RM_PARTNERBANKRELTYPE PRT ON (PR.IDPARTNERBANKRELTYPE = PRT.IDPARTNERBANKRELTYPE)
										WHERE P.IDPARTNER = @ID";
			ParameterCollection wParams = new ParameterCollection(this.DB);
			wParams.AddLong("ID", aID);
			this.DB.FillDataTable(DS.tblIsrPartner, mSqlString, wParams);
			// The nulls are replaced before the row count check, so the dataset is already
			// processed even when the method returns false.
			ReplaceDBNulls(this.DS);
			// The load succeeds only when exactly one row comes back. Of several bank relations
			// the newest is joined.
			if (this.DS.tblIsrPartner.Rows.Count != 1)
				return false;
			return true;
		}

		/// <summary>
		/// The true argument makes any call to this overload a compile error, so callers must use
		/// Save(aIdUser, aUser). Its body only returns 0.
		/// </summary>
		[Obsolete("Použijte metodu Save(Int64 aIdUser, string aUser)", true)]
		public override Int64 Save()
		{
			return 0;
		}

		/// <summary>
		/// Returns the partner id on success and 0 on any exception. aIdUser is not read here;
		/// aUser is written as CREATEDBY on insert. A positive IDPARTNER selects the update branch,
		/// and zero or below selects the insert branch.
		/// </summary>
		public Int64 Save(Int64 aIdUser, string aUser)
		{
			Int64 wIdPartner;
			// Commit and rollback below run only when this call returned true.
			bool wIsTr = this.DB.BeginTransaction();
			try
			{
				if (DR.IDPARTNER > 0)
				{
					// Update Partnera

					//	Kontrola existence záznamu v doplňkové tabulce
					ParameterCollection wParams = new ParameterCollection(this.DB);
					// The update branch needs an extension row to exist, so it first checks for
					// one and inserts a row holding only the partner id if none is found.
					mSqlString = "SELECT * FROM RM_PARTNEREX WHERE IDPARTNER = @ID";
					wParams.AddLong("ID", this.DR.IDPARTNER);
					DataTable wData = new DataTable();
					this.DB.FillDataTable(wData, mSqlString, wParams);
					if (wData.Rows.Count == 0)
					{
						wParams = new ParameterCollection(this.DB);
						mSqlString = "INSERT INTO RM_PARTNEREX (IDPARTNER) VALUES (@ID)";
						wParams.AddLong("ID", DR.IDPARTNER);
						this.DB.ExecuteNonQuery(mSqlString, wParams);
					}


					wParams = new ParameterCollection(this.DB);
					// The SET list is built from the positive ids alone. Example: IDUSERAM 5,
					// IDUSERCA 0, IDUSERRM 7 and the rest 0 give "SET IDUSERAM = @IDUSERAM,
					// IDUSERRM = @IDUSERRM WHERE IDPARTNER = @IDPARTNER". An id of zero or below
					// is left out, so that column keeps its stored value.
					mSqlString = "UPDATE RM_PARTNEREX SET ";
					bool wChanged = false;
					if (this.DR.IDUSERAM > 0)
					{
						mSqlString += "IDUSERAM = @IDUSERAM";
						wParams.AddLong("IDUSERAM", this.DR.IDUSERAM);
						wChanged = true;
					}
					if (this.DR.IDUSERCA > 0)
					{
						// The comma is added only after an earlier column, which is why wChanged
						// is read before it is set in each block.
						mSqlString += wChanged ? ", " : "";
						wChanged = true;
						mSqlString += "IDUSERCA = @IDUSERCA";
						wParams.AddLong("IDUSERCA", this.DR.IDUSERCA);
					}
					if (this.DR.IDUSERRM > 0)
					{
						mSqlString += wChanged ? ", " : "";
						wChanged = true;
						mSqlString += "IDUSERRM = @IDUSERRM";
						wParams.AddLong("IDUSERRM", this.DR.IDUSERRM);
					}
					if (this.DR.IDINDUSTRY > 0)
					{
						mSqlString += wChanged ? ", " : "";
						wChanged = true;
						mSqlString += "IDINDUSTRY = @IDINDUSTRY";
						wParams.AddLong("IDINDUSTRY", this.DR.IDINDUSTRY);
					}
					if (this.DR.IDREGION > 0)
					{
						mSqlString += wChanged ? ", " : "";
						wChanged = true;
						mSqlString += "IDREGION = @IDREGION";
						wParams.AddLong("IDREGION", this.DR.IDREGION);
					}
					mSqlString += " WHERE IDPARTNER = @IDPARTNER";
					wParams.AddLong("IDPARTNER", this.DR.IDPARTNER);
					// When no id is positive the statement is never run, because "SET  WHERE"
					// alone would not be valid SQL. The extension row inserted above still exists.
					if (wChanged)
						this.DB.ExecuteNonQuery(mSqlString, wParams);

				}
				else
				{
					// Insert Partnera
					ParameterCollection wParams = new ParameterCollection(this.DB);
					// Only type, code, note and the audit columns are inserted. The id comes from
					// the sequence and is returned through the output parameter @ID, and both
					// flags start as 'N'.
					mSqlString = "INSERT INTO RM_PARTNER (IDPARTNER,  IDPARTNERTYPE,  CODE, NOTE,  SYSPARTNER, CREATEDBY,  CREATEDAT, ISTESTPARTNER) VALUES (RM_PARTNER_SEQ.NEXTVAL, @IDPARTNERTYPE, @CODE, @NOTE, 'N', @U, @NOW, 'N') RETURNING IDPARTNER INTO @ID";
					wParams.AddLong("IDPARTNERTYPE", DR.IDPARTNERTYPE);
					wParams.AddString("CODE", DR.CODE);
					wParams.AddString("NOTE", DR.NOTE);
					wParams.AddString("U", aUser);
					wParams.AddDateTime("NOW", System.DateTime.Now);
					IDbDataParameter wPar = wParams.AddLong("ID", null);
					wPar.Direction = ParameterDirection.Output;

					// The affected row count is passed to ReturnCheck together with the expected
					// 1, and IDPARTNER is read from the output parameter only after that check.
					JamesBase.jmsException.ReturnCheck(this.DB.ExecuteNonQuery(mSqlString, wParams), 1, this);
					// The new id is stored in the row so that the extension insert below and the
					// return value both use it.
					this.DR.IDPARTNER = System.Convert.ToInt64(wPar.Value);
					wParams = new ParameterCollection(this.DB);
					mSqlString = "INSERT INTO RM_PARTNEREX (IDPARTNER) VALUES (@ID)";
					wParams.AddLong("ID", DR.IDPARTNER);
					// Every newly inserted partner gets a matching extension row in the same
					// transaction, which the update branch relies on.
					JamesBase.jmsException.ReturnCheck(this.DB.ExecuteNonQuery(mSqlString, wParams), 1, this);

				}

				if (wIsTr)
				{
					this.DB.CommitTransaction();
				}
				// The id is read after the commit. On the update path it is the unchanged existing
				// id.
				wIdPartner = this.DR.IDPARTNER;
			}
			catch (Exception)
			{
				if (wIsTr)
					this.DB.RollbackTransaction();
				// All exceptions end here, so a return of 0 is the only failure signal and the
				// cause is not passed on.
				return 0;
			}
			return wIdPartner;
		}


		/// <summary>
		/// Links the partner to a nest from now on and closes any link valid at this moment. Unlike
		/// Save, it rethrows after rolling back, so callers see the failure. aIdNest goes into a
		/// long parameter and is compared as text against the stored IDNEST.
		/// </summary>
		public void SavePartnerNest(Object aIdNest, string aUser)
		{
			bool wIsTr = this.DB.BeginTransaction();

			try
			{
				//	Kontrola existence partnera v navazujici tabulce					
				ParameterCollection wParams = new ParameterCollection(this.DB);
				mSqlString = "SELECT * FROM ID_NESTPARTNER WHERE IDPARTNER = @IDPARTNER AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				DataTable wData = new DataTable();
				wParams.AddLong("IDPARTNER", IdPartner);
				wParams.AddDateTime("NOW", DateTime.Now);
				this.DB.FillDataTable(wData, mSqlString, wParams);
				if (wData.Rows.Count > 0)
				{
					// The call does nothing when the only valid link already points to the same
					// nest; the transaction it opened is closed before it returns.
					if (wData.Rows.Count == 1 && wData.Rows[0]["IDNEST"].ToString().Equals(aIdNest.ToString()))
					{
						if (wIsTr)
							this.DB.CommitTransaction();
						return;
					}
					wParams = new ParameterCollection(this.DB);
					// This closes the links of the partner valid now; links that already ended keep
					// their VALIDTO.
					mSqlString = "UPDATE ID_NESTPARTNER SET VALIDTO = @BEFORESEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U WHERE IDPARTNER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
					// Current links end one second before now, and the new link starts at now, so
					// the two BETWEEN ranges do not overlap. Example: now 10:00:00 gives an old
					// VALIDTO of 09:59:59 and a new VALIDFROM of 10:00:00.
					wParams.AddDateTime("BEFORESEC", System.DateTime.Now.AddSeconds(-1));
					wParams.AddLong("ID", DR.IDPARTNER);
					wParams.AddString("U", aUser);
					wParams.AddDateTime("NOW", System.DateTime.Now);
					this.DB.ExecuteNonQuery(mSqlString, wParams);
				}
				//	Insert
				wParams = new ParameterCollection(this.DB);
				// The new link is open ended: it runs from now to Lib.sMaxDate, and CREATEDAT gets
				// the same @NOW value.
				mSqlString = "INSERT INTO ID_NESTPARTNER (IDNESTPARTNER, IDNEST, IDPARTNER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) VALUES (ID_NESTPARTNER_SEQ.NEXTVAL, @IDNEST, @IDPARTNER, @NOW, @MAXDATE, @U, @NOW)";
				wParams.AddLong("IDNEST", aIdNest);
				wParams.AddLong("IDPARTNER", DR.IDPARTNER);
				wParams.AddDateTime("MAXDATE", Lib.sMaxDate);
				wParams.AddString("U", aUser);
				wParams.AddDateTime("NOW", System.DateTime.Now);
				this.DB.ExecuteNonQuery(mSqlString, wParams);

				if (wIsTr)
				{
					this.DB.CommitTransaction();
				}
			}
			catch (Exception)
			{
				if (wIsTr)
					this.DB.RollbackTransaction();
				throw;
			}
		}

		/// <summary>
		/// Clears the preferred flag on every row of this partner and contact type, then sets it on
		/// the rows valid now whose SD_CONTACTTYPE equals aContactCode. If no row matches the
		/// second update, the partner is left without a preferred contact of that type.
		/// </summary>
		public void SavePrefferedContact(int aContactType, string aContactCode, string aUser)
		{
			string wSqlClear = @"UPDATE RM_PARTNERCONTACT SET PREFFERED_ISOR = 'N', LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U WHERE IDPARTNER = @IDP AND IDPARTNERCONTACTTYPE = @IDCT AND PREFFERED_ISOR = 'Y'";
			string wSql = @"UPDATE RM_PARTNERCONTACT SET PREFFERED_ISOR = 'Y', LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U WHERE IDPARTNER = @IDP AND IDPARTNERCONTACTTYPE = @IDCT AND SD_CONTACTTYPE = @SDT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection wParams = new ParameterCollection(this.DB);
			wParams.AddLong("IDP", IdPartner);
			wParams.AddLong("IDCT", aContactType);
			wParams.AddString("U", aUser);
			wParams.AddDateTime("NOW", System.DateTime.Now);
			// The clear has to run first, or the flag it just set would be reset by the broader
			// update.
			this.DB.ExecuteNonQuery(wSqlClear, wParams);

			wParams = new ParameterCollection(this.DB);
			wParams.AddLong("IDP", IdPartner);
			wParams.AddLong("IDCT", aContactType);
			wParams.AddString("SDT", aContactCode);
			wParams.AddString("U", aUser);
			wParams.AddDateTime("NOW", System.DateTime.Now);
			this.DB.ExecuteNonQuery(wSql, wParams);
			this.DB.CommitTransaction();
		}

		/// <summary>
		/// Reads the nest linked to the partner at this moment. With no link it returns an empty
		/// string and sets aIdNest to 0; with several it takes the first row returned.
		/// </summary>
		public string GetNestName(out Int64 aIdNest)
		{
			ParameterCollection wParams = new ParameterCollection(this.DB);
			DataTable wData = new DataTable();
			string wSql = @"SELECT N.NAME, N.IDNEST FROM ID_NEST N JOIN ID_NESTPARTNER NP ON (NP.IDNEST = N.IDNEST) WHERE NP.IDPARTNER = @IDPARTNER AND @NOW BETWEEN NP.VALIDFROM AND NP.VALIDTO";
			wParams.AddLong("IDPARTNER", IdPartner);
			wParams.AddDateTime("NOW", System.DateTime.Now);
			this.DB.FillDataTable(wData, wSql, wParams);
			// aIdNest is assigned before the early return, as an out parameter must be on every
			// path.
			aIdNest = 0;
			if (wData.Rows.Count == 0)
				return string.Empty;
			aIdNest = Convert.ToInt64(wData.Rows[0]["IDNEST"]);
			return wData.Rows[0]["NAME"].ToString();
		}

		/// <summary>
		/// An empty name gives an empty table without columns. Any exception is swallowed, so the
		/// result may hold only the person rows, or nothing, without the caller knowing.
		/// </summary>
		public static DataTable findPartnersByName(DBLib DB, string name)
		{
			DataTable result = new DataTable();
			try
			{
				if (name != "")
				{
					// The person query aliases IDENTIFICATIONNUMBER as IDENTNUMBER and builds NAME
					// from surname and first name, so its columns match the company query below
					// when the two are merged.
					string mSqlString = @"SELECT IDPARTNER, (SURNAME || ' ') || FIRSTNAME1 AS NAME, IDENTIFICATIONNUMBER as IDENTNUMBER FROM RM_PARTNER ";
					// The partner type filter applies to the surname and the first-name match alike.
					mSqlString += "WHERE (LOWER(SURNAME)LIKE LOWER('%' || @name || '%') OR LOWER(FIRSTNAME1) LIKE  LOWER('%' || @name || '%')) " +
						"AND(" +
						"	 IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'FO') " +
						"    OR IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'FOP') " +
						" )";

					ParameterCollection mParams = new ParameterCollection(DB);
					mParams.AddString("name", name);
					DB.FillDataTable(result, mSqlString, mParams);

					mSqlString = @"SELECT IDPARTNER, NAME, IDENTNUMBER FROM RM_PARTNER ";
					// Companies of type code PO are matched on NAME alone, case-insensitively and
					// anywhere in the text.
					mSqlString += "WHERE LOWER(NAME) LIKE LOWER('%' || @name || '%') AND IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'PO')";

					mParams = new ParameterCollection(DB);
					mParams.AddString("name", name);
					DataTable poTable = new DataTable();
					DB.FillDataTable(poTable, mSqlString, mParams);
					// Merge appends the company rows to the person rows; the result has the same
					// three columns either way.
					result.Merge(poTable);
				}
			}
			catch (Exception)
			{

			}
			return result;
		}


		/// <summary>
		/// Same shape as findPartnersByName but with exact matches: persons by IDENTIFICATIONNUMBER
		/// and companies by IDENTNUMBER. The leading zeros are compared as given here, unlike
		/// FindPartnerByIdentNumber.
		/// </summary>
		public static DataTable FindPartnersByIdent(DBLib DB, string ident)
		{
			DataTable dtOut = new DataTable();
			try
			{
				if (ident != "")
				{
					string mSqlString = @"SELECT IDPARTNER, (SURNAME || ' ') || FIRSTNAME1 AS NAME, IDENTIFICATIONNUMBER as IDENTNUMBER FROM RM_PARTNER ";
					mSqlString += "WHERE IDENTIFICATIONNUMBER = @ident " +
						"AND(" +
						"	 IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'FO') " +
						"    OR IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'FOP') " +
						" )";

					ParameterCollection mParams = new ParameterCollection(DB);
					mParams.AddString("ident", ident);

					DB.FillDataTable(dtOut, mSqlString, mParams);

					mSqlString = @"SELECT IDPARTNER, NAME, IDENTNUMBER FROM RM_PARTNER ";
					mSqlString += "WHERE IDENTNUMBER = @ident AND IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'PO')";

					mParams = new ParameterCollection(DB);
					mParams.AddString("ident", ident);
					DataTable poTable = new DataTable();
					DB.FillDataTable(poTable, mSqlString, mParams);
					dtOut.Merge(poTable);
				}
			}
			catch (Exception)
			{

			}
			return dtOut;
		}
		/// <summary>
		/// Returns true when either the person query or the company query finds a row for
		/// partnerID. A database error also returns false, so false does not prove that no partner
		/// exists.
		/// </summary>
		public static bool CheckPartnerInISR(string partnerID, DBLib DB)
		{
			try
			{
				DataTable dtOut = new DataTable();

				string mSqlString = @"SELECT IDPARTNER FROM RM_PARTNER ";
				mSqlString += "WHERE IDENTIFICATIONNUMBER = @ident " +
					"AND(" +
					"	 IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'FO') " +
					"    OR IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'FOP') " +
					" )";

				ParameterCollection mParams = new ParameterCollection(DB);
				mParams.AddString("ident", partnerID);

				DB.FillDataTable(dtOut, mSqlString, mParams);

				mSqlString = @"SELECT IDPARTNER, NAME, IDENTNUMBER FROM RM_PARTNER ";
				mSqlString += "WHERE IDENTNUMBER = @ident AND IDPARTNERTYPE = (SELECT IDPARTNERTYPE FROM RM_PARTNERTYPE WHERE CODE = 'PO')";

				mParams = new ParameterCollection(DB);
				mParams.AddString("ident", partnerID);
				DataTable poTable = new DataTable();
				DB.FillDataTable(poTable, mSqlString, mParams);
				dtOut.Merge(poTable);

				if (dtOut.Rows.Count > 0)
					return true;
				else
					return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// One row per partner with its current nest, users, industry and region. aLanguage "CZ"
		/// selects the NAME column of the list tables; any other value selects NAMEENG.
		/// </summary>
		public static DataTable PartnerReport(DBLib aDB, string aLanguage)
		{
			ParameterCollection mParamsSelect = new ParameterCollection(aDB);
			DataTable dtOut = new DataTable();
			// PARTNERNAME and PARTNERIDENT are chosen by the numeric partner type: types 1 and 3
			// use the company fields, type 2 the person fields, and others get an empty string.
			// GCC is returned as NULL and filled in below.
			string mSqlSelect = @"SELECT   p.idpartner, p.code IDSD,
								decode(p.idpartnertype, 1, rtrim(p.name, ' '),3, rtrim(p.name, ' '), 2,  rtrim(p.surname || ' ' || p.firstname1 || ' ' || p.firstname2, ' '), '') AS PARTNERNAME, 
								decode(p.idpartnertype, 1, p.identnumber, 3, p.identnumber, 2, p.identificationnumber, '') AS PARTNERIDENT, NULL AS GCC,n.name AS NEST, 
								(rm.surname || ' ' || rm.firstname) AS USERRM,(ca.surname || ' ' || ca.firstname) AS USERCA, 
								(am.surname || ' ' ||am.firstname) AS USERAM, n.idindustry, n.idregion, li." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" AS INDUSTRY, lr." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" AS REGION 
								 FROM rm_partner p 
								 LEFT OUTER JOIN id_nestpartner np ON(np.idpartner = p.idpartner AND @NOW BETWEEN np.validfrom AND np.validto) 
								 LEFT OUTER JOIN id_nest  n ON (n.idnest = np.idnest) 
								 LEFT OUTER JOIN rm_partnerex x ON(x.idpartner = p.idpartner) 
								 LEFT OUTER JOIN rm_user rm ON(rm.iduser = x.iduserrm) 
								 LEFT OUTER JOIN rm_user ca ON(ca.iduser = x.iduserca) 
								 LEFT OUTER JOIN rm_user am ON(am.iduser = x.iduseram) 
								 LEFT OUTER JOIN rm_list li ON (li.idlist = n.idindustry) 
								 LEFT OUTER JOIN rm_list lr ON(lr.idlist = n.idregion) 
								ORDER BY PARTNERNAME ";
			mParamsSelect.AddDateTime("NOW", DateTime.Now);

			aDB.FillDataTable(dtOut, mSqlSelect, mParamsSelect);
			// The subject service is called once per row that has a non-empty code, so the cost
			// grows with the number of partners. Rows whose group is not found keep GCC as DBNull.
			foreach (DataRow wItem in dtOut.Rows)
			{
				if (wItem["IDSD"] != DBNull.Value && !string.IsNullOrEmpty(wItem["IDSD"].ToString()))
				{
					RB.Isor.Common.Services.SubjebelleTixService.Group wGroup = RB.Isor.Common.Services.SubjebelleTix.GetSubjectMainGroup(wItem["IDSD"], null);
					if (wGroup != null)
						wItem["GCC"] = wGroup.Name;
				}
			}

			return dtOut;
		}

		/// <summary>
		/// The DECODE mirrors DisplayName in SQL: types 1 and 3 use NAME, type 4 falls back to
		/// IDPARTNERTYPE2 for the same choice, and everything else uses surname and first name. A
		/// missing partner or an error gives an empty string.
		/// </summary>
		public static string GetPartnerName(DBLib aDb, object aIdPartner)
		{
			try
			{
				ParameterCollection wParams = new ParameterCollection(aDb);
				DataTable wData = new DataTable();
				string wSql = @"SELECT DECODE(IDPARTNERTYPE, 1, NAME, 3, NAME, 4, DECODE(IDPARTNERTYPE2, 1, NAME, 3, NAME, SURNAME || ' ' || FIRSTNAME1), SURNAME || ' ' || FIRSTNAME1) PARTNERNAME FROM RM_PARTNER WHERE IDPARTNER = @IDP";
				wParams.AddLong("IDP", aIdPartner);
				aDb.FillDataTable(wData, wSql, wParams);
				if (wData.Rows.Count == 0)
				{
					return string.Empty;
				}
				return wData.Rows[0]["PARTNERNAME"].ToString();
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads rating values from rating folders that are not cancelled and whose RATINGISVALID
		/// flag is 'Y'. The document is chosen by the package function for code 'RARI/001'. TRUNC
		/// cuts WCV to two decimals without rounding, so 1.239 becomes 1.23. The segment is joined
		/// by name, and an unmatched name leaves the segment columns null.
		/// </summary>
		public static DataTable GetPartnerValidRatingRI(DBLib aDb, Int64 aIdPartner)
		{
			ParameterCollection wParams = new ParameterCollection(aDb);
			DataTable wData = new DataTable();
			string wSql = @"SELECT RS.IDRATINGSEGMENT, DIEX.IDRATINGCUST, TRUNC(DIEX.RATINGREV_WCV, 2) AS WCV, DIEX.RATINGREV_MISURS URS, 
									DIEX.RATINGREV_IDCRS IDCRS, DIEX.RATINGREV_IDCNB IDCNB, DIEX.IDMONITORINGFREQ, RS.NAME SEGMENTNAME, D.IDDOCUMENT 
									FROM RM_PARTNERFOLDER PF 
									JOIN RM_FOLDER F ON (F.IDFOLDER = PF.IDFOLDER) 
									JOIN RM_FOLDEREX FEX ON (FEX.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERTYPE FT ON (FT.IDFOLDERTYPE = F.IDFOLDERTYPE) 
									JOIN RM_FOLDERSTATETYPE FS ON (FS.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
									JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = RM_Folder_pkg.GetFolderValidIdDocByTypeCode(F.IdFolder, 'RARI/001')) 
									JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENT = D.IDDOCUMENT) 
									JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM) 
									LEFT JOIN rm_RATINGSEGMENT RS ON (RS.NAME = DIEX.CORPSME) 
									WHERE PF.IDPARTNER = @IDP 
									AND FT.CODE = 'RATINGFILE' 
									AND FS.CODE <> 'CANCELED' AND FEX.RATINGISVALID = 'Y'";
			wParams.AddLong("IDP", aIdPartner);
			aDb.FillDataTable(wData, wSql, wParams);
			return wData;
		}

		/// <summary>
		/// Returns the rating names for folders valid on aFrom whose CORPSME equals aType. The
		/// newest document item comes first, so row 0 is the latest rating.
		/// </summary>
		public static DataTable GetPartnerRating(DBLib aDb, Int64 aIdPartner, string aType, DateTime aFrom)
		{
			ParameterCollection wParams = new ParameterCollection(aDb);
			DataTable wData = new DataTable();
			string wSql = @"SELECT RW.NAME
								FROM RM_PARTNERFOLDER PF 
								JOIN RM_FOLDER F ON (F.IDFOLDER = PF.IDFOLDER) 
								JOIN RM_FOLDEREX FEX ON (FEX.IDFOLDER = F.IDFOLDER) 
								JOIN RM_FOLDERTYPE FT ON (FT.IDFOLDERTYPE = F.IDFOLDERTYPE) 
								JOIN RM_FOLDERSTATETYPE FS ON (FS.IDFOLDERSTATETYPE = F.IDFOLDERSTATETYPE) 
								JOIN RM_DOCUMENT D ON (D.IDDOCUMENT = RM_Folder_pkg.GetFolderValidIdDocByTypeCode(F.IdFolder, 'RARI/001')) 
								JOIN RM_DOCUMENTITEM DI ON (DI.IDDOCUMENT = D.IDDOCUMENT) 
								JOIN RM_DOCUMENTITEMEX DIEX ON (DIEX.IDDOCUMENTITEM = DI.IDDOCUMENTITEM)
								JOIN RM_RATINGWORLD RW ON DIEX.IDRATINGCUST = RW.IDRATINGWORLD
								WHERE PF.IDPARTNER = @IDP 
								AND FT.CODE = 'RATINGFILE' AND DIEX.CORPSME = @TYPE
								AND FS.CODE <> 'CANCELED' AND @DAT BETWEEN FEX.VALIDFROM AND FEX.VALIDTO
								order by di.createdat desc";
			wParams.AddLong("IDP", aIdPartner);
			wParams.AddString("TYPE", aType);
			wParams.AddDateTime("DAT", aFrom);
			aDb.FillDataTable(wData, wSql, wParams);
			return wData;
		}

		/// <summary>
		/// Returns the first detail row valid now, or null when none is valid; the row stays
		/// attached to a local table.
		/// </summary>
		public static DataRow GetPartnerDetail(DBLib aDb, Int64 aIdPartner)
		{
			ParameterCollection wParams = new ParameterCollection(aDb);
			DataTable wData = new DataTable();
			string wSql = @"SELECT * 
								  FROM RM_PARTNERDETAIL 
								  WHERE IDPARTNER = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			wParams.AddLong("IDP", aIdPartner);
			wParams.AddDateTime("NOW", System.DateTime.Now);
			aDb.FillDataTable(wData, wSql, wParams);
			if (wData.Rows.Count > 0)
				return wData.Rows[0];
			return null;
		}

		public static DataTable GetPartnerTypes(DBLib aDB)
		{
			// HttpContext.Current must be set, so this works only inside a web request. The cached
			// table is shared by every caller for up to 30 minutes (absolute expiry), so callers
			// should not modify it.
			DataTable wData = (DataTable)HttpContext.Current.Cache.Get("Cache_PartnerType");
			if (wData == null)
			{
				ParameterCollection wParams = new ParameterCollection(aDB);
				wData = new DataTable();
				string wSql = "SELECT * FROM RM_PARTNERTYPE WHERE @NOW BETWEEN VALIDFROM AND VALIDTO";
				wParams.AddDateTime("NOW", System.DateTime.Now);
				aDB.FillDataTable(wData, wSql, wParams);
				// If another request cached the key in the meantime, Cache.Add keeps the existing
				// entry and this request returns its own copy.
				HttpContext.Current.Cache.Add("Cache_PartnerType", wData, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}
			return wData;
		}

		public static DataTable GetLegalForms(DBLib aDB, Int64 aIdPartnerType)
		{
			// One cache entry per partner type, for example "Cache_LegalForm_3", with the same 30
			// minute absolute expiry as the partner types.
			DataTable wData = (DataTable)HttpContext.Current.Cache.Get("Cache_LegalForm_" + aIdPartnerType.ToString());
			if (wData == null)
			{
				ParameterCollection wParams = new ParameterCollection(aDB);
				wData = new DataTable();
				string wSql = "SELECT * FROM RM_LEGALFORM WHERE IDPARTNERTYPE = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				wParams.AddLong("ID", aIdPartnerType);
				wParams.AddDateTime("NOW", System.DateTime.Now);
				aDB.FillDataTable(wData, wSql, wParams);
				HttpContext.Current.Cache.Add("Cache_LegalForm_" + aIdPartnerType.ToString(), wData, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}
			return wData;
		}

		/// <summary>
		/// Keeps only the comma-separated parts that parse as Int64. Example: " 12, x,7 ,-3"
		/// becomes "12,7,-3". Null or empty input is returned unchanged, and input with no valid
		/// part becomes "". The search methods below paste the result straight into IN lists.
		/// </summary>
		private static string ToIdList(string aIds)
		{
			if (string.IsNullOrEmpty(aIds))
				return aIds;
			List<string> wIds = new List<string>();
			foreach (string wItem in aIds.Split(','))
			{
				long wId;
				if (Int64.TryParse(wItem.Trim(), out wId))
					wIds.Add(wId.ToString());
			}
			return string.Join(",", wIds.ToArray());
		}


		public static DataTable SearchPartnerFolders(DBLib aDb, DBLib aWfDb, string aIdPartners)
		{
			aIdPartners = ToIdList(aIdPartners);
			DataTable wFolders = new DataTable();
			// The first half of the union lists non-cancelled folders, other than type 101, where
			// a partner is MAINBORROWER. The second half lists type 101 folders reached through
			// group membership marked FINANCED, named after the folder's newest group. UNION also
			// removes duplicate rows.
			string wSqlString = @"SELECT AUX.* FROM (
									SELECT F.IDFOLDER, 
									F.IDFOLDERTYPE, 
									F.CODE, 
									F.NAME, 
									F.CREATEDAT, 
									A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
									FS.NAME STATENAME, 
									O.SURNAME || ' ' || O.FIRSTNAME OWNERNAME, 
									S.NAME STEPNAME, 
									P.IDPARTNER, 
									DECODE(P.IDPARTNERTYPE, 1, P.NAME, 4, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME 
									FROM RM_PARTNER P 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDPARTNER = P.IDPARTNER) 
									JOIN RM_PARTNERFOLDERTYPE PFT ON (PF.IDPARTNERFOLDERTYPE = PFT.IDPARTNERFOLDERTYPE) 
									JOIN RM_FOLDER F ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FS ON (F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE) 
									LEFT OUTER JOIN RM_FOLDERUSER FA ON (F.IDFOLDER = FA.IDFOLDER AND FA.IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO) 
									LEFT OUTER JOIN RM_USER A ON (FA.IDUSER = A.IDUSER) 
									LEFT OUTER JOIN RM_FOLDERUSER FO ON (F.IDFOLDER = FO.IDFOLDER AND FO.IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN FO.VALIDFROM AND FO.VALIDTO) 
									LEFT OUTER JOIN RM_USER O ON (FO.IDUSER = O.IDUSER) 
									LEFT OUTER JOIN RM_STEP S ON (S.IDSTEP = RM_Folder_pkg.GetFolderCurrentStepId(F.IDFOLDER, @NOW)) 
									WHERE P.IDPARTNER IN (" + aIdPartners + @") 
									AND PFT.CODE = 'MAINBORROWER' AND FS.CODE <> 'CANCELED' AND F.IDFOLDERTYPE <> 101 
									AND @NOW BETWEEN PFT.VALIDFROM AND PFT.VALIDTO 
									UNION 
									SELECT DISTINCT F.IDFOLDER, 
									F.IDFOLDERTYPE, 
									F.CODE, 
									F.NAME, 
									F.CREATEDAT, 
									A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
									FS.NAME STATENAME, 
									O.SURNAME || ' ' || O.FIRSTNAME OWNERNAME, 
									NULL STEPNAME, 
									P.IDPARTNER,
									(SELECT GROUPNAME FROM ID_LMGROUP WHERE IDFOLDER = F.IDFOLDER AND IDLMGROUP = (SELECT MAX(IDLMGROUP) FROM ID_LMGROUP WHERE IDFOLDER = F.IDFOLDER)) PARTNERNAME 
									FROM RM_PARTNER P 
									JOIN ID_LMGROUPMEMBER GM ON (GM.IDPARTNER = P.IDPARTNER) 
									JOIN ID_LMGROUP G ON (G.IDLMGROUP = GM.IDLMGROUP) 
									JOIN RM_FOLDER F ON (G.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FS ON (F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE) 
									LEFT OUTER JOIN RM_FOLDERUSER FA ON (F.IDFOLDER = FA.IDFOLDER AND FA.IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO) 
									LEFT OUTER JOIN RM_USER A ON (FA.IDUSER = A.IDUSER) 
									LEFT OUTER JOIN RM_FOLDERUSER FO ON (F.IDFOLDER = FO.IDFOLDER AND FO.IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN FO.VALIDFROM AND FO.VALIDTO) 
									LEFT OUTER JOIN RM_USER O ON (FO.IDUSER = O.IDUSER) 
									WHERE P.IDPARTNER IN (" + aIdPartners + @") 
									AND FS.CODE <> 'CANCELED' AND F.IDFOLDERTYPE = 101 AND GM.FINANCED = 'Y') AUX 
									ORDER BY AUX.CREATEDAT";
			ParameterCollection wParams = new ParameterCollection(aDb);
			wParams.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(wFolders, wSqlString, wParams);
			// Folder types above 99 take their step name from the workflow database, which
			// overwrites STEPNAME; the step is replaced only when an active step id above 0 is
			// found.
			foreach (DataRow wRow in wFolders.Rows)
			{
				if (Convert.ToInt32(wRow["IDFOLDERTYPE"]) > 99)
				{
					long wIdWfStep = isrFolder.GetFolderActiveStep(aDb, aWfDb, Convert.ToInt64(wRow["IDFOLDER"]));
					if (wIdWfStep > 0)
					{
						cz.belletix.workflow.workflowbase.wfStep wfStep = new workflow.workflowbase.wfStep(aWfDb, wIdWfStep);
						wRow["STEPNAME"] = wfStep.Name;
					}
				}
			}
			return wFolders;
		}

		/// <summary>
		/// Like SearchPartnerFolders but limited to folder types 1 and 101. It adds STATECODE and
		/// IDOWNER, has no IDPARTNER column, and skips the workflow step lookup when aWfDb is null.
		/// </summary>
		public static DataTable SearchPartnerEssFolders(DBLib aDb, DBLib aWfDb, string aIdPartners)
		{
			aIdPartners = ToIdList(aIdPartners);
			DataTable wFolders = new DataTable();
			string wSqlString = @"SELECT AUX.* FROM (
									SELECT DISTINCT F.IDFOLDER, 
									F.IDFOLDERTYPE, 
									F.CODE, 
									F.NAME, 
									F.CREATEDAT, 
									A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
									FS.NAME STATENAME, 
									FS.CODE STATECODE, 
									O.SURNAME || ' ' || O.FIRSTNAME OWNERNAME, 
									O.IDUSER IDOWNER,
									S.NAME STEPNAME, 
									DECODE(P.IDPARTNERTYPE, 1, P.NAME, 4, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME 
									FROM RM_PARTNER P 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDPARTNER = P.IDPARTNER) 
									JOIN RM_PARTNERFOLDERTYPE PFT ON (PF.IDPARTNERFOLDERTYPE = PFT.IDPARTNERFOLDERTYPE) 
									JOIN RM_FOLDER F ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FS ON (F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE) 
									LEFT OUTER JOIN RM_FOLDERUSER FA ON (F.IDFOLDER = FA.IDFOLDER AND FA.IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO) 
									LEFT OUTER JOIN RM_USER A ON (FA.IDUSER = A.IDUSER) 
									LEFT OUTER JOIN RM_FOLDERUSER FO ON (F.IDFOLDER = FO.IDFOLDER AND FO.IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN FO.VALIDFROM AND FO.VALIDTO) 
									LEFT OUTER JOIN RM_USER O ON (FO.IDUSER = O.IDUSER) 
									LEFT OUTER JOIN RM_STEP S ON (S.IDSTEP = RM_Folder_pkg.GetFolderCurrentStepId(F.IDFOLDER, @NOW)) 
									WHERE P.IDPARTNER IN (" + aIdPartners + @") 
									AND PFT.CODE = 'MAINBORROWER' AND FS.CODE <> 'CANCELED' AND F.IDFOLDERTYPE = 1
									AND @NOW BETWEEN PFT.VALIDFROM AND PFT.VALIDTO 
									UNION 
									SELECT DISTINCT F.IDFOLDER,
									F.IDFOLDERTYPE,
									F.CODE,
									F.NAME,
									F.CREATEDAT,
									A.SURNAME || ' ' || A.FIRSTNAME AUTHOR,
									FS.NAME STATENAME,
									FS.CODE STATECODE,
									O.SURNAME || ' ' || O.FIRSTNAME OWNERNAME,
									O.IDUSER IDOWNER,
									NULL STEPNAME,
									(SELECT GROUPNAME FROM ID_LMGROUP WHERE IDLMGROUP = (SELECT MAX(G2.IDLMGROUP) FROM ID_LMGROUP G2 WHERE G2.IDFOLDER = F.IDFOLDER)) As PARTNERNAME
									FROM RM_PARTNER P
									JOIN ID_LMGROUPMEMBER GM ON GM.IDPARTNER = P.IDPARTNER
									JOIN ID_LMGROUP G ON G.IDLMGROUP = GM.IDLMGROUP
									JOIN RM_FOLDER F ON G.IDFOLDER = F.IDFOLDER
									JOIN RM_FOLDERSTATETYPE FS ON F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE
									LEFT OUTER JOIN RM_FOLDERUSER FA ON (F.IDFOLDER = FA.IDFOLDER AND FA.IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO)
									LEFT OUTER JOIN RM_USER A ON FA.IDUSER = A.IDUSER
									LEFT OUTER JOIN RM_FOLDERUSER FO ON (F.IDFOLDER = FO.IDFOLDER AND FO.IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN FO.VALIDFROM AND FO.VALIDTO)
									LEFT OUTER JOIN RM_USER O ON FO.IDUSER = O.IDUSER
									WHERE P.IDPARTNER IN (" + aIdPartners + @")
									AND FS.CODE <> 'CANCELED' AND F.IDFOLDERTYPE = 101 AND GM.FINANCED = 'Y') AUX
									ORDER BY AUX.CREATEDAT";
			ParameterCollection wParams = new ParameterCollection(aDb);
			wParams.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(wFolders, wSqlString, wParams);
			if (aWfDb != null)
			{
				foreach (DataRow wRow in wFolders.Rows)
				{
					if (Convert.ToInt32(wRow["IDFOLDERTYPE"]) > 99)
					{
						long wIdWfStep = isrFolder.GetFolderActiveStep(aDb, aWfDb, Convert.ToInt64(wRow["IDFOLDER"]));
						if (wIdWfStep > 0)
						{
							cz.belletix.workflow.workflowbase.wfStep wfStep = new workflow.workflowbase.wfStep(aWfDb, wIdWfStep);
							wRow["STEPNAME"] = wfStep.Name;
						}
					}
				}
			}
			return wFolders;
		}

		public static DataTable SearchPartnerEssFoldersWoEnvelope(DBLib aDb, DBLib aWfDb, string aIdPartners, string aIdFolders)
		{
			aIdPartners = ToIdList(aIdPartners);
			aIdFolders = ToIdList(aIdFolders);
			DataTable wFolders = new DataTable();
			// Only folders of type 102 in state INPROCESS are returned. Their ANALYSISPROCESS
			// value must be 'CORPORATE', and they must not be in any envelope valid now. Both the
			// MAINBORROWER and the financed group member routes are used.
			string wSqlString = @"SELECT AUX.* FROM (
									SELECT DISTINCT F.IDFOLDER, F.IDFOLDERTYPE, F.CODE, F.NAME, F.CREATEDAT, 
									A.SURNAME || ' ' || A.FIRSTNAME AUTHOR, 
									FS.NAME STATENAME, FS.CODE STATECODE, 
									O.SURNAME || ' ' || O.FIRSTNAME OWNERNAME, O.IDUSER IDOWNER,
									S.NAME STEPNAME, 
									DECODE(P.IDPARTNERTYPE, 1, P.NAME, 4, P.NAME, P.SURNAME || ' ' || P.FIRSTNAME1) PARTNERNAME 
									FROM RM_PARTNER P 
									JOIN RM_PARTNERFOLDER PF ON (PF.IDPARTNER = P.IDPARTNER) 
									JOIN RM_PARTNERFOLDERTYPE PFT ON (PF.IDPARTNERFOLDERTYPE = PFT.IDPARTNERFOLDERTYPE) 
									JOIN RM_FOLDER F ON (PF.IDFOLDER = F.IDFOLDER) 
									JOIN RM_FOLDERSTATETYPE FS ON (F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE) 
									JOIN ID_VALUE IDVA ON (IDVA.IDFOLDER = F.IDFOLDER AND IDVA.IDPROPERTY = (SELECT IDPP.IDPROPERTY FROM ID_PROPERTY IDPP WHERE CODE = 'ANALYSISPROCESS'))
									LEFT OUTER JOIN RM_FOLDERUSER FA ON (F.IDFOLDER = FA.IDFOLDER AND FA.IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO) 
									LEFT OUTER JOIN RM_USER A ON (FA.IDUSER = A.IDUSER) 
									LEFT OUTER JOIN RM_FOLDERUSER FO ON (F.IDFOLDER = FO.IDFOLDER AND FO.IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN FO.VALIDFROM AND FO.VALIDTO) 
									LEFT OUTER JOIN RM_USER O ON (FO.IDUSER = O.IDUSER) 
									LEFT OUTER JOIN RM_STEP S ON (S.IDSTEP = RM_Folder_pkg.GetFolderCurrentStepId(F.IDFOLDER, @NOW)) 
									WHERE P.IDPARTNER IN (" + aIdPartners + @") 
										AND PFT.CODE = 'MAINBORROWER' AND @NOW BETWEEN PFT.VALIDFROM AND PFT.VALIDTO 
										AND FS.CODE = 'INPROCESS' 
										AND F.IDFOLDERTYPE = 102
										AND F.IDFOLDER NOT IN (SELECT FIE.IDFOLDER FROM RM_FOLDERINENVELOPE FIE WHERE @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO)
										AND IDVA.STRINGVALUE = 'CORPORATE'
									UNION 
									SELECT DISTINCT F.IDFOLDER, F.IDFOLDERTYPE, F.CODE, F.NAME, F.CREATEDAT,
									A.SURNAME || ' ' || A.FIRSTNAME AUTHOR,
									FS.NAME STATENAME, FS.CODE STATECODE,
									O.SURNAME || ' ' || O.FIRSTNAME OWNERNAME, O.IDUSER IDOWNER,
									NULL STEPNAME,
									(SELECT GROUPNAME FROM ID_LMGROUP WHERE IDLMGROUP = (SELECT MAX(G2.IDLMGROUP) FROM ID_LMGROUP G2 WHERE G2.IDFOLDER = F.IDFOLDER)) PARTNERNAME
									FROM RM_PARTNER P
									JOIN ID_LMGROUPMEMBER GM ON (GM.IDPARTNER = P.IDPARTNER)
									JOIN ID_LMGROUP G ON (G.IDLMGROUP = GM.IDLMGROUP)
									JOIN RM_FOLDER F ON (G.IDFOLDER = F.IDFOLDER)
									JOIN RM_FOLDERSTATETYPE FS ON (F.IDFOLDERSTATETYPE = FS.IDFOLDERSTATETYPE)
									JOIN ID_VALUE IDVA ON (IDVA.IDFOLDER = F.IDFOLDER AND IDVA.IDPROPERTY = (SELECT IDPP.IDPROPERTY FROM ID_PROPERTY IDPP WHERE CODE = 'ANALYSISPROCESS'))
									LEFT OUTER JOIN RM_FOLDERUSER FA ON (F.IDFOLDER = FA.IDFOLDER AND FA.IDFOLDERUSERTYPE = 1 AND @NOW BETWEEN FA.VALIDFROM AND FA.VALIDTO)
									LEFT OUTER JOIN RM_USER A ON (FA.IDUSER = A.IDUSER)
									LEFT OUTER JOIN RM_FOLDERUSER FO ON (F.IDFOLDER = FO.IDFOLDER AND FO.IDFOLDERUSERTYPE = 2 AND @NOW BETWEEN FO.VALIDFROM AND FO.VALIDTO)
									LEFT OUTER JOIN RM_USER O ON (FO.IDUSER = O.IDUSER)
									WHERE P.IDPARTNER IN (" + aIdPartners + @")
										AND FS.CODE = 'INPROCESS' 
										AND F.IDFOLDERTYPE = 102 
										AND GM.FINANCED = 'Y' 
										AND F.IDFOLDER NOT IN (SELECT FIE.IDFOLDER FROM RM_FOLDERINENVELOPE FIE WHERE @NOW BETWEEN FIE.VALIDFROM AND FIE.VALIDTO) 
										AND IDVA.STRINGVALUE = 'CORPORATE'
								) AUX ";
			// Folders listed in aIdFolders are excluded after the union. A list that ToIdList
			// reduces to empty adds no filter.
			if (!string.IsNullOrEmpty(aIdFolders))
			{
				wSqlString += @" WHERE AUX.IDFOLDER NOT IN (" + aIdFolders + ")";
			}
			wSqlString += " ORDER BY AUX.CREATEDAT";
			ParameterCollection wParams = new ParameterCollection(aDb);
			wParams.AddDateTime("NOW", DateTime.Now);
			aDb.FillDataTable(wFolders, wSqlString, wParams);
			if (aWfDb != null)
			{
				foreach (DataRow wRow in wFolders.Rows)
				{
					if (Convert.ToInt32(wRow["IDFOLDERTYPE"]) > 99)
					{
						long wIdWfStep = isrFolder.GetFolderActiveStep(aDb, aWfDb, Convert.ToInt64(wRow["IDFOLDER"]));
						if (wIdWfStep > 0)
						{
							cz.belletix.workflow.workflowbase.wfStep wfStep = new workflow.workflowbase.wfStep(aWfDb, wIdWfStep);
							wRow["STEPNAME"] = wfStep.Name;
						}
					}
				}
			}
			return wFolders;
		}

		/// <summary>
		/// Returns one PartnerEx per input partner, in the same order, holding the users, region
		/// and industry from its extension row. One query runs per partner, and aLanguage picks
		/// NAME for "CZ" and NAMEENG otherwise.
		/// </summary>
		public static List<PartnerEx> AppendPartnerNestInfos(DBLib aDb, List<Partner> aPartnerSubjects, string aLanguage)
		{
			List<PartnerEx> outList = new List<PartnerEx>();
			PartnerEx px;
			string sql = @"SELECT PX.IDUSERAM, PX.IDUSERRM, PX.IDUSERCA, 
				UAM.SURNAME || ' ' || UAM.FIRSTNAME USERAM, 
				URM.SURNAME || ' ' || URM.FIRSTNAME USERRM, 
				UCA.SURNAME || ' ' || UCA.FIRSTNAME USERCA, 
				PX.IDREGION, PX.IDINDUSTRY, 
				LR." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" REGION, LI." + (aLanguage == "CZ" ? "NAME" : "NAMEENG") + @" INDUSTRY 
				FROM RM_PARTNEREX PX 
				LEFT OUTER JOIN RM_USER UAM ON (UAM.IDUSER = PX.IDUSERAM) 
				LEFT OUTER JOIN RM_USER URM ON (URM.IDUSER = PX.IDUSERRM) 
				LEFT OUTER JOIN RM_USER UCA ON (UCA.IDUSER = PX.IDUSERCA) 
				LEFT OUTER JOIN RM_LIST LR ON (LR.IDLIST = PX.IDREGION) 
				LEFT OUTER JOIN RM_LIST LI ON (LI.IDLIST = PX.IDINDUSTRY) 
				WHERE PX.IDPARTNER = @ID";

			foreach (RB.Isor.Common.Services.Partner p in aPartnerSubjects)
			{
				px = new PartnerEx();
				px.Partner = p;
				// A partner whose IdPartner renders as an empty string is still added to the list,
				// just without extension data.
				if (p.IdPartner.ToString().Length > 0)
				{
					ParameterCollection wParams = new ParameterCollection(aDb);
					wParams.AddLong("ID", p.IdPartner);
					DataTable wData = new DataTable();
					aDb.FillDataTable(wData, sql, wParams);
					if (wData.Rows.Count > 0)
					{
						// Null columns come back as empty strings after ToString, so an empty
						// value is skipped and the PartnerEx id keeps its default.
						if (!string.IsNullOrEmpty(wData.Rows[0]["IDUSERAM"].ToString()))
							px.IdUserAM = Convert.ToInt64(wData.Rows[0]["IDUSERAM"].ToString());
						if (!string.IsNullOrEmpty(wData.Rows[0]["IDUSERRM"].ToString()))
							px.IdUserRM = Convert.ToInt64(wData.Rows[0]["IDUSERRM"].ToString());
						if (!string.IsNullOrEmpty(wData.Rows[0]["IDUSERCA"].ToString()))
							px.IdUserCA = Convert.ToInt64(wData.Rows[0]["IDUSERCA"].ToString());

						// Jmena uzivatelu
						px.UserAM = wData.Rows[0]["USERAM"].ToString();
						px.UserRM = wData.Rows[0]["USERRM"].ToString();
						px.UserCA = wData.Rows[0]["USERCA"].ToString();


						if (!string.IsNullOrEmpty(wData.Rows[0]["IDREGION"].ToString()))
							px.IdRegion = Convert.ToInt64(wData.Rows[0]["IDREGION"].ToString());
						if (!string.IsNullOrEmpty(wData.Rows[0]["IDINDUSTRY"].ToString()))
							px.IdIndustry = Convert.ToInt64(wData.Rows[0]["IDINDUSTRY"].ToString());

						// Jmena oboru a sektoru
						px.Region = wData.Rows[0]["REGION"].ToString();
						px.Industry = wData.Rows[0]["INDUSTRY"].ToString();

					}
				}
				outList.Add(px);
			}
			return outList;
		}

		/// <summary>
		/// Pokusí se najít v lokálních partnerech partnera dle radku v subject directory
		/// </summary>
		/// <param name="aDb">parametr s odkazem na isridb databazi</param>
		/// <param name="aIdSubjectDirectory">id radku ze subject directory</param>
		/// <returns>Id partnera v lokální databázi, pokud se takový partner tam nevyskytuje tak vratí minimální hodnotu Int64.MinValue</returns>
		public static Int64 GetMappedPartner(DBLib aDb, string aIdSubjectDirectory)
		{
			ParameterCollection wParams = new ParameterCollection(aDb);
			DataTable wData = new DataTable();
			// CODE holds the subject directory id, and the newest partner wins when several share
			// it.
			string wSql = "SELECT * FROM RM_PARTNER WHERE CODE = @IDSD ORDER BY CREATEDAT DESC";
			wParams.AddString("IDSD", aIdSubjectDirectory);
			aDb.FillDataTable(wData, wSql, wParams);
			if (wData.Rows.Count == 0)
			{
				return Int64.MinValue;
			}
			else
			{
				return Convert.ToInt64(wData.Rows[0]["IDPARTNER"]);
			}
		}

		/// <summary>
		/// Pokusí se najít partnera v lokální databázi hledáním dle identifikačního čísla pro fyzickou i právnickou osobu
		/// </summary>
		/// <param name="aDb">databázový parametr s odkazme na isr databázi</param>
		/// <param name="aIdentNumber">identifikační číslo partnera</param>
		/// <returns>Vrací Id partnera v lokální databázi, pokud se partner nenajde vrací minimální hodnotu Int64.MinValue</returns>
		public static Int64 FindPartnerByIdentNumber(DBLib aDb, string aIdentNumber)
		{
			ParameterCollection wParams = new ParameterCollection(aDb);
			DataTable wData = new DataTable();
			// LTRIM strips leading zeros on both sides, so "00123" and "123" match. Any partner
			// type is searched, and the first row returned is used when several match.
			string wSql = @"SELECT * FROM RM_PARTNER WHERE LTRIM(IDENTNUMBER, '0') = LTRIM(@IDENT, '0')";
			wParams.AddString("IDENT", aIdentNumber);
			aDb.FillDataTable(wData, wSql, wParams);
			if (wData.Rows.Count == 0)
			{
				return Int64.MinValue;
			}
			else
			{
				return Convert.ToInt64(wData.Rows[0]["IDPARTNER"]);
			}
		}

		/// <summary>
		/// pokusí se najít nemapovaného partnera ke partnerovi podle jeho identifikačního čísla
		/// </summary>
		/// <param name="aDb">parametr s odkazem na isridb databázi</param>
		/// <param name="aIdentNumber">identifikační číslo partnera</param>
		/// <param name="aSubjectType">typ subjektu 1- právnická osoba, 2 - fyzická osoba</param>
		/// <returns>Vrací Id partnera v lokální databázi, pokud se partner nenajde vrací minimální hodnotu Int64.MinValue</returns>
		public static Int64 FindUnmappedPartnerByIdentNumber(DBLib aDb, string aIdentNumber, int aSubjectType)
		{
			ParameterCollection wParams = new ParameterCollection(aDb);
			DataTable wData = new DataTable();
			// Type 1 searches IDENTNUMBER and any other value searches IDENTIFICATIONNUMBER.
			// Partner type 4 is excluded in both cases, and leading zeros are ignored as in
			// FindPartnerByIdentNumber.
			string wSql;
			//vyhledání právnické osoby
			if (aSubjectType == 1)
				wSql = @"SELECT * FROM RM_PARTNER WHERE LTRIM(IDENTNUMBER, '0') = LTRIM(@IDENT, '0') AND IDPARTNERTYPE <> 4";
			else	//vyhledání fyzické osoby
				wSql = @"SELECT * FROM RM_PARTNER WHERE LTRIM(IDENTIFICATIONNUMBER, '0') = LTRIM(@IDENT, '0') AND IDPARTNERTYPE <> 4";

			wParams.AddString("IDENT", aIdentNumber);
			aDb.FillDataTable(wData, wSql, wParams);
			if (wData.Rows.Count == 0)
			{
				return Int64.MinValue;
			}
			else
			{
				return Convert.ToInt64(wData.Rows[0]["IDPARTNER"]);
			}
		}

		public static String GetPartnerIdentification(DBLib aDb, Int64 aIdPartner)
		{
			// A whole instance is built only to read one property; DisplayIdentification reads DR,
			// so this fails if the partner's row is not present.
			isrPartner p = new isrPartner(aDb, aIdPartner);
			return p.DisplayIdentification;
		}

		public static String GetPartnerNameWithIdentification(DBLib aDb, Int64 aIdPartner)
		{
			// Same approach as GetPartnerIdentification, returning the display name with its
			// identifier suffix.
			isrPartner p = new isrPartner(aDb, aIdPartner);
			return p.DisplayNameWithId;
		}
	}
}
