// Stand-in for the collateral register client (RB.Isor.KartaZajisteni.Bll): the factory that hands
// out the register's database wrapper and its entities. The register's tables (db/isr/63_kz.sql)
// live in the ISR database here, so the wrapper opens the connection named "ISR" in the host's
// application configuration file (read as a file, as cz.belletix.isor.Frame.Db does).
using System;
using System.Configuration;
using cz.belletix.db;
using RB.Isor.KartaZajisteni.Data;

namespace RB.Isor.KartaZajisteni.Bll
{
    public static class ObjectFactory
    {
        [ThreadStatic]
        private static DBLib_Wrapper sDbLibWrapper;

        /// <summary>The register's database wrapper of this thread, opened on first use; its
        /// transaction spans the register calls made between BeginTransaction and
        /// Commit/RollbackTransaction.</summary>
        public static DBLib_Wrapper DbLibWrapper
        {
            get
            {
                if (sDbLibWrapper == null)
                {
                    ConnectionStringSettings lSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings["ISR"];
                    if (lSettings == null)
                        throw new ConfigurationErrorsException("No connection string 'ISR' for the collateral register.");
                    sDbLibWrapper = new DBLib_Wrapper(new DBLib(lSettings.ConnectionString));
                }
                return sDbLibWrapper;
            }
        }

        /// <summary>The card aIdZajisteni as the register's entity; with aActual its current
        /// version. Throws when the register has no such card.</summary>
        public static Zajisteni GetZajisteni(DBLib aDb, long aIdZajisteni, bool aActual, string aCodeLanguage)
        {
            long lId = aActual ? Registr.CurrentId(aDb, aIdZajisteni) : aIdZajisteni;
            Zajisteni lZajisteni = new Zajisteni();
            lZajisteni.Id = lId;
            lZajisteni.Nazev = Convert.ToString(Registr.Row(aDb, lId)["NAZEV"]);
            return lZajisteni;
        }
    }

    /// <summary>The register's database and its transaction.</summary>
    public class DBLib_Wrapper
    {
        private readonly DBLib mDBLib;

        public DBLib_Wrapper(DBLib aDBLib)
        {
            mDBLib = aDBLib;
        }

        public DBLib DBLib { get { return mDBLib; } }

        /// <summary>True only when this call opened the transaction (as DBLib.BeginTransaction).</summary>
        public bool BeginTransaction()
        {
            return mDBLib.BeginTransaction();
        }

        public void CommitTransaction()
        {
            mDBLib.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            mDBLib.RollbackTransaction();
        }
    }
}
