using System;
using System.Data;

namespace cz.belletix.ISRCorporateBase {
    public class OtazkyRadek {
        /// <summary>
        /// Primární klíč
        /// </summary>
        public long IdSPPIQuestion { get; set; }
        /// <summary>
        /// Zkrácený název
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Text otázky
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Nápověda
        /// </summary>
        public string Helptext { get; set; }
        public string BMTAnswer { get; set; }
        /// <summary>
        /// Pořadové číslo
        /// </summary>
        public int OrderNum { get; set; }
        /// <summary>
        /// Platnost odpovědi - od
        /// </summary>
        public DateTime ValidFrom { get; set; }
        /// <summary>
        /// Platnost odpovědi - do
        /// </summary>
        public DateTime ValidTo { get; set; }
        /// <summary>
        /// Flag modifikace
        /// </summary>
        public string Modify { get; set; }

        /// <summary>
        /// Konstruktor třídy
        /// </summary>
        public OtazkyRadek() {
            IdSPPIQuestion = 0;
            // Texts start as "" rather than null, matching what the DataRow constructor gives for
            // DBNull.
            Name = "";
            Text = "";
            Helptext = "";
            BMTAnswer = "";
            OrderNum = 0;
            // ValidFrom and ValidTo are not assigned here or in the DataRow constructor, so they
            // keep DateTime.MinValue until set.
            Modify = "";
        }

        /// <summary>
        /// Konstruktor třídy s parametrem datový řádek
        /// </summary>
        public OtazkyRadek(DataRow dr) {
            // Convert.ToInt64 and Convert.ToInt32 throw InvalidCastException on a DBNull key or
            // order number, so the row must carry non-null IDSPPIQUESTION and ORDERNUM. Any
            // missing column makes the indexer throw ArgumentException.
            IdSPPIQuestion = Convert.ToInt64(dr["IDSPPIQUESTION"]);
            // ToString on a DBNull text column yields an empty string, so null texts arrive as ""
            // as in the parameterless constructor.
            Name = dr["NAMECZ"].ToString();
            Text = dr["TEXT"].ToString();
            Helptext = dr["HELPTEXT"].ToString();
            BMTAnswer = dr["BMTANSWER"].ToString();
            OrderNum = Convert.ToInt32(dr["ORDERNUM"]);
            // The row's Modify column is copied as is; the flag is not reset on load.
            Modify = dr["Modify"].ToString();
        }
    }

    public class RequestTypeRadek {

        public long IdSPPIRequestType { get; set; }

        public Boolean SPPIRequired { get; set; }
        /// <summary>
        /// Flag modifikace
        /// </summary>
        public string Modify { get; set; }

        /// <summary>
        /// Konstruktor třídy
        /// </summary>
        public RequestTypeRadek() {
            // Unlike the other records, this one has no DataRow constructor, so callers fill every
            // property themselves.
            IdSPPIRequestType = 0;
            SPPIRequired = false;
            Modify = "";
        }
    }

    public class ProduktyRadek {

        public long IdSPPIProduct { get; set; }

        public long IdSPPIProductType { get; set; }

        public string SPPIProductTypeName { get; set; }

        /// <summary>
        /// Flag modifikace
        /// </summary>
        public string Modify { get; set; }

        public Boolean OpceInLimit { get; set; }

        /// <summary>
        /// Konstruktor třídy
        /// </summary>
        public ProduktyRadek() {
            // No DataRow constructor exists here either; callers set the ids, name, OpceInLimit
            // and Modify directly.
            IdSPPIProduct = 0;
            IdSPPIProductType = 0;
            SPPIProductTypeName = "";
            OpceInLimit = false;
            Modify = "";
        }
    }

    public class HelptextRadek {
        /// <summary>
        /// Primární klíč
        /// </summary>
        public long IdHelptext { get; set; }
        /// <summary>
        /// Kód nápovědy
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Nápověda
        /// </summary>
        public string Helptext { get; set; }
        /// <summary>
        /// Platnost odpovědi - od
        /// </summary>
        public DateTime ValidFrom { get; set; }
        /// <summary>
        /// Platnost odpovědi - do
        /// </summary>
        public DateTime ValidTo { get; set; }
        /// <summary>
        /// Flag modifikace
        /// </summary>
        public string Modify { get; set; }

        /// <summary>
        /// Konstruktor třídy
        /// </summary>
        public HelptextRadek() {
            IdHelptext = 0;
            Code = "";
            Helptext = "";
            // ValidFrom and ValidTo stay at DateTime.MinValue; neither constructor assigns them.
            Modify = "";
        }

        /// <summary>
        /// Konstruktor třídy s parametrem datový řádek
        /// </summary>
        public HelptextRadek(DataRow dr) {
            // Only the key goes through Convert.ToInt64, which throws on DBNull; null text columns
            // become "" through ToString.
            IdHelptext = Convert.ToInt64(dr["IDHELPTEXT"]);
            Code = dr["CODE"].ToString();
            Helptext = dr["HELPTEXT"].ToString();
            Modify = dr["Modify"].ToString();
        }
    }
}
