// Stand-in for the collateral register (KartaZajisteni) itself, which can't be had: its cards,
// their versions and locks, and their links to limits and debtors, kept in KZ_ZAJISTENI and
// KZ_LIMITDLUZNIK (db/isr/63_kz.sql). KartaZajisteniServices, ObjectFactory, ZajisteniBll and
// LimitDluznikBll call it.
//
// A card (KODZAJISTENI) has versions (IDZAJISTENI); one of them is current (AKTUALNI = 'Y'). A
// version is "A" (rozpracované: being updated; its links and content may change) or "O"
// (ověřené: validated). A new version is made from the current validated one, in state "A", with
// copies of its links (PREDCHOZIID names the link copied). A lock names the user (AKTUALIZUJEID)
// and task (HISTORIEULOHAID); a version locked by one user is not changed for another. A link is
// removed by ending its validity (PLATNOSTDO).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using cz.belletix.db;
using RB.Isor.KartaZajisteni.Data;
using RB.Isor.KartaZajisteni.Data.Common;

namespace RB.Isor.KartaZajisteni.Bll
{
    internal static class Registr
    {
        internal const string STAV_ROZPRACOVANE = "A";
        internal const string STAV_OVERENE = "O";

        private static readonly XmlSerializer sSerializer = new XmlSerializer(typeof(ZajisteniSerializable));

        /// <summary>The row of the card version aIdZajisteni; throws when there is none.</summary>
        internal static DataRow Row(DBLib aDb, long aIdZajisteni)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdZajisteni);
            DataTable lTable = aDb.GetDataTable("SELECT * FROM KZ_ZAJISTENI WHERE IDZAJISTENI = @ID", lPars);
            if (lTable.Rows.Count == 0)
                throw new Exception(string.Format("Zajištění {0} v kartě zajištění neexistuje.", aIdZajisteni));
            return lTable.Rows[0];
        }

        /// <summary>The id of the current version of the card that version aIdZajisteni belongs to.</summary>
        internal static long CurrentId(DBLib aDb, long aIdZajisteni)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdZajisteni);
            long lId = aDb.GetLongResult(@"SELECT A.IDZAJISTENI FROM KZ_ZAJISTENI A
                                           JOIN KZ_ZAJISTENI Z ON Z.KODZAJISTENI = A.KODZAJISTENI
                                           WHERE Z.IDZAJISTENI = @ID AND A.AKTUALNI = 'Y'", lPars);
            if (lId == long.MinValue)
                throw new Exception(string.Format("Zajištění {0} v kartě zajištění neexistuje.", aIdZajisteni));
            return lId;
        }

        /// <summary>The id of the current version of the card aKodZajisteni.</summary>
        internal static long CurrentId(DBLib aDb, string aKodZajisteni)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("KOD", aKodZajisteni);
            long lId = aDb.GetLongResult("SELECT IDZAJISTENI FROM KZ_ZAJISTENI WHERE KODZAJISTENI = @KOD AND AKTUALNI = 'Y'", lPars);
            if (lId == long.MinValue)
                throw new Exception(string.Format("Zajištění s kódem {0} v kartě zajištění neexistuje.", aKodZajisteni));
            return lId;
        }

        /// <summary>The card version aIdZajisteni with its parts and links.</summary>
        internal static ZajisteniSerializable Load(DBLib aDb, long aIdZajisteni)
        {
            DataRow lRow = Row(aDb, aIdZajisteni);
            string lDetail = Text(lRow["DETAIL"]);
            ZajisteniSerializable lZaj = string.IsNullOrEmpty(lDetail)
                ? new ZajisteniSerializable()
                : (ZajisteniSerializable)sSerializer.Deserialize(new StringReader(lDetail));

            lZaj.Id = aIdZajisteni;
            lZaj.KodZajisteni = Text(lRow["KODZAJISTENI"]);
            lZaj.StavZajisteniKod = Text(lRow["STAVZAJISTENIKOD"]);
            lZaj.TypZajisteni_Kod = Text(lRow["TYPZAJISTENI_KOD"]);
            lZaj.Popis = Text(lRow["POPIS"]);
            lZaj.Popis2 = Text(lRow["POPIS2"]);
            lZaj.NcvCZK = Number(lRow["NCVCZK"]);
            lZaj.NcvEUR = Number(lRow["NCVEUR"]);
            lZaj.HrlCZK = Number(lRow["HRLCZK"]);
            lZaj.HrlEUR = Number(lRow["HRLEUR"]);
            lZaj.Diskont = lRow["DISKONT"] == DBNull.Value ? (int?)null : Convert.ToInt32(lRow["DISKONT"]);
            lZaj.GuaranteePcnt = Number(lRow["GUARANTEEPCNT"]);
            lZaj.NumberOfGuaranteeAgreement = Id(lRow["NUMBEROFGUARANTEEAGREEMENT"]);
            lZaj.DrawingLimit = lRow["DRAWINGLIMIT"] == DBNull.Value ? (bool?)null : Text(lRow["DRAWINGLIMIT"]) == "Y";
            lZaj.AktualizujeId = Id(lRow["AKTUALIZUJEID"]);
            lZaj.HistorieUlohaId = Id(lRow["HISTORIEULOHAID"]);

            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdZajisteni);
            DataTable lLinks = aDb.GetDataTable("SELECT * FROM KZ_LIMITDLUZNIK WHERE IDZAJISTENI = @ID ORDER BY IDLIMITDLUZNIK", lPars);
            lZaj.LimityADluznici = new List<LimitDluznikSerializable>();
            foreach (DataRow lLink in lLinks.Rows)
            {
                LimitDluznikSerializable lLd = new LimitDluznikSerializable();
                lLd.Id = Convert.ToInt64(lLink["IDLIMITDLUZNIK"]);
                lLd.IdLimitu = Id(lLink["IDLIMITU"]);
                lLd.IdProcesu = Id(lLink["IDPROCESU"]);
                lLd.KodProcesu = Text(lLink["KODPROCESU"]);
                lLd.PlatnostDo = lLink["PLATNOSTDO"] == DBNull.Value ? DateTime.MaxValue : Convert.ToDateTime(lLink["PLATNOSTDO"]);
                lLd.HrlCzk = Number(lLink["HRLCZK"]);
                lZaj.LimityADluznici.Add(lLd);
            }
            return lZaj;
        }

        /// <summary>Makes a new version, in state "A", of the current validated version
        /// aIdZajisteni, with copies of its links; returns the new version's id.</summary>
        internal static long NewVersion(DBLib aDb, long aIdZajisteni, long aIdUser)
        {
            DataRow lRow = Row(aDb, aIdZajisteni);
            CheckCurrent(lRow);
            if (Text(lRow["STAVZAJISTENIKOD"]) != STAV_OVERENE)
                throw new Exception(string.Format("Zajištění {0} není ověřené, novou verzi nelze založit.", lRow["KODZAJISTENI"]));

            long lNewId = aDb.GetLongResult("SELECT KZ_ZAJISTENI_SEQ.NEXTVAL FROM DUAL", null);
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("NEWID", lNewId);
            lPars.AddLong("ID", aIdZajisteni);
            lPars.AddLong("U", aIdUser);
            lPars.AddDateTime("NOW", DateTime.Now);
            aDb.ExecuteNonQuery(@"INSERT INTO KZ_ZAJISTENI (IDZAJISTENI, KODZAJISTENI, VERZE, AKTUALNI, PREDCHOZIID, STAVZAJISTENIKOD,
                                    TYPZAJISTENI_KOD, NAZEV, POPIS, POPIS2, NCVCZK, NCVEUR, HRLCZK, HRLEUR, DISKONT, GUARANTEEPCNT,
                                    NUMBEROFGUARANTEEAGREEMENT, DRAWINGLIMIT, WORKOUT, DETAIL, VYTVORENO, VYTVORIL)
                                  SELECT @NEWID, KODZAJISTENI, VERZE + 1, 'Y', IDZAJISTENI, 'A',
                                    TYPZAJISTENI_KOD, NAZEV, POPIS, POPIS2, NCVCZK, NCVEUR, HRLCZK, HRLEUR, DISKONT, GUARANTEEPCNT,
                                    NUMBEROFGUARANTEEAGREEMENT, DRAWINGLIMIT, WORKOUT, DETAIL, @NOW, @U
                                  FROM KZ_ZAJISTENI WHERE IDZAJISTENI = @ID", lPars);
            aDb.ExecuteNonQuery("UPDATE KZ_ZAJISTENI SET AKTUALNI = 'N', ZMENENO = @NOW, ZMENIL = @U WHERE IDZAJISTENI = @ID", lPars);
            aDb.ExecuteNonQuery(@"INSERT INTO KZ_LIMITDLUZNIK (IDLIMITDLUZNIK, IDZAJISTENI, PREDCHOZIID, IDLIMITU, IDPARTNER, IDPROCESU,
                                    KODPROCESU, LIMITNAZEVPRODUKTU, LIMITIDPRODUKTU, STAVLIMITU, HODNOTACZK, HODNOTAEUR, HRLCZK, HRLEUR,
                                    CASTKA, MENAKOD, MATURITA, LIMITIDESS, LIMITUIDESS, SUBLIMITIDESS, SUBLIMITUIDESS, IDPLACE, PLATNOSTOD, PLATNOSTDO,
                                    ZMENENO, ZMENIL)
                                  SELECT KZ_LIMITDLUZNIK_SEQ.NEXTVAL, @NEWID, IDLIMITDLUZNIK, IDLIMITU, IDPARTNER, IDPROCESU,
                                    KODPROCESU, LIMITNAZEVPRODUKTU, LIMITIDPRODUKTU, STAVLIMITU, HODNOTACZK, HODNOTAEUR, HRLCZK, HRLEUR,
                                    CASTKA, MENAKOD, MATURITA, LIMITIDESS, LIMITUIDESS, SUBLIMITIDESS, SUBLIMITUIDESS, IDPLACE, PLATNOSTOD, PLATNOSTDO,
                                    @NOW, @U
                                  FROM KZ_LIMITDLUZNIK WHERE IDZAJISTENI = @ID ORDER BY IDLIMITDLUZNIK", lPars);
            return lNewId;
        }

        /// <summary>Locks the current version aIdZajisteni for aIdUser and task aIdUloha.</summary>
        internal static void Lock(DBLib aDb, long aIdZajisteni, long aIdUser, long aIdUloha)
        {
            DataRow lRow = Row(aDb, aIdZajisteni);
            CheckCurrent(lRow);
            CheckNotLockedByOther(lRow, aIdUser);
            SetLock(aDb, aIdZajisteni, aIdUser, aIdUloha);
        }

        /// <summary>Releases aIdUser's lock of version aIdZajisteni.</summary>
        internal static void Unlock(DBLib aDb, long aIdZajisteni, long aIdUser)
        {
            CheckNotLockedByOther(Row(aDb, aIdZajisteni), aIdUser);
            SetLock(aDb, aIdZajisteni, long.MinValue, long.MinValue);
        }

        private static void SetLock(DBLib aDb, long aIdZajisteni, long aIdUser, long aIdUloha)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("U", aIdUser);
            lPars.AddLong("ULOHA", aIdUloha);
            lPars.AddLong("ID", aIdZajisteni);
            aDb.ExecuteNonQuery("UPDATE KZ_ZAJISTENI SET AKTUALIZUJEID = @U, HISTORIEULOHAID = @ULOHA WHERE IDZAJISTENI = @ID", lPars);
        }

        /// <summary>Validates the current version aIdZajisteni: "A" becomes "O".</summary>
        internal static void Validate(DBLib aDb, long aIdZajisteni, long aIdUser)
        {
            DataRow lRow = Row(aDb, aIdZajisteni);
            CheckCurrent(lRow);
            CheckNotLockedByOther(lRow, aIdUser);
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("U", aIdUser);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddLong("ID", aIdZajisteni);
            aDb.ExecuteNonQuery("UPDATE KZ_ZAJISTENI SET STAVZAJISTENIKOD = 'O', ZMENENO = @NOW, ZMENIL = @U WHERE IDZAJISTENI = @ID", lPars);
        }

        /// <summary>Writes the content of aZaj (not its links, state or lock) into version
        /// aIdZajisteni, which must be current, in state "A" and locked by aIdUser.</summary>
        internal static void Save(DBLib aDb, long aIdZajisteni, long aIdUser, ZajisteniSerializable aZaj)
        {
            DataRow lRow = CheckEditable(aDb, aIdZajisteni, aIdUser);
            if (Id(lRow["AKTUALIZUJEID"]) != aIdUser)
                throw new Exception(string.Format("Zajištění {0} není zamčené uživatelem {1}.", lRow["KODZAJISTENI"], aIdUser));

            StringWriter lDetail = new StringWriter();
            sSerializer.Serialize(lDetail, aZaj);

            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("TYP", aZaj.TypZajisteni_Kod);
            lPars.AddString("POPIS", aZaj.Popis);
            lPars.AddString("POPIS2", aZaj.Popis2);
            lPars.AddDecimal("NCVCZK", aZaj.NcvCZK);
            lPars.AddDecimal("NCVEUR", aZaj.NcvEUR);
            lPars.AddDecimal("HRLCZK", aZaj.HrlCZK);
            lPars.AddDecimal("HRLEUR", aZaj.HrlEUR);
            lPars.AddInt("DISKONT", aZaj.Diskont);
            lPars.AddDecimal("PCNT", aZaj.GuaranteePcnt);
            lPars.AddLong("AGREEMENT", aZaj.NumberOfGuaranteeAgreement);
            lPars.AddString("DRAWING", aZaj.DrawingLimit.HasValue ? (aZaj.DrawingLimit.Value ? "Y" : "N") : null);
            lPars.AddString("DETAIL", lDetail.ToString());
            lPars.AddLong("U", aIdUser);
            lPars.AddDateTime("NOW", DateTime.Now);
            lPars.AddLong("ID", aIdZajisteni);
            aDb.ExecuteNonQuery(@"UPDATE KZ_ZAJISTENI SET TYPZAJISTENI_KOD = @TYP, POPIS = @POPIS, POPIS2 = @POPIS2, NCVCZK = @NCVCZK,
                                    NCVEUR = @NCVEUR, HRLCZK = @HRLCZK, HRLEUR = @HRLEUR, DISKONT = @DISKONT, GUARANTEEPCNT = @PCNT,
                                    NUMBEROFGUARANTEEAGREEMENT = @AGREEMENT, DRAWINGLIMIT = @DRAWING, DETAIL = @DETAIL,
                                    ZMENENO = @NOW, ZMENIL = @U
                                  WHERE IDZAJISTENI = @ID", lPars);
        }

        /// <summary>Sets the drawing-limit flag of version aIdZajisteni: "Y" or "N", anything else
        /// clears it.</summary>
        internal static void SetDrawingLimit(DBLib aDb, long aIdZajisteni, string aDrawingLimit)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("DRAWING", aDrawingLimit == "Y" || aDrawingLimit == "N" ? aDrawingLimit : null);
            lPars.AddLong("ID", aIdZajisteni);
            aDb.ExecuteNonQuery("UPDATE KZ_ZAJISTENI SET DRAWINGLIMIT = @DRAWING WHERE IDZAJISTENI = @ID", lPars);
        }

        /// <summary>Ends the links aIdLinks of version aIdZajisteni (a link id of the version it
        /// was copied from also names it).</summary>
        internal static void EndLinks(DBLib aDb, long aIdZajisteni, List<long> aIdLinks, long aIdUser)
        {
            foreach (long lIdLink in aIdLinks)
            {
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddDateTime("NOW", DateTime.Now);
                lPars.AddLong("U", aIdUser);
                lPars.AddLong("ID", aIdZajisteni);
                lPars.AddLong("IDL", lIdLink);
                if (aDb.ExecuteNonQuery(@"UPDATE KZ_LIMITDLUZNIK SET PLATNOSTDO = @NOW, ZMENENO = @NOW, ZMENIL = @U
                                          WHERE IDZAJISTENI = @ID AND (IDLIMITDLUZNIK = @IDL OR PREDCHOZIID = @IDL)", lPars) == 0)
                    throw new Exception(string.Format("Vazba {0} nepatří k zajištění {1}.", lIdLink, aIdZajisteni));
            }
        }

        /// <summary>Writes the links aLinks into version aIdZajisteni: one with an Id rewrites
        /// that link, the others are added. A link without process takes aIdProcesu/aKodProcesu.</summary>
        internal static void WriteLinks(DBLib aDb, long aIdZajisteni, List<LimitDluznik> aLinks, long aIdUser, long aIdProcesu, string aKodProcesu)
        {
            foreach (LimitDluznik lLd in aLinks)
            {
                ParameterCollection lPars = new ParameterCollection(aDb);
                lPars.AddLong("ID", aIdZajisteni);
                lPars.AddLong("IDLIMITU", lLd.IdLimitu);
                lPars.AddLong("IDPARTNER", lLd.IdPartner);
                lPars.AddLong("IDPROCESU", lLd.IdProcesu != 0 ? lLd.IdProcesu : aIdProcesu);
                lPars.AddString("KODPROCESU", lLd.KodProcesu ?? aKodProcesu);
                lPars.AddString("NAZEV", lLd.LimitNazevProduktu);
                lPars.AddLong("IDPRODUKTU", lLd.LimitIdProduktu);
                lPars.AddString("STAV", lLd.StavLimitu);
                lPars.AddDecimal("HODNOTACZK", lLd.HodnotaCZK);
                lPars.AddDecimal("HODNOTAEUR", lLd.HodnotaEUR);
                lPars.AddDecimal("HRLCZK", lLd.HrlCzk);
                lPars.AddDecimal("HRLEUR", lLd.HrlEur);
                lPars.AddDecimal("CASTKA", lLd.Castka);
                lPars.AddString("MENA", lLd.MenaKod);
                lPars.AddString("MATURITA", lLd.Maturita);
                lPars.AddLong("LIMITIDESS", lLd.LimitIdEss);
                lPars.AddLong("LIMITUIDESS", lLd.LimitUidEss);
                lPars.AddLong("SUBLIMITIDESS", lLd.SublimitIdEss);
                lPars.AddLong("SUBLIMITUIDESS", lLd.SublimitUidEss);
                lPars.AddLong("IDPLACE", lLd.IdPlace);
                lPars.AddDateTime("OD", lLd.PlatnostOd);
                lPars.AddDateTime("DO", lLd.PlatnostDo);
                lPars.AddDateTime("NOW", DateTime.Now);
                lPars.AddLong("U", aIdUser);
                if (lLd.Id > 0)
                {
                    lPars.AddLong("IDL", lLd.Id);
                    if (aDb.ExecuteNonQuery(@"UPDATE KZ_LIMITDLUZNIK SET IDLIMITU = @IDLIMITU, IDPARTNER = @IDPARTNER, IDPROCESU = @IDPROCESU,
                                                KODPROCESU = @KODPROCESU, LIMITNAZEVPRODUKTU = @NAZEV, LIMITIDPRODUKTU = @IDPRODUKTU,
                                                STAVLIMITU = @STAV, HODNOTACZK = @HODNOTACZK, HODNOTAEUR = @HODNOTAEUR, HRLCZK = @HRLCZK,
                                                HRLEUR = @HRLEUR, CASTKA = @CASTKA, MENAKOD = @MENA, MATURITA = @MATURITA,
                                                LIMITIDESS = @LIMITIDESS, LIMITUIDESS = @LIMITUIDESS, SUBLIMITIDESS = @SUBLIMITIDESS,
                                                SUBLIMITUIDESS = @SUBLIMITUIDESS, IDPLACE = @IDPLACE, PLATNOSTOD = @OD, PLATNOSTDO = @DO, ZMENENO = @NOW, ZMENIL = @U
                                              WHERE IDZAJISTENI = @ID AND (IDLIMITDLUZNIK = @IDL OR PREDCHOZIID = @IDL)", lPars) == 0)
                        throw new Exception(string.Format("Vazba {0} nepatří k zajištění {1}.", lLd.Id, aIdZajisteni));
                }
                else
                {
                    aDb.ExecuteNonQuery(@"INSERT INTO KZ_LIMITDLUZNIK (IDLIMITDLUZNIK, IDZAJISTENI, IDLIMITU, IDPARTNER, IDPROCESU, KODPROCESU,
                                            LIMITNAZEVPRODUKTU, LIMITIDPRODUKTU, STAVLIMITU, HODNOTACZK, HODNOTAEUR, HRLCZK, HRLEUR, CASTKA,
                                            MENAKOD, MATURITA, LIMITIDESS, LIMITUIDESS, SUBLIMITIDESS, SUBLIMITUIDESS, IDPLACE, PLATNOSTOD, PLATNOSTDO,
                                            ZMENENO, ZMENIL)
                                          VALUES (KZ_LIMITDLUZNIK_SEQ.NEXTVAL, @ID, @IDLIMITU, @IDPARTNER, @IDPROCESU, @KODPROCESU,
                                            @NAZEV, @IDPRODUKTU, @STAV, @HODNOTACZK, @HODNOTAEUR, @HRLCZK, @HRLEUR, @CASTKA,
                                            @MENA, @MATURITA, @LIMITIDESS, @LIMITUIDESS, @SUBLIMITIDESS, @SUBLIMITUIDESS, @IDPLACE, @OD, @DO,
                                            @NOW, @U)", lPars);
                }
            }
        }

        /// <summary>The row of version aIdZajisteni, which must be current, in state "A" and not
        /// locked by another user than aIdUser.</summary>
        internal static DataRow CheckEditable(DBLib aDb, long aIdZajisteni, long aIdUser)
        {
            DataRow lRow = Row(aDb, aIdZajisteni);
            CheckCurrent(lRow);
            CheckNotLockedByOther(lRow, aIdUser);
            if (Text(lRow["STAVZAJISTENIKOD"]) != STAV_ROZPRACOVANE)
                throw new Exception(string.Format("Zajištění {0} není rozpracované.", lRow["KODZAJISTENI"]));
            return lRow;
        }

        internal static void CheckCurrent(DataRow aRow)
        {
            if (Text(aRow["AKTUALNI"]) != "Y")
                throw new Exception(string.Format("Zajištění {0} (verze {1}) není aktuální verze.", aRow["KODZAJISTENI"], aRow["IDZAJISTENI"]));
        }

        internal static void CheckNotLockedByOther(DataRow aRow, long aIdUser)
        {
            long? lIdLocker = Id(aRow["AKTUALIZUJEID"]);
            if (lIdLocker.HasValue && lIdLocker.Value != aIdUser)
                throw new Exception(string.Format("Zajištění {0} je zamčené uživatelem {1}.", aRow["KODZAJISTENI"], lIdLocker.Value));
        }

        internal static string Text(object aValue)
        {
            return aValue == null || aValue == DBNull.Value ? null : Convert.ToString(aValue);
        }

        private static decimal? Number(object aValue)
        {
            return aValue == null || aValue == DBNull.Value ? (decimal?)null : Convert.ToDecimal(aValue);
        }

        private static long? Id(object aValue)
        {
            return aValue == null || aValue == DBNull.Value ? (long?)null : Convert.ToInt64(aValue);
        }
    }
}
