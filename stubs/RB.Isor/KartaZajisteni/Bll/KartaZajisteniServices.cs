// Stand-in for the collateral register client (RB.Isor.KartaZajisteni.Bll): the register's
// services as the web application calls them with the register's database wrapper (its
// transaction, when the caller opened one, spans the calls). Each call that writes runs in that
// transaction or, without one, in its own. The code language is accepted and not needed: the
// register's answers carry codes, not names.
using System;
using System.Collections.Generic;
using System.Data;
using cz.belletix.db;
using Oracle.DataAccess.Client;
using RB.Isor.Common.Data;
using RB.Isor.KartaZajisteni.Data;
using RB.Isor.KartaZajisteni.Data.Ciselniky;
using RB.Isor.KartaZajisteni.Data.Common;

namespace RB.Isor.KartaZajisteni.Bll
{
    public static class KartaZajisteniServices
    {
        /// <summary>The card version aIdZajisteni, or with aActual the current version of its card.
        /// Throws when the register has no such card.</summary>
        public static ZajisteniSerializable GetDetailExternalByIdZajisteni(DBLib_Wrapper aDbWrapper, DBLib aDb, long aIdZajisteni, bool aActual, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            return Registr.Load(lDb, aActual ? Registr.CurrentId(lDb, aIdZajisteni) : aIdZajisteni);
        }

        /// <summary>The current version of the card aKodZajisteni. Throws when there is none.</summary>
        public static ZajisteniSerializable GetDetailExternalByKodZajisteni(DBLib_Wrapper aDbWrapper, DBLib aDb, string aKodZajisteni, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            return Registr.Load(lDb, Registr.CurrentId(lDb, aKodZajisteni));
        }

        /// <summary>Validates the current versions aIdsZajisteni ("A" becomes "O").</summary>
        public static void Validate(DBLib_Wrapper aDbWrapper, DBLib aDb, List<long> aIdsZajisteni, long aIdUser, Ciselnik_Uloha.Uloha aUloha, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            lDb.InTransaction(() =>
            {
                foreach (long lId in aIdsZajisteni)
                    Registr.Validate(lDb, lId, aIdUser);
            });
        }

        /// <summary>Makes a new version ("A") of each current validated version aIdsZajisteni;
        /// returns the pairs (asked id, new version's id) in the order asked.</summary>
        public static List<Pair<long, long>> NewVersion(DBLib_Wrapper aDbWrapper, DBLib aDb, List<long> aIdsZajisteni, long aIdUser, Ciselnik_Uloha.Uloha aUloha, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            List<Pair<long, long>> lPairs = new List<Pair<long, long>>();
            lDb.InTransaction(() =>
            {
                foreach (long lId in aIdsZajisteni)
                    lPairs.Add(new Pair<long, long>(lId, Registr.NewVersion(lDb, lId, aIdUser)));
            });
            return lPairs;
        }

        /// <summary>Locks the current versions aIdsZajisteni for aIdUser and the task aUloha;
        /// throws for a version another user holds locked.</summary>
        public static void Locks(DBLib_Wrapper aDbWrapper, DBLib aDb, List<long> aIdsZajisteni, long aIdUser, Ciselnik_Uloha.Uloha aUloha)
        {
            DBLib lDb = aDbWrapper.DBLib;
            lDb.InTransaction(() =>
            {
                foreach (long lId in aIdsZajisteni)
                    Registr.Lock(lDb, lId, aIdUser, (long)aUloha);
            });
        }

        /// <summary>Releases aIdUser's locks of aIdsZajisteni; throws for a version another user
        /// holds locked.</summary>
        public static void Unlocks(DBLib_Wrapper aDbWrapper, DBLib aDb, List<long> aIdsZajisteni, long aIdUser, Ciselnik_Uloha.Uloha aUloha)
        {
            DBLib lDb = aDbWrapper.DBLib;
            lDb.InTransaction(() =>
            {
                foreach (long lId in aIdsZajisteni)
                    Registr.Unlock(lDb, lId, aIdUser);
            });
        }

        /// <summary>Writes the content of aZaj into the current version aIdZajisteni, which is
        /// being updated ("A") and locked by aIdUser. The card's links are not touched.</summary>
        public static void Update(DBLib_Wrapper aDbWrapper, DBLib aDb, long aIdZajisteni, long aIdUser, Ciselnik_Uloha.Uloha aUloha, ZajisteniSerializable aZaj, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            lDb.InTransaction(() => Registr.Save(lDb, aIdZajisteni, aIdUser, aZaj));
        }

        /// <summary>
        /// Removes the given links from each card version. A validated version ("O") gets a new
        /// version first and the links are removed there; the answer pairs the id asked with the
        /// new version's id for those cards.
        /// </summary>
        public static CollLimitsRetVal DelCollLimits(DBLib_Wrapper aDbWrapper, DBLib aDb, long aIdUser, Ciselnik_Uloha.Uloha aUloha, List<CollLimitsZajisteniLimityDluzniciSimple> aCollLimits, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            CollLimitsRetVal lRetVal = new CollLimitsRetVal();
            lDb.InTransaction(() =>
            {
                foreach (CollLimitsZajisteniLimityDluzniciSimple lColl in aCollLimits)
                {
                    DataRow lRow = Registr.Row(lDb, lColl.IdZajisteni);
                    Registr.CheckCurrent(lRow);
                    Registr.CheckNotLockedByOther(lRow, aIdUser);
                    long lIdZajisteni = lColl.IdZajisteni;
                    if (Registr.Text(lRow["STAVZAJISTENIKOD"]) == Registr.STAV_OVERENE)
                    {
                        lIdZajisteni = Registr.NewVersion(lDb, lColl.IdZajisteni, aIdUser);
                        lRetVal.seznamPuvodnichIdZajisteni.Add(lColl.IdZajisteni);
                        lRetVal.seznamAktualnichIdZajisteni.Add(lIdZajisteni);
                    }
                    Registr.EndLinks(lDb, lIdZajisteni, lColl.LimityDluznici, aIdUser);
                }
            });
            return lRetVal;
        }

        /// <summary>
        /// Sets the given links on each card version, which must be current and being updated
        /// ("A"): a link with an Id rewrites that link, the others are added. A link without a
        /// process takes the folder aIdFolder / aFolderCode.
        /// </summary>
        public static void SetCollLimits(DBLib_Wrapper aDbWrapper, DBLib aDb, int aIdFolder, string aFolderCode, long aIdUser, Ciselnik_Uloha.Uloha aUloha, List<CollLimitsZajisteniLimityDluznici> aCollLimits, string aCodeLanguage)
        {
            DBLib lDb = aDbWrapper.DBLib;
            lDb.InTransaction(() =>
            {
                foreach (CollLimitsZajisteniLimityDluznici lColl in aCollLimits)
                {
                    Registr.CheckEditable(lDb, lColl.IdZajisteni, aIdUser);
                    Registr.WriteLinks(lDb, lColl.IdZajisteni, lColl.LimityDluznici, aIdUser, aIdFolder, aFolderCode);
                }
            });
        }
    }

    /// <summary>The register's card rules.</summary>
    public static class ZajisteniBll
    {
        /// <summary>True when the card version aIdZajisteni is in workout (restructuring); false
        /// also for an unknown id.</summary>
        public static bool IsWorkout(OracleConnection aConnection, long aIdZajisteni)
        {
            using (OracleCommand lCommand = new OracleCommand("SELECT WORKOUT FROM KZ_ZAJISTENI WHERE IDZAJISTENI = :ID", aConnection))
            {
                lCommand.Parameters.Add("ID", OracleDbType.Int64, aIdZajisteni, ParameterDirection.Input);
                object lValue = lCommand.ExecuteScalar();
                return lValue != null && lValue != DBNull.Value && lValue.ToString() == "Y";
            }
        }
    }

    /// <summary>The register's limit and debtor links.</summary>
    public static class LimitDluznikBll
    {
        /// <summary>
        /// Writes the links of a credit application from ESS, in one transaction of the register
        /// database aDbKz: each card aIdsZajisteni (and each card named in aToDelete and aToAdd)
        /// gets a new version when validated, is locked for aIdUser, loses the links aToDelete
        /// and gets the links aToAdd, takes its drawing-limit flag from aDrawingLimits (keyed by
        /// any version id of the card: "Y", "N", other clears it), and is validated and unlocked.
        /// The ids in the lists may name the validated version that got the new version.
        /// </summary>
        public static void ZapisLimituDluznikuZESS(DBLib aDbKz, DBLib aDb, long aIdUser, List<long> aIdsZajisteni, List<CollLimitsZajisteniLimityDluzniciSimple> aToDelete, List<CollLimitsZajisteniLimityDluznici> aToAdd, Dictionary<long, string> aDrawingLimits, string aCodeLanguage)
        {
            aDbKz.InTransaction(() =>
            {
                // id asked -> the version written (the same id, or the new version of a validated one)
                Dictionary<long, long> lVersions = new Dictionary<long, long>();
                Func<long, long> lPrepare = aId =>
                {
                    long lIdVersion;
                    if (lVersions.TryGetValue(aId, out lIdVersion))
                        return lIdVersion;
                    DataRow lRow = Registr.Row(aDbKz, aId);
                    Registr.CheckCurrent(lRow);
                    Registr.CheckNotLockedByOther(lRow, aIdUser);
                    lIdVersion = Registr.Text(lRow["STAVZAJISTENIKOD"]) == Registr.STAV_OVERENE ? Registr.NewVersion(aDbKz, aId, aIdUser) : aId;
                    Registr.Lock(aDbKz, lIdVersion, aIdUser, (long)Ciselnik_Uloha.Uloha.UniverzalniZajisteni);
                    lVersions[aId] = lIdVersion;
                    lVersions[lIdVersion] = lIdVersion;
                    return lIdVersion;
                };

                foreach (long lId in aIdsZajisteni)
                    lPrepare(lId);
                foreach (CollLimitsZajisteniLimityDluzniciSimple lColl in aToDelete)
                    Registr.EndLinks(aDbKz, lPrepare(lColl.IdZajisteni), lColl.LimityDluznici, aIdUser);
                foreach (CollLimitsZajisteniLimityDluznici lColl in aToAdd)
                    Registr.WriteLinks(aDbKz, lPrepare(lColl.IdZajisteni), lColl.LimityDluznici, aIdUser, long.MinValue, null);
                foreach (KeyValuePair<long, string> lDrawing in aDrawingLimits)
                    Registr.SetDrawingLimit(aDbKz, lPrepare(Registr.CurrentId(aDbKz, lDrawing.Key)), lDrawing.Value);

                foreach (long lIdVersion in new HashSet<long>(lVersions.Values))
                {
                    Registr.Validate(aDbKz, lIdVersion, aIdUser);
                    Registr.Unlock(aDbKz, lIdVersion, aIdUser);
                }
            });
        }
    }
}
