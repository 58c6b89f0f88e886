using System;
using System.Data;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase;

namespace cz.belletix.ISRCorporateBase
{
    /// <summary>
    ///  Krok analýzy nad limitem
    /// </summary>
    public class isrStep : isrObject
    {
        public TypedDataSets.tdsIsrStep DS;
        /// <summary>
        /// Always row 0 of the table. After a Load that found no row the table is empty, so this
        /// and every property built on it throws until a row exists.
        /// </summary>
        public TypedDataSets.tdsIsrStep.tblIsrStepRow DR { get { return DS.tblIsrStep[0]; } }
        /// <summary>
        /// The flag is only ever raised, never cleared: setting a value back to what it was still
        /// leaves mIsChanged true. The comparison must run before the assignment.
        /// </summary>
        public long IdStepType { get { return DR.IDSTEPTYPE; } set { mIsChanged = mIsChanged || (value != DR.IDSTEPTYPE); DR.IDSTEPTYPE = value; } }
        public string StepTypeCode { get { return DR.STEPTYPECODE; } }
        public string StepTypeName { get { return DR.STEPTYPENAME; } }
        public long IdStepGroup { get { return DR.IDSTEPGROUP; } set { mIsChanged = mIsChanged || (value != DR.IDSTEPGROUP); DR.IDSTEPGROUP = value; } }
        public long IdApprovalProcedure { get { return DR.IDAPPROVALPROCEDURE; } set { mIsChanged = mIsChanged || (value != DR.IDAPPROVALPROCEDURE); DR.IDAPPROVALPROCEDURE = value; } }
        public long IdStepState { get { return DR.IDSTEPSTATETYPE; } set { mIsChanged = mIsChanged || (value != DR.IDSTEPSTATETYPE); DR.IDSTEPSTATETYPE = value; } }
        public string StepStateCode { get { return DR.STEPSTATECODE; } }
        public string StepStateName { get { return DR.STEPSTATENAME; } }
        public string Code { get { return DR.CODE; } set { mIsChanged = mIsChanged || (value != DR.CODE); DR.CODE = value; } }
        public string Name { get { return DR.NAME; } set { mIsChanged = mIsChanged || (value != DR.NAME); DR.NAME = value; } }
        public string Note { get { return DR.NOTE; } set { mIsChanged = mIsChanged || (value != DR.NOTE); DR.NOTE = value; } }
        public DateTime Closed { get { return DR.CLOSED; } set { mIsChanged = mIsChanged || (value != DR.CLOSED); DR.CLOSED = value; } }
        public string CreatedBy { get { return DR.CREATEDBY; } }
        public DateTime CreatedAt { get { return DR.CREATEDAT; } }
        public string LastlyEditedBy { get { return DR.LASTLYEDITEDBY; } }
        public DateTime LastlyEditedAt { get { return DR.LASTLYEDITEDAT; } }
        public string ApproveStatus { get { return DR.APPROVESTATUS; } }

        /// <summary>
        /// Konstruktor pro nový krok
        /// </summary>
        /// <param name="DBLib"></param>
        public isrStep(DBLib DBLib) : base(DBLib)
        {
            // A new step gets exactly one empty row so DR and the property accessors work before
            // anything is loaded.
            createNewDsRow();
        }

        /// <summary>
        /// Konstruktor pro stávající krok (načte se dle ID IDSTEP)
        /// </summary>
        /// <param name="DBLib"></param>
        /// <param name="ID"></param>
        public isrStep(DBLib DBLib, long ID) : base(DBLib, ID)
        {
        }

        /// <summary>
        /// Vytvoření nového prázdného DS. Používá se u nového kroku
        /// </summary>
        protected override void createNewDsRow()
        {
            DS = new TypedDataSets.tdsIsrStep();
            TypedDataSets.tdsIsrStep.tblIsrStepRow newDR;
            newDR = DS.tblIsrStep.NewtblIsrStepRow();
            DS.tblIsrStep.AddtblIsrStepRow(newDR);
            // Runs after the row is added, so the new row is part of the data set it is given.
            JamesBase.jmsObject.ReplaceDBNulls(DS);
        }

        /// <summary>
        /// Definice jména entity, která odpovídá Oracle tabulce.
        /// </summary>
        protected override void setMyEntity()
        {
            // Same table that Load reads from.
            mEntity = "RM_STEP";
        }

        /// <summary>
        /// Načte obsah kroku z databáze.
        /// </summary>
        public override bool Load(Int64 aId)
        {
            // Raised before the query, so it fires even when the load then fails.
            CallLoadEvent(this);
            // Both joins are inner. A step whose type or state has no matching row returns no row,
            // and Load reports it as not found.
            mSqlString = "SELECT S.*, ST.CODE STEPTYPECODE, ST.NAME STEPTYPENAME, SS.CODE STEPSTATECODE, SS.NAME STEPSTATENAME "
                        + "FROM RM_STEP S "
                        + "JOIN RM_STEPTYPE ST ON (S.IDSTEPTYPE = ST.IDSTEPTYPE) "
                        + "JOIN RM_STEPSTATETYPE SS ON (S.IDSTEPSTATETYPE = SS.IDSTEPSTATETYPE) "
                        + "WHERE S.IDSTEP = @ID";
            ParameterCollection param = new ParameterCollection(DB);
            param.AddLong("ID", aId);

            // The previous data set is dropped before filling. A failed load leaves an empty
            // table, not the old data.
            DS = new TypedDataSets.tdsIsrStep();
            DB.FillDataTable(DS.tblIsrStep, mSqlString, param);
            JamesBase.jmsObject.ReplaceDBNulls(DS);

            // Exactly one row counts as loaded; zero rows resets the ID to 0.
            if (DS.tblIsrStep.Rows.Count == 1)
            {
                mID = aId;
                mIsLoaded = true;
                return true;
            }
            else
            {
                mID = 0;
                mIsLoaded = false;
                return false;
            }
        }

        /// <summary>
        /// Metoda nemá být použita! Je překrytá další metodou, která musí být použita.
        /// </summary>
        /// <returns>Vždy 0</returns>
        [Obsolete("Použijte metodu Save(Int64 aIdUser, string aUser)", true)]
        public override long Save()
        {
            // The attribute stops compiled calls through this type, but calls through the base
            // type still reach this and get 0.
            return 0;
        }

        /// <summary>
        /// Uložení kroku není implementováno, metoda vždy vyhodí výjimku.
        /// </summary>
        /// <param name="aIdUser">Id uživatele, který ukládá provedené změny</param>
        /// <param name="aUser">Jméno uživatele, který ukládá provedené změny</param>
        /// <returns>Nevrací nic, vždy vyhodí výjimku</returns>
        public long Save(long aIdUser, string aUser)
        {
            throw new Exception("Method is not implemented");
        }

        /// <summary>
        /// Metoda vrací nové ID pro tento krok z DB sekvence RM_STEP_SEQ.
        /// </summary>
        /// <returns></returns>
        protected long setNewId()
        {
            mSqlString = "SELECT RM_STEP_SEQ.NEXTVAL FROM DUAL";
            DataTable t = new DataTable();
            ParameterCollection param = new ParameterCollection(DB);
            DB.FillDataTable(t, mSqlString, param);
            // Each call takes a new value from the sequence, even if it is never saved.
            mID = Convert.ToInt64(t.Rows[0]["NEXTVAL"]);
            return ID;
        }

        /// <summary>
        /// Metoda kontroluje, že uživatel má právo tento krok provést.
        /// </summary>
        /// <param name="aIdUser"></param>
        /// <param name="aActCode"></param>
        /// <returns></returns>
        public bool IsUserAllowedToActStep(long aIdUser, string aActCode)
        {
            return IsUserAllowedToActStep(this.ID, aIdUser, aActCode);
        }

        /// <summary>
        /// Kontrola práva uživatele na provedení kroku; provedení je vždy povoleno.
        /// </summary>
        /// <param name="aIdStep"></param>
        /// <param name="aIdUSer"></param>
        /// <param name="aActCode"></param>
        /// <returns></returns>
        public static bool IsUserAllowedToActStep(long aIdStep, long aIdUSer, string aActCode)
        {
            // None of the arguments are read.
            return true;
        }

        public static bool IsStepsSameTemplate(DBLib aWfDb, long aIdStep1, long aIdStep2)
        {
            // Non-positive IDs never match anything. Equal IDs match without touching the
            // database.
            if (aIdStep1 <= 0 || aIdStep2 <= 0)
                return false;
            else if (aIdStep1 == aIdStep2)
                return true;
            else
            {
                // Each step is loaded separately, so this costs two database reads.
                wfStep Step1 = new wfStep(aWfDb, aIdStep1);
                wfStep Step2 = new wfStep(aWfDb, aIdStep2);
                return (Step1.IdStepTemplate == Step2.IdStepTemplate);
            }
        }
    }
}
