/*
 * Saves one limit document item and its corporate limit data inside one database transaction, in a
 * fixed order. It first reads the folder's approval state and, for an existing item, loads a copy
 * of the stored limit. It then calls the base document save and writes the amount properties. For
 * item types 100800 and 100802 it either inserts the corporate limit property row or updates it,
 * records field-level and partner-level shift entries when the folder is past its first approval
 * or business step, and keeps partner relations in step with validity intervals. After that it
 * runs the request type, lending policy, forbearance, signed partner, drawing, template and LC
 * attribute handlers, flags the limit as changed and commits.
 */
using System;
using System.Collections.Generic;
using System.Data;

using cz.belletix.db;
using cz.belletix.isor.Frame;

namespace cz.belletix.ISRCorporateBase
{
  // ReSharper disable once CheckNamespace
  public partial class isrLimit : isrDocumentItem
  {
    /// <summary>
    /// Saves limit of loan/LC
    /// </summary>
    public long Save(DataTable aLendingPolicyDeviations, DataTable aForbearanceFlags, DataTable aSignedPartners,
                     DataTable aSublimits, DataTable aSublimitsRels, Dictionary<long, long> aChangeInDrawings, bool aIsLC,
                     long aIdUser, string aUserName, DateTime aDateForRate)
    {
      // The returned flag decides whether this method commits at the end and rolls back on
      // failure; when it is false, neither happens here and the outer caller owns the commit or
      // rollback.
      bool transaction = DB.BeginTransaction();

      try
      {
        // Both flags are set to true either for a brand new property row or when the product,
        // amount or currency change. They drive the WCV deletion and the mandatory attribute group
        // refresh near the end of the method.
        bool readLendingPolicyDeviations = false;
        bool readForbearanceFlags = false;
        // The three LC flags decide which LC values are written into drawing attributes at the
        // end. A flag is set when the value is present on insert, or when it differs from the
        // stored limit on update.
        bool LCMaturityChanged = false;
        bool LCAvailabilityChanged = false;
        bool LCPricingChanged = false;
        // It stays null for an item with no ID yet. The update branch and the template block
        // compare against it, so it must hold the state read before base.Save overwrites anything.
        isrLimit existingDoc = null;
        DataTable existingPartners = null;
        // The two shift flags choose whether changes are recorded against shift type 1
        // (appointment) and/or the review shift held in shiftId. They are narrowed again in the
        // update branch.
        bool rsInAppointment = false;
        bool rsInReview = false;
        // True only when the folder is in review and its active step group template code is
        // "SGTE/005". It picks shift type 3 over 2.
        bool isPostProcessing = false;
        // Set only inside the property-row branch below. It stays false when
        // aLendingPolicyDeviations is null, so in that case the frame-specific handlers further
        // down are not used.
        bool isFrameAsync = false;
        // Remains 0 unless the folder is in review. It is used as the shift type for review
        // entries: 3 in post-processing, 2 otherwise.
        long shiftId = 0;
        // Becomes true only in the update branch, and only while the shift flags allow field
        // tracking. When it is true, the UPDATE below also clears APPID.
        bool oportunityChanged = false;

        // Item types 100800 and 100802 carry the corporate limit property row. Every block that
        // reads or writes it repeats this same test.
        if (IdDocumentItemType == 100800L || IdDocumentItemType == 100802L)
        {
          // The document item name is copied from the limit name before base.Save runs, so the
          // saved item carries the current limit name.
          DR.NAME = mLimitProperty_DR.LIMITNAME;

          // nacteni stavajiciho limitu
          if (ID > 0)
          {
            // The stored limit is loaded before base.Save so that existingDoc and existingPartners
            // reflect the state before this save. The field and partner comparisons below depend
            // on that.
            existingDoc = new isrLimit(DB, mWfDB, ID, mLanguage);
            existingPartners = GetLimitPartners();
          }

          // The folder is looked up once. Both approval state checks and the review template
          // lookup use the same folder ID.
          long IDFolder = isrFolder.GetIdFolderOfDocument(DB, IdDocument);
          // The limit counts as being in appointment when the folder is not at its first approval
          // procedure.
          rsInAppointment = !isrEssApprovalFolder.IsFirstApprovalProcedure(DB, IDFolder);
          // The limit counts as being in review when the folder is not the first one in business.
          // Only in that case is a review shift type chosen.
          rsInReview = !isrEssApprovalFolder.IsFolderFirstInBusiness(DB, IDFolder);

          if (rsInReview)
          {
            // Example: the folder is not first in business and the active template code is
            // "SGTE/005", so isPostProcessing is true and shiftId becomes 3. With any other code,
            // shiftId becomes 2.
            isPostProcessing = isrFolder.GetActiveStepGroupTemplateCode(DB, mWfDB, IDFolder) == "SGTE/005";

            if (isPostProcessing)
            {
              shiftId = 3L;
            }
            else
            {
              shiftId = 2L;
            }
          }
        }

        // The base save stores the document item with status "INPROCESS" and returns its ID. Every
        // later insert, update and shift entry is keyed by this result, so nothing after it may
        // run first.
        long result = base.Save("INPROCESS", aIdUser, aUserName, true);

        // A result of zero or less skips all property and relation writes. LimitChange, the
        // template, LC and risk steps below still run.
        if (result > 0)
        {
          // The EUR and CZK amount sets (outstanding, existing, change and new) are written as
          // decimal properties on every successful save, whatever the item type.
          SaveProperty("OUTSTANDEUR", mLimit_DR.OUTSTANDEUR, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("EXISTINGEUR", mLimit_DR.EXISTINGEUR, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("CHANGEEUR", mLimit_DR.CHANGEEUR, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("NEWEUR", mLimit_DR.NEWEUR, PROPERTYVALUETYPE_DECIMAL);

          SaveProperty("OUTSTANDCZK", mLimit_DR.OUTSTANDCZK, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("EXISTINGCZK", mLimit_DR.EXISTINGCZK, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("CHANGECZK", mLimit_DR.CHANGECZK, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("NEWCZK", mLimit_DR.NEWCZK, PROPERTYVALUETYPE_DECIMAL);
          SaveProperty("LIMITSECTION", mLimit_DR.LIMITSECTION, PROPERTYVALUETYPE_STRING);

          // The limit type is stored as a long property, together with the section string above.
          SaveProperty("IDLIMITTYPE", mLimit_DR.IDLIMITTYPE, PROPERTYVALUETYPE_LONG);

          // Only these two item types reach the corporate limit property row and the partner
          // relations. Other types save just the generic properties.
          if (IdDocumentItemType == 100800L || IdDocumentItemType == 100802L)
          {
            // A null lending policy table skips the whole property-row insert or update. It also
            // skips the handlers that run later in the method under the same check.
            if (aLendingPolicyDeviations != null)
            {
              // The count of property rows for this item chooses the path: zero means a first save
              // and an INSERT, anything else means an UPDATE compared against existingDoc.
              mSqlString = "SELECT COUNT(1) FROM ID_CORPLIMITPROPERTY WHERE IDDOCUMENTITEM = @ID";

              ParameterCollection pars = new ParameterCollection(DB);
              pars.AddLong("ID", result);
              long num = DB.GetLongResult(mSqlString, pars);
              // Whether the frame (drawing products) model applies is read here, once. The
              // decision is then reused for the partner templates, the drawings and the LC
              // attributes.
              isFrameAsync = IsFrameAsync();

              // First save of the property row: both follow-up flags are forced on, so the WCV
              // data is dropped and the mandatory attribute groups are built for the new product.
              if (num == 0)
              {
                // handling change request types
                readLendingPolicyDeviations = true;
                readForbearanceFlags = true;

                // A limit created while the folder is in appointment is recorded as added under
                // shift type 1, with the short name of the current user identity.
                if (rsInAppointment)
                {
                  SaveShiftRelation(DB, IdDocument, "RM_DOCUMENTITEM", result, 1L, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                }
                // In review, the same added entry goes under shift type 3 or 2, matching the
                // shiftId chosen at the start.
                if (rsInReview)
                {
                  if (isPostProcessing)
                  {
                    SaveShiftRelation(DB, IdDocument, "RM_DOCUMENTITEM", result, 3L, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                  }
                  else
                  {
                    SaveShiftRelation(DB, IdDocument, "RM_DOCUMENTITEM", result, 2L, SHIFTRELTYPE_ADDED, UserIdentity.Current.ShortName);
                  }
                }

                // A fresh value from LIMIT_IDENT_SEQ is taken and saved as the LIMIT_IDENT
                // property. It is separate from the LIMIT_UID sequence used in the INSERT.
                string limitIdent = "SELECT LIMIT_IDENT_SEQ.NEXTVAL FROM DUAL";
                long limit_ident = DB.GetLongResult(limitIdent, new ParameterCollection(DB));
                SaveProperty("LIMIT_IDENT", limit_ident, PROPERTYVALUETYPE_LONG); //New Funding

                // The column list and the VALUES list are built in parallel, always in the same
                // order. Each optional column adds its name to mSqlString and its placeholder to
                // sqlValues, so the two lists must stay aligned.
                mSqlString = "INSERT INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM";
                string sqlValues = ") VALUES (@ID";
                ParameterCollection pars2 = new ParameterCollection(DB);
                pars2.AddLong("ID", result);
                // Long IDs go in only when they are greater than zero. Zero or negative leaves the
                // column out, so it takes the database default rather than a stored zero.
                if (IdProductRCCG > 0L)
                {
                  mSqlString += ", IDPRODUCTRCCG";
                  sqlValues += ", @IDPRC";
                  pars2.AddLong("IDPRC", IdProductRCCG);
                }
                if (IdProductType > 0L)
                {
                  mSqlString += ", IDPRODUCTTYPE";
                  sqlValues += ", @IDPT";
                  pars2.AddLong("IDPT", IdProductType);
                }
                if (IdProduct > 0L)
                {
                  mSqlString += ", IDPRODUCT";
                  sqlValues += ", @IDP";
                  pars2.AddLong("IDP", IdProduct);
                }
                if (IdLimitTree > 0L)
                {
                  mSqlString += ", IDLIMITTREE";
                  sqlValues += ", @IDLT";
                  pars2.AddLong("IDLT", IdLimitTree);
                }
                // String fields go in only when they are non-empty. Example: with IdProduct 5 and
                // LimitName "A" and every other optional value empty, the statement begins INSERT
                // INTO ID_CORPLIMITPROPERTY (IDDOCUMENTITEM, IDPRODUCT, LIMITNAME, ... with VALUES
                // (@ID, @IDP, @LNAME, ...
                if (LimitName.Length > 0)
                {
                  mSqlString += ", LIMITNAME";
                  sqlValues += ", @LNAME";
                  pars2.AddString("LNAME", LimitName);
                }
                if (IdBankSystem > 0L)
                {
                  mSqlString += ", IDBANKSYSTEM";
                  sqlValues += ", @IDBS";
                  pars2.AddLong("IDBS", IdBankSystem);
                }
                if (IdLimitCurrency > 0L)
                {
                  mSqlString += ", IDLIMITCURRENCY";
                  sqlValues += ", @IDCURR";
                  pars2.AddLong("IDCURR", IdLimitCurrency);
                }
                if (IdCommited > 0L)
                {
                  mSqlString += ", IDCOMMITED";
                  sqlValues += ", @IDCOM";
                  pars2.AddLong("IDCOM", IdCommited);
                }
                if (IdVariable > 0L)
                {
                  mSqlString += ", IDVARIABLE";
                  sqlValues += ", @IDVAR";
                  pars2.AddLong("IDVAR", IdVariable);
                }
                if (VariableDescr.Length > 0)
                {
                  mSqlString += ", VARIABLEDESCR";
                  sqlValues += ", @VARD";
                  pars2.AddString("VARD", VariableDescr);
                }
                if (IdCreditPurpose > 0L)
                {
                  mSqlString += ", IDCREDITPURPOSE";
                  sqlValues += ", @IDCPP";
                  pars2.AddLong("IDCPP", IdCreditPurpose);
                }
                if (IdWcFinSpec > 0L)
                {
                  mSqlString += ", IDWCFINSPEC";
                  sqlValues += ", @IDWFS";
                  pars2.AddLong("IDWFS", IdWcFinSpec);
                }
                if (SpecPartAgrmt.Length > 0)
                {
                  mSqlString += ", SPECPARTAGRMT";
                  sqlValues += ", @SPAG";
                  pars2.AddString("SPAG", SpecPartAgrmt);
                }
                if (SpecInvest.Length > 0)
                {
                  mSqlString += ", SPECINVEST";
                  sqlValues += ", @SPI";
                  pars2.AddString("SPI", SpecInvest);
                }
                if (FinInclVat.Length > 0)
                {
                  mSqlString += ", FININCLVAT";
                  sqlValues += ", @FIV";
                  pars2.AddString("FIV", FinInclVat);
                }
                if (IdSpecFinancing > 0L)
                {
                  mSqlString += ", IDSPECFINANCING";
                  sqlValues += ", @IDSFI";
                  pars2.AddLong("IDSFI", IdSpecFinancing);
                }
                if (SpecWorks.Length > 0)
                {
                  mSqlString += ", SPECWORKS";
                  sqlValues += ", @SWO";
                  pars2.AddString("SWO", SpecWorks);
                }
                if (SpecRE.Length > 0)
                {
                  mSqlString += ", SPECRE";
                  sqlValues += ", @SRE";
                  pars2.AddString("SRE", SpecRE);
                }
                if (Purpose.Length > 0)
                {
                  mSqlString += ", PURPOSE";
                  sqlValues += ", @PURP";
                  pars2.AddString("PURP", Purpose);
                }
                if (IdRefinPurpRel > 0L)
                {
                  mSqlString += ", IDREFINPURPREL";
                  sqlValues += ", @IDRPR";
                  pars2.AddLong("IDRPR", IdRefinPurpRel);
                }
                if (IdRefinCreditor > 0L)
                {
                  mSqlString += ", IDREFINCREDITOR";
                  sqlValues += ", @IDRCR";
                  pars2.AddLong("IDRCR", IdRefinCreditor);
                }
                if (SpecRefCredit.Length > 0)
                {
                  mSqlString += ", SPECREFCREDIT";
                  sqlValues += ", @SRCR";
                  pars2.AddString("SRCR", SpecRefCredit);
                }
                if (SpecOtherDrawdown.Length > 0)
                {
                  mSqlString += ", SPECOTHERDRAWDOWN";
                  sqlValues += ", @SODD";
                  pars2.AddString("SODD", SpecOtherDrawdown);
                }
                if (SpecFinObject.Length > 0)
                {
                  mSqlString += ", SPECFINOBJECT";
                  sqlValues += ", @SFOB";
                  pars2.AddString("SFOB", SpecFinObject);
                }
                if (SpecReLand.Length > 0)
                {
                  mSqlString += ", SPECRELAND";
                  sqlValues += ", @SRLA";
                  pars2.AddString("SRLA", SpecReLand);
                }
                if (SpecReBuild.Length > 0)
                {
                  mSqlString += ", SPECREBUILD";
                  sqlValues += ", @SRBU";
                  pars2.AddString("SRBU", SpecReBuild);
                }
                if (ProcessingFee.Length > 0)
                {
                  mSqlString += ", PROCESSINGFEE";
                  sqlValues += ", @PROCFEE";
                  pars2.AddString("PROCFEE", ProcessingFee);
                }
                if (IdProcessingFeeMaturity > 0L)
                {
                  mSqlString += ", IDPROCFEEMATURITY";
                  sqlValues += ", @IDPFM";
                  pars2.AddLong("IDPFM", IdProcessingFeeMaturity);
                }
                if (IdProcessingFeeCurrency > 0L)
                {
                  mSqlString += ", IDPROCFEECURRENCY";
                  sqlValues += ", @IDPFC";
                  pars2.AddLong("IDPFC", IdProcessingFeeCurrency);
                }
                if (ProcessingFeeNote.Length > 0)
                {
                  mSqlString += ", PROCFEENOTE";
                  sqlValues += ", @PFNOTE";
                  pars2.AddString("PFNOTE", ProcessingFeeNote);
                }
                if (AdministrationFee.Length > 0)
                {
                  mSqlString += ", ADMINISTRATIONFEE";
                  sqlValues += ", @ADMINFEE";
                  pars2.AddString("ADMINFEE", AdministrationFee);
                }
                if (IdAdministrationFeeCurrency > 0L)
                {
                  mSqlString += ", IDADMINFEECURRENCY";
                  sqlValues += ", @IDAFC";
                  pars2.AddLong("IDAFC", IdAdministrationFeeCurrency);
                }
                if (IdAdministrationFeeMaturity > 0L)
                {
                  mSqlString += ", IDADMINFEEMATURITY";
                  sqlValues += ", @IDAFM";
                  pars2.AddLong("IDAFM", IdAdministrationFeeMaturity);
                }
                if (AdministrationFeeNote.Length > 0)
                {
                  mSqlString += ", ADMINFEENOTE";
                  sqlValues += ", @AFNOTE";
                  pars2.AddString("AFNOTE", AdministrationFeeNote);
                }
                if (CommitementFee.Length > 0)
                {
                  mSqlString += ", COMMITEMENTFEE";
                  sqlValues += ", @COMMFEE";
                  pars2.AddString("COMMFEE", CommitementFee);
                }
                if (IdCommitementFeeMaturity > 0L)
                {
                  mSqlString += ", IDCOMMFEEMATURITY";
                  sqlValues += ", @IDCFM";
                  pars2.AddLong("IDCFM", IdCommitementFeeMaturity);
                }
                if (CommitementFeeNote.Length > 0)
                {
                  mSqlString += ", COMMFEENOTE";
                  sqlValues += ", @CFNOTE";
                  pars2.AddString("CFNOTE", CommitementFeeNote);
                }
                if (IdLendingPolicy > 0L)
                {
                  mSqlString += ", IDLENDINGPOLICY";
                  sqlValues += ", @IDLENPO";
                  pars2.AddLong("IDLENPO", IdLendingPolicy);
                }
                if (IdForbearance > 0L)
                {
                  mSqlString += ", IDFORBEARANCE";
                  sqlValues += ", @IDFBR";
                  pars2.AddLong("IDFBR", IdForbearance);
                }
                // Unlike the ID columns, collateral is inserted when it is zero or more, so a zero
                // collateral is stored explicitly.
                if (Collateral >= 0M)
                {
                  mSqlString += ", COLLATERAL";
                  sqlValues += ", @COLL";
                  pars2.AddDecimal("COLL", Collateral);
                }
                if (IdLaw > 0L)
                {
                  mSqlString += ", IDLAW";
                  sqlValues += ", @IDLAW";
                  pars2.AddLong("IDLAW", IdLaw);
                }
                if (OtherLaw.Length > 0)
                {
                  mSqlString += ", OTHERLAW";
                  sqlValues += ", @OLAW";
                  pars2.AddString("OLAW", OtherLaw);
                }
                if (IdLanguage > 0L)
                {
                  mSqlString += ", IDLANGUAGE";
                  sqlValues += ", @IDLAN";
                  pars2.AddLong("IDLAN", IdLanguage);
                }
                if (OtherLanguage.Length > 0)
                {
                  mSqlString += ", OTHERLANGUAGE";
                  sqlValues += ", @OLAN";
                  pars2.AddString("OLAN", OtherLanguage);
                }
                if (NetMargin.Length > 0)
                {
                  mSqlString += ", NETMARGIN";
                  sqlValues += ", @NETMAR";
                  pars2.AddString("NETMAR", NetMargin);
                }
                if (Specification.Length > 0)
                {
                  mSqlString += ", SPECIFICATION";
                  sqlValues += ", @SPECIF";
                  pars2.AddString("SPECIF", Specification);
                }
                if (ProcessingFeeDecsription.Length > 0)
                {
                  mSqlString += ", PROCFEEDESCR";
                  sqlValues += ", @PROCFEEDESCR";
                  pars2.AddString("PROCFEEDESCR", ProcessingFeeDecsription);
                }
                if (AdministrationFeeDescription.Length > 0)
                {
                  mSqlString += ", ADMINFEEDESCR";
                  sqlValues += ", @ADMINFEEDESCR";
                  pars2.AddString("ADMINFEEDESCR", AdministrationFeeDescription);
                }
                // IdGravity uses the same greater-than-zero rule as the other IDs.
                if (IdGravity > 0)
                {
                  mSqlString += ", IDGRAVITY";
                  sqlValues += ", @IDGR";
                  pars2.AddLong("IDGR", IdGravity);
                }
                // Maturity and availability are inserted only for LC limits and only when set,
                // meaning not DateTime.MinValue. Each one that is written marks its LC flag, so it
                // is later copied into the drawing attributes.
                if (aIsLC && Maturity != DateTime.MinValue)
                {
                  mSqlString += ", MATURITY";
                  sqlValues += ", @MAT";
                  pars2.AddDateTime("MAT", Maturity);
                  LCMaturityChanged = true;
                }
                if (aIsLC && Availability != DateTime.MinValue)
                {
                  mSqlString += ", AVAILABILITY";
                  sqlValues += ", @AVA";
                  pars2.AddDateTime("AVA", Availability);
                  LCAvailabilityChanged = true;
                }
                // Pricing counts as present when it is neither null nor empty. Its flag works like
                // the date flags above.
                if (aIsLC && !string.IsNullOrEmpty(Pricing))
                {
                  mSqlString += ", PRICING";
                  sqlValues += ", @PRIC";
                  pars2.AddString("PRIC", Pricing);
                  LCPricingChanged = true;
                }
                // Local authority is stored only as "Y". When false the column is omitted.
                if (LocalApprovalAuthority)
                {
                  mSqlString += ", LOCALAUTHORITY";
                  sqlValues += ", @LOCA";
                  pars2.AddString("LOCA", "Y");
                }
                if (IdCountryOfRisk > 0)
                {
                  mSqlString += ", IDCOUNTRYOFRISK";
                  sqlValues += ", @IDCRI";
                  pars2.AddLong("IDCRI", IdCountryOfRisk);
                }
                // The columns from here down to EXPORTNOTES are always written, even when their
                // values are empty. STRF and LIMITNAMEEDITED are stored as "Y" or "N".
                mSqlString += ", GEMLIMIT";
                sqlValues += ", @GEMLIMIT";
                pars2.AddString("GEMLIMIT", GEM);
                mSqlString += ", STRF";
                sqlValues += ", @STRF";
                pars2.AddString("STRF", IsSTRF ? "Y" : "N");
                mSqlString += ", LIMITNAMEEDITED";
                sqlValues += ", @LIMITNAMEEDITED";
                pars2.AddString("LIMITNAMEEDITED", LimitNameEdited ? "Y" : "N");
                mSqlString += ", OPORTUNITY";
                sqlValues += ", @OPORTUNITY";
                pars2.AddString("OPORTUNITY", this.Oportunity);
                mSqlString += ", IDOPORTUNITY";
                sqlValues += ", @IDOPORTUNITY";
                pars2.AddString("IDOPORTUNITY", this.IdOportunity);
                // Added - NewFunding
                mSqlString += ", PRODCATNUM";
                sqlValues += ", @PRODCATNUM";
                pars2.AddString("PRODCATNUM", this.ProdCatNum);
                // Added - Existing Limits
                mSqlString += ", EXPORTNOTES";
                sqlValues += ", @EXPORTNOTES";
                pars2.AddString("EXPORTNOTES", this.ExportNotes);

                // IdLimitRelation is nullable, and the column is added only when it has a value
                // greater than zero.
                if (IdLimitRelation > 0 && IdLimitRelation != null)
                {
                  mSqlString += ", IDLIMITRELATION";
                  sqlValues += ", @IDLIMITRELATION";
                  pars2.AddLong("IDLIMITRELATION", IdLimitRelation);
                }

                // LIMIT_UID takes its value from the sequence inside the statement itself, so it
                // has no parameter.
                mSqlString += ", LIMIT_UID";
                sqlValues += ", LIMIT_UID_SEQ.NEXTVAL";

                // product template
                if (IdTemplate.HasValue)
                {
                  // The template ID is added only when one is set. It is passed as a string
                  // parameter.
                  mSqlString += ", IDPRODUCTTEMPLATE";
                  sqlValues += ", @IDTEMPLATE";
                  pars2.AddString("IDTEMPLATE", IdTemplate.Value);
                }

                // Every newly inserted property row is written with ISTEMPLATEENABLED as the
                // literal 'Y'.
                mSqlString += ", ISTEMPLATEENABLED";
                sqlValues += ", 'Y'";

                // OPČE
                mSqlString += ", OPCE";
                // OPCE is always written as "Y" or "N" from IsOpce.
                sqlValues += ", @OPC";
                pars2.AddString("OPC", IsOpce ? "Y" : "N");

                // SPPI
                if (IdSPPIState != null)
                {
                  // The SPPI state column is included only when a state is set.
                  mSqlString += ", IDSPPISTATE";
                  sqlValues += ", @IDSPPISTATE";
                  pars2.AddLong("IDSPPISTATE", IdSPPIState);
                }

                // The two halves are joined and closed with one parenthesis, giving INSERT INTO
                // ... (cols) VALUES (vals).
                mSqlString = mSqlString + sqlValues + ")";
                DB.ExecuteNonQuery(mSqlString, pars2);

                // Each partner relation is valid from now up to Lib.sMaxDate and has relation type
                // 1. Its key comes from ID_CORPLIMITPARTNERREL_SEQ.
                string addLimitPartnerSql = "INSERT INTO ID_CORPLIMITPARTNERREL " +
                                            "(IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                                            "VALUES (ID_CORPLIMITPARTNERREL_SEQ.NEXTVAL, 1, @IDP, @IDDI, @NOW, @MAXDATE, @U, @NOW)";
                // On first save every partner in mPartners gets a relation row. There is nothing
                // stored yet to compare against.
                foreach (DataRow row in mPartners.Rows)
                {
                  // Rows with an empty IDPARTNER are skipped. A fresh parameter collection is
                  // built for each row, so no value carries over between inserts.
                  if (!string.IsNullOrEmpty(row["IDPARTNER"].ToString()))
                  {
                    pars2 = new ParameterCollection(DB);
                    pars2.AddLong("IDDI", result);
                    pars2.AddLong("IDP", row["IDPARTNER"]);
                    pars2.AddString("U", aUserName);
                    pars2.AddDateTime("MAXDATE", Lib.sMaxDate);
                    pars2.AddDateTime("NOW", DateTime.Now);
                    DB.ExecuteNonQuery(addLimitPartnerSql, pars2);
                  }
                }
              }
              else
              {
                // Update path: each LC flag is true only for an LC limit whose stored value
                // differs from the current one. A limit that is not LC leaves all three flags
                // false.
                LCMaturityChanged = aIsLC && Maturity.Equals(existingDoc.Maturity) == false;
                LCAvailabilityChanged = aIsLC && Availability.Equals(existingDoc.Availability) == false;
                LCPricingChanged = aIsLC && Pricing.Equals(existingDoc.Pricing) == false;

                // handling change request types
                rsInAppointment = rsInAppointment && !IsNewLimitInShift(DB, result, 1L);
                // Together with the line above, this narrows the shift flags: a limit that
                // IsNewLimitInShift reports for shift type 1, or for the review shift, gets no
                // field-level or partner shift entries for that shift.
                rsInReview = rsInReview && !IsNewLimitInShift(DB, result, shiftId);

                // A change of product type or product triggers the lending policy and mandatory
                // attribute refresh later on.
                if (IdProductType != existingDoc.IdProductType || IdProduct != existingDoc.IdProduct)
                {
                  readLendingPolicyDeviations = true;
                }
                // A change of the new amount or of the limit currency triggers the forbearance
                // related refresh and WCV deletion later on.
                if (New != existingDoc.New || IdLimitCurrency != existingDoc.IdLimitCurrency)
                {
                  readForbearanceFlags = true;
                }

                // Field-level shift entries are written only when at least one shift is active
                // after the narrowing above.
                if (rsInAppointment || rsInReview)
                {
                  // The existing shift rows for the ID_VALUE table are read once and passed to
                  // every call, so each call can look up what is already recorded for its
                  // property.
                  DataTable shiftItems = GetShiftProperty(DB, "ID_VALUE", result);

                  // Arguments: both shift flags, the rows already recorded, table and property
                  // name, item ID, review shift type, a value kind letter, the stored value, the
                  // current value and the user. "N" is passed with numeric values, "S" with
                  // strings and "D" with dates.
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "OUTSTANDEUR", result, shiftId, "N", existingDoc.Outstand_EUR, Outstand_EUR, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "EXISTINGEUR", result, shiftId, "N", existingDoc.Existing_EUR, Existing_EUR, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "CHANGEEUR", result, shiftId, "N", existingDoc.Change_EUR, Change_EUR, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "NEWEUR", result, shiftId, "N", existingDoc.New_EUR, New_EUR, aUserName);

                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "OUTSTANDCZK", result, shiftId, "N", existingDoc.Outstand, Outstand, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "EXISTINGCZK", result, shiftId, "N", existingDoc.Existing, Existing, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "CHANGECZK", result, shiftId, "N", existingDoc.Change, Change, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_VALUE",
                                    "NEWCZK", result, shiftId, "N", existingDoc.New, New, aUserName);

                  // The shift rows are reloaded for ID_CORPLIMITPROPERTY, because the property-row
                  // fields below belong to that table rather than ID_VALUE.
                  shiftItems = GetShiftProperty(DB, "ID_CORPLIMITPROPERTY", result);

                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDPRODUCTRCCG", result, shiftId, "N", existingDoc.IdProductRCCG, IdProductRCCG,
                                    aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDPRODUCTTYPE", result, shiftId, "N", existingDoc.IdProductType, IdProductType, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDPRODUCT", result, shiftId, "N", existingDoc.IdProduct, IdProduct, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDLIMITTREE", result, shiftId, "N", existingDoc.IdLimitTree, IdLimitTree, aUserName);

                  // The request type is compared through its RequestTypeCZ text, so the kind
                  // passed is "S" even though the column is an ID.
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDREQUESTTYPE", result, shiftId, "S", existingDoc.RequestTypeCZ, RequestTypeCZ,
                                    aUserName);

                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "LIMITNAME", result, shiftId, "S", existingDoc.LimitName, LimitName, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDBANKSYSTEM", result, shiftId, "N", existingDoc.IdBankSystem, IdBankSystem,
                                    aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDLIMITCURRENCY", result, shiftId, "N", existingDoc.IdLimitCurrency, IdLimitCurrency, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDCOMMITED", result, shiftId, "N", existingDoc.IdCommited, IdCommited, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDVARIABLE", result, shiftId, "N", existingDoc.IdVariable, IdVariable, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "VARIABLEDESCR", result, shiftId, "S", existingDoc.VariableDescr, VariableDescr, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDCREDITPURPOSE", result, shiftId, "N", existingDoc.IdCreditPurpose, IdCreditPurpose, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDWCFINSPEC", result, shiftId, "N", existingDoc.IdWcFinSpec, IdWcFinSpec, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECPARTAGRMT", result, shiftId, "S", existingDoc.SpecPartAgrmt, SpecPartAgrmt, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECINVEST", result, shiftId, "S", existingDoc.SpecInvest, SpecInvest, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "FININCLVAT", result, shiftId, "S", existingDoc.FinInclVat, FinInclVat, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDSPECFINANCING", result, shiftId, "N", existingDoc.IdSpecFinancing, IdSpecFinancing, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECWORKS", result, shiftId, "S", existingDoc.SpecWorks, SpecWorks, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SpecRE", result, shiftId, "S", existingDoc.SpecRE, SpecRE, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "PURPOSE", result, shiftId, "S", existingDoc.Purpose, Purpose, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDREFINPURPREL", result, shiftId, "N", existingDoc.IdRefinPurpRel, IdRefinPurpRel, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDREFINCREDITOR", result, shiftId, "N", existingDoc.IdRefinCreditor, IdRefinCreditor, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECREFCREDIT", result, shiftId, "S", existingDoc.SpecRefCredit, SpecRefCredit, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECOTHERDRAWDOWN", result, shiftId, "S", existingDoc.SpecOtherDrawdown, SpecOtherDrawdown,
                                  aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECFINOBJECT", result, shiftId, "S", existingDoc.SpecFinObject, SpecFinObject, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECRELAND", result, shiftId, "S", existingDoc.SpecReLand, SpecReLand, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECREBUILD", result, shiftId, "S", existingDoc.SpecReBuild, SpecReBuild, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "PROCESSINGFEE", result, shiftId, "S", existingDoc.ProcessingFee, ProcessingFee, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDPROCFEEMATURITY", result, shiftId, "N", existingDoc.IdProcessingFeeMaturity,
                                  IdProcessingFeeMaturity, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDPROCFEECURRENCY", result, shiftId, "N", existingDoc.IdProcessingFeeCurrency,
                                  IdProcessingFeeCurrency, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "PROCFEENOTE", result, shiftId, "S", existingDoc.ProcessingFeeNote, ProcessingFeeNote,
                                  aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "ADMINISTRATIONFEE", result, shiftId, "S", existingDoc.AdministrationFee, AdministrationFee,
                                  aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDADMINFEECURRENCY", result, shiftId, "N", existingDoc.IdAdministrationFeeCurrency,
                                  IdAdministrationFeeCurrency, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDADMINFEEMATURITY", result, shiftId, "N",
                                  existingDoc.IdAdministrationFeeMaturity, IdAdministrationFeeMaturity, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "ADMINFEENOTE", result, shiftId, "S", existingDoc.AdministrationFeeNote,
                                  AdministrationFeeNote, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "COMMITEMENTFEE", result, shiftId, "S", existingDoc.CommitementFee, CommitementFee,
                                  aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDCOMMFEEMATURITY", result, shiftId, "N", existingDoc.IdCommitementFeeMaturity,
                                  IdCommitementFeeMaturity, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "COMMFEENOTE", result, shiftId, "S", existingDoc.CommitementFeeNote,
                                  CommitementFeeNote, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDLENDINGPOLICY", result, shiftId, "N", existingDoc.IdLendingPolicy, IdLendingPolicy,
                                  aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                    "IDFORBEARANCE", result, shiftId, "N", existingDoc.IdForbearance, IdForbearance, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "COLLATERAL", result, shiftId, "N", existingDoc.Collateral, Collateral, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDLAW", result, shiftId, "N", existingDoc.IdLaw, IdLaw, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "OTHERLAW", result, shiftId, "S", existingDoc.OtherLaw, OtherLaw, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDLANGUAGE", result, shiftId, "N", existingDoc.IdLanguage, IdLanguage, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "OTHERLANGUAGE", result, shiftId, "S", existingDoc.OtherLanguage, OtherLanguage, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "NETMARGIN", result, shiftId, "S", existingDoc.NetMargin, NetMargin, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "SPECIFICATION", result, shiftId, "S", existingDoc.Specification, Specification, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "PROCFEEDESCR", result, shiftId, "S", existingDoc.ProcessingFeeDecsription,
                                  ProcessingFeeDecsription, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "ADMINFEEDESCR", result, shiftId, "S",
                                  existingDoc.AdministrationFeeDescription, AdministrationFeeDescription, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "OPORTUNITY", result, shiftId, "S", existingDoc.Oportunity, Oportunity, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDGRAVITY", result, shiftId, "N", existingDoc.IdGravity, IdGravity, aUserName);
                  // Maturity and availability are compared as dates ("D") for every limit here,
                  // whether or not it is LC.
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "MATURITY", result, shiftId, "D", existingDoc.Maturity, Maturity, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "AVAILABILITY", result, shiftId, "D", existingDoc.Availability, Availability, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "PRICING", result, shiftId, "S", existingDoc.Pricing, Pricing, aUserName);
                  // Local authority is compared through its string form rather than the bool.
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "LOCALAUTHORITY", result, shiftId, "S", existingDoc.LocalApprovalAuthorityString, LocalApprovalAuthorityString, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDCOUNTRYOFRISK", result, shiftId, "N", existingDoc.IdCountryOfRisk, IdCountryOfRisk, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "EXPORTNOTES", result, shiftId, "S", existingDoc.ExportNotes, ExportNotes, aUserName);
                  // changes for existing limits
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "IDLIMITRELATION", result, shiftId, "N", existingDoc.IdLimitRelation, IdLimitRelation, aUserName);
                  SetPropertyShift(rsInAppointment, rsInReview, shiftItems, "ID_CORPLIMITPROPERTY",
                                  "GEMLIMIT", result, shiftId, "S", existingDoc.GEM, GEM, aUserName);
                  // Ordinal string comparison of the opportunity. A change clears APPID in the
                  // UPDATE below.
                  oportunityChanged = !this.Oportunity.Equals(existingDoc.Oportunity);
                }

                #region handling limit partners

                // The partner shift entries already recorded are read once. The add and remove
                // loops both check against them.
                DataTable shiftPartners = GetShiftLimitPartner(DB, result);

                string addLimitPartnerSql = "INSERT INTO ID_CORPLIMITPARTNERREL " +
                                            "(IDCORPLIMITPARTNERREL, IDCORPLIMITPARTNERRELTYPE, IDPARTNER, IDDOCUMENTITEM, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                                            "VALUES (ID_CORPLIMITPARTNERREL_SEQ.NEXTVAL, 1, @IDP, @IDDI, @NOW, @MAXDATE, @U, @NOW)";

                // This pass adds relations for partners in mPartners that are missing from
                // existingPartners. Partners present in both are left untouched.
                foreach (DataRow row in mPartners.Rows)
                {
                  if (string.IsNullOrEmpty(row["IDPARTNER"].ToString()))
                  {
                    continue;
                  }
                  // The select filter is built by concatenating the partner ID, so IDPARTNER must
                  // be a numeric value for the filter expression to parse.
                  DataRow[] select = existingPartners.Select("IDPARTNER = " + row["IDPARTNER"]);
                  // A new partner gets a relation row valid from now to Lib.sMaxDate, just like on
                  // first save.
                  if (select.Length == 0)
                  {
                    ParameterCollection pars2 = new ParameterCollection(DB);
                    pars2.AddLong("IDDI", result);
                    pars2.AddLong("IDP", row["IDPARTNER"]);
                    pars2.AddString("U", aUserName);
                    pars2.AddDateTime("MAXDATE", Lib.sMaxDate);
                    pars2.AddDateTime("NOW", DateTime.Now);
                    DB.ExecuteNonQuery(addLimitPartnerSql, pars2);

                    // The partner is added to the product template drawings only when templates
                    // are enabled and a template is set.
                    if (IsTemplateEnabled)
                    {
                      if (IdTemplate.HasValue)
                      {
                        ProductTemplate.AddDrawingToTemplate(DB, ID, Convert.ToInt64(row["IDPARTNER"]), isFrameAsync, aUserName);
                      }
                    }

                    // Partners found in this loop are recorded with the added relation type.
                    long SHIFTRELTYPE = SHIFTRELTYPE_ADDED;

                    // For shift type 1: with no recorded entry for this partner, an added entry is
                    // saved. If an entry exists with a different relation type, for example a
                    // removal, that entry is removed instead.
                    if (rsInAppointment)
                    {
                      DataRow[] existingSelect = shiftPartners.Select("IDPARTNER = " + row["IDPARTNER"] + " AND IDSHIFTTYPE = 1");
                      if (existingSelect.Length == 0) // add
                      {
                        SaveShiftLimitPartner(DB, IdDocument, result, Convert.ToInt64(row["IDPARTNER"]), 1L, SHIFTRELTYPE,
                                             UserIdentity.Current.ShortName);
                      }
                      else if (Convert.ToInt64(existingSelect[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE) // edit
                      {
                        // Removing the opposite entry cancels it: a partner removed and then added
                        // back in the same shift ends with no entry, not two.
                        RemoveShiftLimitPartner(DB, result, Convert.ToInt64(row["IDPARTNER"]), 1L, UserIdentity.Current.ShortName);
                      }
                    }

                    // The review shift follows the same add-or-cancel rule, using shiftId (2 or 3)
                    // as the shift type.
                    if (rsInReview)
                    {
                      DataRow[] existingSelect =
                        shiftPartners.Select("IDPARTNER = " + row["IDPARTNER"] + " AND IDSHIFTTYPE = " + shiftId.ToString());
                      if (existingSelect.Length == 0) // add
                      {
                        SaveShiftLimitPartner(DB, IdDocument, result, Convert.ToInt64(row["IDPARTNER"]), shiftId, SHIFTRELTYPE,
                                             UserIdentity.Current.ShortName);
                      }
                      else if (Convert.ToInt64(existingSelect[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE) // edit
                      {
                        RemoveShiftLimitPartner(DB, result, Convert.ToInt64(row["IDPARTNER"]), shiftId, UserIdentity.Current.ShortName);
                      }
                    }
                  }
                }

                // remove
                string updateLimitPartnerSql = "UPDATE ID_CORPLIMITPARTNERREL SET VALIDTO = @BEFORSEC, LASTLYEDITEDAT = @NOW, LASTLYEDITEDBY = @U " +
                                            "WHERE IDPARTNER = @IDP AND IDDOCUMENTITEM = @IDDI AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                // This pass closes relations for stored partners that are no longer in mPartners.
                // Example: stored {10, 20} and current {20, 30} means 30 is inserted above, 10 is
                // closed here and 20 stays as is.
                foreach (DataRow row in existingPartners.Rows)
                {
                  DataRow[] select = mPartners.Select("IDPARTNER = " + row["IDPARTNER"]);
                  if (select.Length == 0)
                  {
                    ParameterCollection pars2 = new ParameterCollection(DB);
                    pars2.AddLong("IDDI", result);
                    pars2.AddLong("IDP", row["IDPARTNER"]);
                    pars2.AddString("U", aUserName);
                    // VALIDTO is set one second before now, so the closed relation no longer
                    // covers the current time. The WHERE clause matches only the relation that is
                    // valid at @NOW.
                    pars2.AddDateTime("BEFORSEC", DateTime.Now.AddSeconds(-1));
                    pars2.AddDateTime("NOW", DateTime.Now);
                    DB.ExecuteNonQuery(updateLimitPartnerSql, pars2);

                    // The removal entries in both shifts mirror the add loop. An earlier added
                    // entry for the partner is cancelled rather than answered with a removal.
                    long SHIFTRELTYPE = SHIFTRELTYPE_REMOVED;

                    if (rsInAppointment)
                    {
                      DataRow[] existingSelect = shiftPartners.Select("IDPARTNER = " + row["IDPARTNER"] + " AND IDSHIFTTYPE = 1");
                      if (existingSelect.Length == 0) // add
                      {
                        SaveShiftLimitPartner(DB, IdDocument, result, Convert.ToInt64(row["IDPARTNER"]), 1L, SHIFTRELTYPE,
                                             UserIdentity.Current.ShortName);
                      }
                      else if (Convert.ToInt64(existingSelect[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE) // edit
                      {
                        RemoveShiftLimitPartner(DB, result, Convert.ToInt64(row["IDPARTNER"]), 1L, UserIdentity.Current.ShortName);
                      }
                    }

                    if (rsInReview)
                    {
                      DataRow[] existingSelect =
                        shiftPartners.Select("IDPARTNER = " + row["IDPARTNER"] + " AND IDSHIFTTYPE = " + shiftId.ToString());
                      if (existingSelect.Length == 0) // add
                      {
                        SaveShiftLimitPartner(DB, IdDocument, result, Convert.ToInt64(row["IDPARTNER"]), shiftId, SHIFTRELTYPE,
                                              UserIdentity.Current.ShortName);
                      }
                      else if (Convert.ToInt64(existingSelect[0]["IDSHIFTRELTYPE"]) != SHIFTRELTYPE) // edit
                      {
                        RemoveShiftLimitPartner(DB, result, Convert.ToInt64(row["IDPARTNER"]), shiftId, UserIdentity.Current.ShortName);
                      }
                    }
                  }
                }

                #endregion

                // Unlike the INSERT, the UPDATE writes every column. Missing values are written as
                // explicit NULL, so fields cleared by the user are also cleared in the row.
                mSqlString = "UPDATE ID_CORPLIMITPROPERTY SET ";
                ParameterCollection parameters = new ParameterCollection(DB);

                // Pattern for the clauses below: a value greater than zero, or a non-empty string,
                // becomes a parameter; otherwise the column is set to NULL. Each fragment ends
                // with ", " so the next one can be appended directly.
                if (IdProductRCCG > 0L)
                {
                  mSqlString += "IDPRODUCTRCCG = @IDPRC, ";
                  parameters.AddLong("IDPRC", IdProductRCCG);
                }
                else
                {
                  mSqlString += "IDPRODUCTRCCG = NULL, ";
                }
                if (IdProductType > 0L)
                {
                  mSqlString += "IDPRODUCTTYPE = @IDPT, ";
                  parameters.AddLong("IDPT", IdProductType);
                }
                else
                {
                  mSqlString += "IDPRODUCTTYPE = NULL, ";
                }
                if (IdProduct > 0L)
                {
                  mSqlString += "IDPRODUCT = @IDP, ";
                  parameters.AddLong("IDP", IdProduct);
                }
                else
                {
                  mSqlString += "IDPRODUCT = NULL, ";
                }
                if (IdLimitTree > 0L)
                {
                  mSqlString += "IDLIMITTREE = @IDLT, ";
                  parameters.AddLong("IDLT", IdLimitTree);
                }
                else
                {
                  mSqlString += "IDLIMITTREE = NULL, ";
                }
                // The request type is always reset to NULL here. SaveRequestTypes runs later in
                // this method, after this statement.
                mSqlString += "IDREQUESTTYPE = NULL, ";
                if (LimitName.Length > 0)
                {
                  mSqlString += "LIMITNAME = @LNAME, ";
                  parameters.AddString("LNAME", LimitName);
                }
                else
                {
                  mSqlString += "LIMITNAME = NULL, ";
                }
                if (IdBankSystem > 0L)
                {
                  mSqlString += "IDBANKSYSTEM = @IDBS, ";
                  parameters.AddLong("IDBS", IdBankSystem);
                }
                else
                {
                  mSqlString += "IDBANKSYSTEM = NULL, ";
                }
                if (IdLimitCurrency > 0L)
                {
                  mSqlString += "IDLIMITCURRENCY = @IDCURR, ";
                  parameters.AddLong("IDCURR", IdLimitCurrency);
                }
                else
                {
                  mSqlString += "IDLIMITCURRENCY = NULL, ";
                }
                if (IdCommited > 0L)
                {
                  mSqlString += "IDCOMMITED = @IDCOM, ";
                  parameters.AddLong("IDCOM", IdCommited);
                }
                else
                {
                  mSqlString += "IDCOMMITED = NULL, ";
                }
                if (IdVariable > 0L)
                {
                  mSqlString += "IDVARIABLE = @IDVAR, ";
                  parameters.AddLong("IDVAR", IdVariable);
                }
                else
                {
                  mSqlString += "IDVARIABLE = NULL, ";
                }
                if (VariableDescr.Length > 0)
                {
                  mSqlString += "VARIABLEDESCR = @VARD, ";
                  parameters.AddString("VARD", VariableDescr);
                }
                else
                {
                  mSqlString += "VARIABLEDESCR = NULL, ";
                }
                if (IdCreditPurpose > 0L)
                {
                  mSqlString += "IDCREDITPURPOSE = @IDCPP, ";
                  parameters.AddLong("IDCPP", IdCreditPurpose);
                }
                else
                {
                  mSqlString += "IDCREDITPURPOSE = NULL, ";
                }
                if (IdWcFinSpec > 0L)
                {
                  mSqlString += "IDWCFINSPEC = @IDWFS, ";
                  parameters.AddLong("IDWFS", IdWcFinSpec);
                }
                else
                {
                  mSqlString += "IDWCFINSPEC = NULL, ";
                }
                if (SpecPartAgrmt.Length > 0)
                {
                  mSqlString += "SPECPARTAGRMT = @SPAR, ";
                  parameters.AddString("SPAR", SpecPartAgrmt);
                }
                else
                {
                  mSqlString += "SPECPARTAGRMT = NULL, ";
                }
                if (SpecInvest.Length > 0)
                {
                  mSqlString += "SPECINVEST = @SPI, ";
                  parameters.AddString("SPI", SpecInvest);
                }
                else
                {
                  mSqlString += "SPECINVEST = NULL, ";
                }
                if (FinInclVat.Length > 0)
                {
                  mSqlString += "FININCLVAT = @FIV, ";
                  parameters.AddString("FIV", FinInclVat);
                }
                else
                {
                  mSqlString += "FININCLVAT = NULL, ";
                }
                if (IdSpecFinancing > 0L)
                {
                  mSqlString += "IDSPECFINANCING = @IDSFI, ";
                  parameters.AddLong("IDSFI", IdSpecFinancing);
                }
                else
                {
                  mSqlString += "IDSPECFINANCING = NULL, ";
                }
                if (SpecWorks.Length > 0)
                {
                  mSqlString += "SPECWORKS = @SWO, ";
                  parameters.AddString("SWO", SpecWorks);
                }
                else
                {
                  mSqlString += "SPECWORKS = NULL, ";
                }
                if (SpecRE.Length > 0)
                {
                  mSqlString += "SPECRE = @SRE, ";
                  parameters.AddString("SRE", SpecRE);
                }
                else
                {
                  mSqlString += "SPECRE = NULL, ";
                }
                if (Purpose.Length > 0)
                {
                  mSqlString += "PURPOSE = @PURP, ";
                  parameters.AddString("PURP", Purpose);
                }
                else
                {
                  mSqlString += "PURPOSE = NULL, ";
                }
                if (IdRefinPurpRel > 0L)
                {
                  mSqlString += "IDREFINPURPREL = @IDRPR, ";
                  parameters.AddLong("IDRPR", IdRefinPurpRel);
                }
                else
                {
                  mSqlString += "IDREFINPURPREL = NULL, ";
                }
                if (IdRefinCreditor > 0L)
                {
                  mSqlString += "IDREFINCREDITOR = @IDRCR, ";
                  parameters.AddLong("IDRCR", IdRefinCreditor);
                }
                else
                {
                  mSqlString += "IDREFINCREDITOR = NULL, ";
                }
                if (SpecRefCredit.Length > 0)
                {
                  mSqlString += "SPECREFCREDIT = @SRCR, ";
                  parameters.AddString("SRCR", SpecRefCredit);
                }
                else
                {
                  mSqlString += "SPECREFCREDIT = NULL, ";
                }
                if (SpecOtherDrawdown.Length > 0)
                {
                  mSqlString += "SPECOTHERDRAWDOWN = @SODD, ";
                  parameters.AddString("SODD", SpecOtherDrawdown);
                }
                else
                {
                  mSqlString += "SPECOTHERDRAWDOWN = NULL, ";
                }
                if (SpecFinObject.Length > 0)
                {
                  mSqlString += "SPECFINOBJECT = @SFOB, ";
                  parameters.AddString("SFOB", SpecFinObject);
                }
                else
                {
                  mSqlString += "SPECFINOBJECT = NULL, ";
                }
                if (SpecReLand.Length > 0)
                {
                  mSqlString += "SPECRELAND = @SRL, ";
                  parameters.AddString("SRL", SpecReLand);
                }
                else
                {
                  mSqlString += "SPECRELAND = NULL, ";
                }
                if (SpecReBuild.Length > 0)
                {
                  mSqlString += "SPECREBUILD = @SRBD, ";
                  parameters.AddString("SRBD", SpecReBuild);
                }
                else
                {
                  mSqlString += "SPECREBUILD = NULL, ";
                }
                if (ProcessingFee.Length > 0)
                {
                  mSqlString += "PROCESSINGFEE = @PROCFEE, ";
                  parameters.AddString("PROCFEE", ProcessingFee);
                }
                else
                {
                  mSqlString += "PROCESSINGFEE = NULL, ";
                }
                if (IdProcessingFeeMaturity > 0L)
                {
                  mSqlString += "IDPROCFEEMATURITY = @IDPFM, ";
                  parameters.AddLong("IDPFM", IdProcessingFeeMaturity);
                }
                else
                {
                  mSqlString += "IDPROCFEEMATURITY = NULL, ";
                }
                if (IdProcessingFeeCurrency > 0L)
                {
                  mSqlString += "IDPROCFEECURRENCY = @IDPFC, ";
                  parameters.AddLong("IDPFC", IdProcessingFeeCurrency);
                }
                else
                {
                  mSqlString += "IDPROCFEECURRENCY = NULL, ";
                }
                if (ProcessingFeeNote.Length > 0)
                {
                  mSqlString += "PROCFEENOTE = @PFNOTE, ";
                  parameters.AddString("PFNOTE", ProcessingFeeNote);
                }
                else
                {
                  mSqlString += "PROCFEENOTE = NULL, ";
                }
                if (AdministrationFee.Length > 0)
                {
                  mSqlString += "ADMINISTRATIONFEE = @ADMINFEE, ";
                  parameters.AddString("ADMINFEE", AdministrationFee);
                }
                else
                {
                  mSqlString += "ADMINISTRATIONFEE = NULL, ";
                }
                if (IdAdministrationFeeCurrency > 0L)
                {
                  mSqlString += "IDADMINFEECURRENCY = @IDAFC, ";
                  parameters.AddLong("IDAFC", IdAdministrationFeeCurrency);
                }
                else
                {
                  mSqlString += "IDADMINFEECURRENCY = NULL, ";
                }
                if (IdAdministrationFeeMaturity > 0L)
                {
                  mSqlString += "IDADMINFEEMATURITY = @IDAFM, ";
                  parameters.AddLong("IDAFM", IdAdministrationFeeMaturity);
                }
                else
                {
                  mSqlString += "IDADMINFEEMATURITY = NULL, ";
                }
                if (AdministrationFeeNote.Length > 0)
                {
                  mSqlString += "ADMINFEENOTE = @AFNOTE, ";
                  parameters.AddString("AFNOTE", AdministrationFeeNote);
                }
                else
                {
                  mSqlString += "ADMINFEENOTE = NULL, ";
                }
                if (CommitementFee.Length > 0)
                {
                  mSqlString += "COMMITEMENTFEE = @COMMFEE, ";
                  parameters.AddString("COMMFEE", CommitementFee);
                }
                else
                {
                  mSqlString += "COMMITEMENTFEE = NULL, ";
                }
                if (IdCommitementFeeMaturity > 0L)
                {
                  mSqlString += "IDCOMMFEEMATURITY = @IDCFM, ";
                  parameters.AddLong("IDCFM", IdCommitementFeeMaturity);
                }
                else
                {
                  mSqlString += "IDCOMMFEEMATURITY = NULL, ";
                }
                if (CommitementFeeNote.Length > 0)
                {
                  mSqlString += "COMMFEENOTE = @CFNOTE, ";
                  parameters.AddString("CFNOTE", CommitementFeeNote);
                }
                else
                {
                  mSqlString += "COMMFEENOTE = NULL, ";
                }
                if (IdLendingPolicy > 0L)
                {
                  mSqlString += "IDLENDINGPOLICY = @IDLENPO, ";
                  parameters.AddLong("IDLENPO", IdLendingPolicy);
                }
                else
                {
                  mSqlString += "IDLENDINGPOLICY = NULL, ";
                }
                if (IdForbearance > 0L)
                {
                  mSqlString += "IDFORBEARANCE = @IDFBR, ";
                  parameters.AddLong("IDFBR", IdForbearance);
                }
                else
                {
                  mSqlString += "IDFORBEARANCE = NULL, ";
                }
                // Collateral is always written as NULL on update, whatever the Collateral property
                // holds.
                mSqlString += "COLLATERAL = NULL, ";
                if (IdLaw > 0L)
                {
                  mSqlString += "IDLAW = @IDLAW, ";
                  parameters.AddLong("IDLAW", IdLaw);
                }
                else
                {
                  mSqlString += "IDLAW = NULL, ";
                }
                if (OtherLaw.Length > 0)
                {
                  mSqlString += "OTHERLAW = @OTHLAW, ";
                  parameters.AddString("OTHLAW", OtherLaw);
                }
                else
                {
                  mSqlString += "OTHERLAW = NULL, ";
                }
                if (IdLanguage > 0L)
                {
                  mSqlString += "IDLANGUAGE = @IDLAN, ";
                  parameters.AddLong("IDLAN", IdLanguage);
                }
                else
                {
                  mSqlString += "IDLANGUAGE = NULL, ";
                }
                if (OtherLanguage.Length > 0)
                {
                  mSqlString += "OTHERLANGUAGE = @OTHLAN, ";
                  parameters.AddString("OTHLAN", OtherLanguage);
                }
                else
                {
                  mSqlString += "OTHERLANGUAGE = NULL, ";
                }
                if (NetMargin.Length > 0)
                {
                  mSqlString += "NETMARGIN = @NETMA, ";
                  parameters.AddString("NETMA", NetMargin);
                }
                else
                {
                  mSqlString += "NETMARGIN = NULL, ";
                }
                if (Specification.Length > 0)
                {
                  mSqlString += "SPECIFICATION = @SPECIF, ";
                  parameters.AddString("SPECIF", Specification);
                }
                else
                {
                  mSqlString += "SPECIFICATION = NULL, ";
                }
                if (ProcessingFeeDecsription.Length > 0)
                {
                  mSqlString += "PROCFEEDESCR = @PROCFEEDESCR, ";
                  parameters.AddString("PROCFEEDESCR", ProcessingFeeDecsription);
                }
                else
                {
                  mSqlString += "PROCFEEDESCR = NULL, ";
                }
                if (AdministrationFeeDescription.Length > 0)
                {
                  mSqlString += "ADMINFEEDESCR = @ADMINFEEDESCR, ";
                  parameters.AddString("ADMINFEEDESCR", AdministrationFeeDescription);
                }
                else
                {
                  mSqlString += "ADMINFEEDESCR = NULL, ";
                }
                // product template
                if (IdTemplate.HasValue)
                {
                  // The template ID is written when set and cleared otherwise. The template block
                  // further down compares it against existingDoc.
                  mSqlString += "IDPRODUCTTEMPLATE = @IDTEMPLATE, ";
                  parameters.AddString("IDTEMPLATE", IdTemplate.Value);
                }
                else
                {
                  mSqlString += "IDPRODUCTTEMPLATE = NULL, ";
                }
                if (IdGravity > 0)
                {
                  mSqlString += "IDGRAVITY = @IDGR, ";
                  parameters.AddLong("IDGR", IdGravity);
                }
                else
                {
                  mSqlString += "IDGRAVITY = NULL, ";
                }
                // Maturity and availability are updated for every limit, not only LC ones.
                // DateTime.MinValue means unset and becomes NULL.
                if (Maturity != DateTime.MinValue)
                {
                  mSqlString += "MATURITY = @MAT, ";
                  parameters.AddDateTime("MAT", Maturity);
                }
                else
                {
                  mSqlString += "MATURITY = NULL, ";
                }
                if (Availability != DateTime.MinValue)
                {
                  mSqlString += "AVAILABILITY = @AVA, ";
                  parameters.AddDateTime("AVA", Availability);
                }
                else
                {
                  mSqlString += "AVAILABILITY = NULL, ";
                }
                // Pricing is updated only for LC limits. For other limits the stored pricing
                // column is not touched.
                if (aIsLC)
                {
                  mSqlString += "PRICING = @PRIC, ";
                  parameters.AddString("PRIC", Pricing);
                }

                // Local authority is stored as 'Y' or NULL, never "N".
                if (LocalApprovalAuthority)
                {
                  mSqlString += "LOCALAUTHORITY = 'Y', ";
                }
                else
                {
                  mSqlString += "LOCALAUTHORITY = NULL, ";
                }
                // On update, the country of risk is written when it is zero or more.
                if (IdCountryOfRisk >= 0)
                {
                  mSqlString += "IDCOUNTRYOFRISK = @IDCRI, ";
                  parameters.AddLong("IDCRI", IdCountryOfRisk);
                }
                else
                {
                  mSqlString += "IDCOUNTRYOFRISK = NULL, ";
                }
                // A nullable relation with no value becomes NULL.
                if (IdLimitRelation.HasValue)
                {
                  mSqlString += "IDLIMITRELATION = @IDLIMITRELATION, ";
                  parameters.AddLong("IDLIMITRELATION", IdLimitRelation);
                }
                else
                {
                  mSqlString += "IDLIMITRELATION = NULL, ";
                }
                // GEMLIMIT, EXPORTNOTES and LIMITNAMEEDITED are always written, the last one as
                // "Y" or "N".
                mSqlString += "GEMLIMIT = @GEMLIMIT, ";
                parameters.AddString("GEMLIMIT", GEM);
                // existing limits
                mSqlString += "EXPORTNOTES = @EXPORTNOTES, ";
                parameters.AddString("EXPORTNOTES", ExportNotes);
                mSqlString += "LIMITNAMEEDITED = @LNAMEEDITED, ";
                parameters.AddString("LNAMEEDITED", LimitNameEdited ? "Y" : "N");
                // APPID is cleared only when oportunityChanged was set. That happens only inside
                // the shift block, so outside appointment or review APPID is left as stored.
                if (oportunityChanged)
                {
                  mSqlString += "APPID = NULL, ";
                }

                // This fixed tail has no trailing comma, so it closes the comma-separated list.
                // Any later clause must begin with ", " the way OPCE and IDSPPISTATE do.
                mSqlString += "WCV_CZK = NULL, UNSECURED = NULL, OPORTUNITY = @OPORTUNITY, IDOPORTUNITY = @IDOPORTUNITY";
                parameters.AddString("OPORTUNITY", this.Oportunity);
                parameters.AddString("IDOPORTUNITY", this.IdOportunity);

                mSqlString += ", OPCE = @OPC";
                parameters.AddString("OPC", IsOpce ? "Y" : "N");

                // The SPPI state is written when set and cleared otherwise.
                if (IdSPPIState != null)
                {
                  mSqlString += ", IDSPPISTATE = @IDSPPISTATE";
                  parameters.AddLong("IDSPPISTATE", IdSPPIState);
                }
                else
                {
                  mSqlString += ", IDSPPISTATE = NULL";
                }

                // The update targets only the property row of this document item.
                mSqlString += " WHERE IDDOCUMENTITEM = @ID";
                parameters.AddLong("ID", result);

                DB.ExecuteNonQuery(mSqlString, parameters);
              }
            }
          }

          // Item types 100803 and 100802 store the NWU ID, and 100802 also stores the NWU partner
          // string. These properties are written whether or not the lending policy table was
          // given.
          if (IdDocumentItemType == 100803L || IdDocumentItemType == 100802L)
          {
            SaveProperty("IDNWU", mLimit_DR.IDNWU, PROPERTYVALUETYPE_LONG);
            if (IdDocumentItemType == 100802L)
            {
              SaveProperty("NWUPARTNER", mLimit_DR.NWUPARTNER, PROPERTYVALUETYPE_STRING);
            }
          }

          // Each partner on the limit needs an overdrawing row for the document that is valid now.
          // One is inserted only when none exists, so repeated saves do not duplicate it.
          if (mPartners != null && mPartners.Rows.Count > 0)
          {
            foreach (DataRow row in mPartners.Rows)
            {
              // The check counts overdrawing rows for this document and partner whose validity
              // interval contains the current time.
              mSqlString = "SELECT COUNT(1) FROM ID_OVERDRAWING WHERE IDDOCUMENT = @IDDOC AND IDPARTNER = @IDP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
              ParameterCollection parameters = new ParameterCollection(DB);
              parameters.AddLong("IDDOC", IdDocument);
              parameters.AddLong("IDP", row["IDPARTNER"]);
              parameters.AddDateTime("NOW", DateTime.Now);
              // Zero valid rows leads to an insert valid from now to Lib.sMaxDate. A row that has
              // already expired counts as missing.
              if (DB.GetLongResult(mSqlString, parameters) == 0)
              {
                mSqlString = "INSERT INTO ID_OVERDRAWING (IDOVERDRAWING, IDDOCUMENT, IDPARTNER, VALIDFROM, VALIDTO, CREATEDBY, CREATEDAT) " +
                             "VALUES (ID_OVERDRAWING_SEQ.NEXTVAL, @IDDOC, @IDP, @NOW, @MAXDATE, @U, @NOW)";
                parameters = new ParameterCollection(DB);
                parameters.AddLong("IDDOC", IdDocument);
                parameters.AddLong("IDP", row["IDPARTNER"]);
                parameters.AddDateTime("MAXDATE", Lib.sMaxDate);
                parameters.AddString("U", aUserName);
                parameters.AddDateTime("NOW", DateTime.Now);
                DB.ExecuteNonQuery(mSqlString, parameters);
              }
            }
          }

          // Every successful save marks the item as manually set.
          SaveProperty("ISMANUALLYSET", "Y", PROPERTYVALUETYPE_BOOLCHAR);

          // mID is set to the saved ID here. The handlers below pass mID, so they see the new ID
          // even on a first save.
          mID = result;
        }

        // LimitChange runs for every item type and every result, with the rate date passed in by
        // the caller.
        LimitChange(IdDocument, aUserName, aDateForRate);

        if (IdDocumentItemType == 100800L || IdDocumentItemType == 100802L)
        {
          // These handlers run only when the lending policy table was given, the same condition
          // that allowed the property-row write. SaveRequestTypes receives the shift state and the
          // pre-save limit so it can compare against them.
          if (aLendingPolicyDeviations != null)
          {
            // nastaveni RequestType (corporate/MBI)
            SaveRequestTypes(aUserName, rsInAppointment, rsInReview, shiftId, existingDoc);

            // nastaveni lendingpolicies
            SaveLendingPolicyDeviations(DB,
                                        mID,
                                        aLendingPolicyDeviations,
                                        IdLendingPolicy,
                                        aUserName,
                                        mLanguage);

            // nastaveni forbearance flags
            SaveForbearanceFlags(DB,
                                 mID,
                                 aForbearanceFlags,
                                 IdForbearance,
                                 aUserName,
                                 mLanguage);

            // ulozeni signed partners
            SaveSignedPartners(DB,
                               mWfDB,
                               mID,
                               aSignedPartners,
                               aUserName);

            #region funkce handleSublimits()

            // The frame model saves drawing products and partner relations. The non-short-circuit
            // | makes each save run even when the flag is already true. Either result can turn
            // readForbearanceFlags on, and SaveDrawingProducts may also set the LC date flags
            // through ref.
            if (isFrameAsync)
            {
              // create/save drawing limits, products
              readForbearanceFlags = readForbearanceFlags |
                SaveDrawingProducts(DB,
                                    mWfDB,
                                    mID,
                                    aSublimits,
                                    aUserName,
                                    mLanguage,
                                    IsTemplateEnabled && IdTemplate.HasValue,
                                    ref LCMaturityChanged,
                                    ref LCAvailabilityChanged,
                                    aIsLC);

              // save start limit/drawing rel
              readForbearanceFlags = readForbearanceFlags |
                SaveDrawingPartnerRels(DB,
                                       mWfDB,
                                       mID,
                                       aSublimitsRels,
                                       aUserName,
                                       mLanguage,
                                       IsTemplateEnabled && IdTemplate.HasValue);
            }
            else
            {
              // Without the frame model, any drawing products of this limit are removed.
              RemoveDrawingsProducts(DB, mID, aUserName);
            }

            #endregion

            // vymaz vsetkych wcv zlozek
            if (readForbearanceFlags || readLendingPolicyDeviations || aChangeInDrawings != null)
            {
              // The WCV data of the document is deleted whenever the product, amounts, currency or
              // drawings changed, so it is rebuilt from the new state.
              isrCollateralSheetNew.DeleteWcvArl(DB, IdDocument);
            }

            // A product change rebuilds the mandatory attribute groups for the whole product,
            // using the frame or non-frame variant.
            if (readLendingPolicyDeviations)
            {
              if (isFrameAsync)
              {
                AddMandatoryAttrGroupsForProductFrame(aUserName);
              }
              else
              {
                AddMandatoryAttrGroupsForProduct(aUserName);
              }
            }
            else
            {
              // Without a product change, only drawings listed in aChangeInDrawings get their
              // mandatory groups. Each key and value pair is passed through unchanged.
              if (aChangeInDrawings != null)
              {
                if (isFrameAsync)
                {
                  foreach (KeyValuePair<long, long> data in aChangeInDrawings)
                  {
                    AddMandatoryAttrGroupsForNewDrawingFrame(data.Key, data.Value,
                                                           aUserName);
                  }
                }
                else
                {
                  foreach (KeyValuePair<long, long> data in aChangeInDrawings)
                  {
                    AddMandatoryAttrGroupsForNewDrawing(data.Key, data.Value,
                                                      aUserName);
                  }
                }
              }

              // In the frame model, the product level groups are also refreshed after the drawing
              // updates.
              if (isFrameAsync)
              {
                AddMandatoryAttrGroupsForProductFrame(aUserName);
              }
            }
          }
        }

        #region AddLimitInProductTemplate

        // Strom atributových skupin šablony
        if (IdDocumentItemType == 100800L || IdDocumentItemType == 100802L)
        {
          // Template attribute groups are rebuilt only for a new item or when the template differs
          // from the stored one. Example: stored template set, current none means clear only;
          // stored none, current set means fill only.
          if ((existingDoc == null) || !existingDoc.IdTemplate.Equals(IdTemplate))
          {
            // The old template's attribute groups are cleared first, so those from two templates
            // never overlap.
            if (existingDoc != null && existingDoc.IdTemplate != null)
            {
              ProductTemplate.ClearLimitByTemplate(DB, ID, aUserName);
            }

            // The limit is filled from the new template only when one is set.
            if (IdTemplate.HasValue)
            {
                ProductTemplate.FillLimitByTemplate(DB, IdTemplate.Value, ID, aUserName);
            }
          }
        }

        #endregion

        // The LC attribute writes below depend on the flags worked out on the property-row path,
        // so they run only under the same condition.
        if ((IdDocumentItemType == 100800L || IdDocumentItemType == 100802L) && aLendingPolicyDeviations != null)
        {
          // LC

          if (aIsLC)
          {
            // For LC limits, each changed value (maturity, availability or pricing) is written
            // separately. The frame model writes into the drawing product rows; otherwise the
            // non-frame variant writes at limit level.
            if (isFrameAsync)
            {
              // The drawing products are read after the drawing saves above, so the attributes go
              // to the current set of drawings.
              DataTable drawingProducts = GetDrawingProducts(DB, ID, "CZ");

              if (LCMaturityChanged)
              {
                WriteLcValueToAttrFrame(LC_VALUETYPE.MATURITY, drawingProducts, rsInAppointment, rsInReview, shiftId, aUserName);
              }
              if (LCAvailabilityChanged)
              {
                WriteLcValueToAttrFrame(LC_VALUETYPE.AVAILABILITY, drawingProducts, rsInAppointment, rsInReview, shiftId, aUserName);
              }
              if (LCPricingChanged)
              {
                WriteLcValueToAttrFrame(LC_VALUETYPE.PRICING, drawingProducts, rsInAppointment, rsInReview, shiftId, aUserName);
              }
            }
            else
            {
              if (LCMaturityChanged)
              {
                WriteLcValueToAttr(LC_VALUETYPE.MATURITY, rsInAppointment, rsInReview, shiftId, aUserName);
              }
              if (LCAvailabilityChanged)
              {
                WriteLcValueToAttr(LC_VALUETYPE.AVAILABILITY, rsInAppointment, rsInReview, shiftId, aUserName);
              }
              if (LCPricingChanged)
              {
                WriteLcValueToAttr(LC_VALUETYPE.PRICING, rsInAppointment, rsInReview, shiftId, aUserName);
              }
            }
          }
          else if (isFrameAsync)
          {
            // For frame limits that are not LC, this runs only after a product change or a drawing
            // change.
            if (readLendingPolicyDeviations || aChangeInDrawings != null)
            {
              // For a product whose list code is "C_TC_P_103_UFN", availability and maturity are
              // both set to the fixed date built below and written into the drawing attributes.
              // This changes the in-memory properties only.
              if (RM.ListDb.GetListCode(IdProduct) == "C_TC_P_103_UFN")
              {
                // The same date object is assigned to both Availability and Maturity before both
                // frame writes.
                DateTime dateUFN = new DateTime(2099, 12, 31);
                Availability = dateUFN;
                Maturity = dateUFN;
                DataTable drawingProducts = GetDrawingProducts(DB, ID, "CZ");
                WriteLcValueToAttrFrame(LC_VALUETYPE.MATURITY, drawingProducts, rsInAppointment, rsInReview, shiftId, aUserName);
                WriteLcValueToAttrFrame(LC_VALUETYPE.AVAILABILITY, drawingProducts, rsInAppointment, rsInReview, shiftId, aUserName);
              }
            }
          }
        }

        #region handle dossier for Risk
        // The limit is flagged as changed, and the process gravity of the folder is recalculated
        // for this document, on every successful path.
        SetLimitChanged(DB, ID, true);
        isrEssApprovalFolder.SetProcessGravity(DB, isrFolder.GetIdFolderOfDocument(DB, IdDocument), IdDocument);
        // jsme-li v transakci tak commit jinak uz je to komitnute pres document.Save()
        if (transaction)
        {
          // The commit happens only when this call's BeginTransaction returned true. Otherwise
          // everything above stays in the outer transaction.
          DB.CommitTransaction();
        }
        #endregion

        // The returned value is the ID from base.Save, or its non-positive result when that save
        // did not succeed.
        return result;
      }
      catch (Exception ex)
      {
        // Rollback follows the same ownership rule as the commit: only a transaction this call
        // opened is rolled back here.
        if (transaction)
        {
          try
          {
            // A failure during rollback is swallowed, so the exception thrown below still carries
            // the original error.
            DB.RollbackTransaction();
          }
          catch
          {
            // ignored
          }
        }
        // Any failure is rethrown with a "SaveLimit failed: " prefix, and the original exception
        // is kept as the inner exception.
        throw new Exception("SaveLimit failed: " + ex.Message, ex);
      }
    }
  }
}
