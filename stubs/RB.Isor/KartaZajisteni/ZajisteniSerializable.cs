// Stand-in for the collateral register client (RB.Isor.KartaZajisteni): a collateral card as the
// register hands it out (KartaZajisteniServices.GetDetailExternalBy...), with the card parts that
// its type fills and the card's links to limits and debtors. The register keeps the card in
// KZ_ZAJISTENI (the parts as XML in DETAIL) and the links in KZ_LIMITDLUZNIK (db/isr/63_kz.sql).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RB.Isor.KartaZajisteni.Data.Common
{
    /// <summary>One version of a collateral card.</summary>
    [Serializable]
    public class ZajisteniSerializable
    {
        /// <summary>Id of this version of the card (IdZajisteni).</summary>
        public long Id { get; set; }

        /// <summary>Code of the card, the same in all its versions.</summary>
        public string KodZajisteni { get; set; }

        public string TypZajisteni_Kod { get; set; }

        /// <summary>"A" rozpracované (being updated), "O" ověřené (validated).</summary>
        public string StavZajisteniKod { get; set; }

        public string Popis { get; set; }

        public string Popis2 { get; set; }

        public decimal? NcvCZK { get; set; }

        public decimal? NcvEUR { get; set; }

        public decimal? HrlCZK { get; set; }

        public decimal? HrlEUR { get; set; }

        public int? Diskont { get; set; }

        public decimal? GuaranteePcnt { get; set; }

        public long? NumberOfGuaranteeAgreement { get; set; }

        public bool? DrawingLimit { get; set; }

        /// <summary>The user who holds the card locked (Locks), or null.</summary>
        public long? AktualizujeId { get; set; }

        /// <summary>The task (Ciselnik_Uloha.Uloha) under which the card is locked, or null.</summary>
        public long? HistorieUlohaId { get; set; }

        /// <summary>The card's links to limits and debtors; kept in their own table, not in the
        /// card's XML.</summary>
        [XmlIgnore]
        public List<LimitDluznikSerializable> LimityADluznici { get; set; }

        public List<PoskytovatelSerializable> Poskytovatele { get; set; }

        public PojisteniSerializable Pojisteni { get; set; }

        public PohledavkaSerializable Pohledavka { get; set; }

        public SmenkaSerializable Smenka { get; set; }

        public BankovniZarukaSerializable BankovniZaruka { get; set; }

        public FinancniZajisteniUcetSerializable FinancniZajisteniUcet { get; set; }

        public FinancniZarukaSerializable FinancniZaruka { get; set; }

        public MovitostSerializable Movitost { get; set; }

        public RuceniSerializable Ruceni { get; set; }

        public NemovitostSerializable Nemovitost { get; set; }

        public StatniZarukaSerializable StatniZaruka { get; set; }

        public FinancniZajisteniCennePapirySerializable FinancniZajisteniCennePapiry { get; set; }

        public OstatniZajisteniSerializable OstatniZajisteni { get; set; }
    }

    /// <summary>A link of a card version to a limit and its debtor (KZ_LIMITDLUZNIK).</summary>
    [Serializable]
    public class LimitDluznikSerializable
    {
        public long Id { get; set; }

        public long? IdLimitu { get; set; }

        public long? IdProcesu { get; set; }

        public string KodProcesu { get; set; }

        public DateTime PlatnostDo { get; set; }

        public decimal? HrlCzk { get; set; }
    }

    /// <summary>A provider of the collateral, valid from PlatnostOd to PlatnostDo.</summary>
    [Serializable]
    public class PoskytovatelSerializable
    {
        public long IdPartner { get; set; }

        public DateTime PlatnostOd { get; set; }

        public DateTime PlatnostDo { get; set; }
    }

    [Serializable]
    public class PojisteniSerializable
    {
        public long? PojistenyId { get; set; }

        public string Pojistovna_Kod { get; set; }

        public string CisloPojistneSmlouvy { get; set; }

        public DateTime? DatumUzavreni { get; set; }
    }

    [Serializable]
    public class PohledavkaSerializable
    {
        public int? EvidenceVRIS { get; set; }
    }

    [Serializable]
    public class SmenkaSerializable
    {
        public long? VystavceId { get; set; }

        public int? PocetAvalistu { get; set; }

        public List<SmenkaDetailSerializable> Avaliste { get; set; }
    }

    /// <summary>A guarantor (avalista) of a bill of exchange.</summary>
    [Serializable]
    public class SmenkaDetailSerializable
    {
        public long? AvalistaId { get; set; }

        public bool? LimitZavazkyAvalisty { get; set; }

        public decimal? CastkaLimitu { get; set; }

        public long? IdMena { get; set; }
    }

    [Serializable]
    public class BankovniZarukaSerializable
    {
        public string TypBanky_Kod { get; set; }

        public long? VydavajiciBankaId { get; set; }

        public decimal? Castka { get; set; }

        public string Mena_Kod { get; set; }

        public string CustomerRatingVystavujiciBanky { get; set; }

        public bool? LimitZavazkuVystavujiciBanky { get; set; }

        public decimal? CastkaLimituVystavujiciBanky { get; set; }

        public bool? LimitZavazkuZemeVystavujiciBanky { get; set; }

        public decimal? CastkaLimituZavazkuZemeVystavujiciBanky { get; set; }

        public DateTime? DatumUzavreni { get; set; }

        public DateTime? PlatnostZarukyDo { get; set; }
    }

    [Serializable]
    public class FinancniZajisteniUcetSerializable
    {
        public string CisloUctu { get; set; }

        public string TypBanky_Kod { get; set; }

        public string VydavajiciBanka_Nazev { get; set; }

        public decimal? Castka { get; set; }

        public decimal? Spoluucast { get; set; }

        public string Mena_Kod { get; set; }
    }

    [Serializable]
    public class FinancniZarukaSerializable
    {
        public bool? LimitZavazkuVystavce { get; set; }

        public decimal? Castka { get; set; }

        public string Mena_Kod { get; set; }

        public DateTime? PlatnostZarukyDo { get; set; }
    }

    [Serializable]
    public class MovitostSerializable
    {
        public string UmisteniAdr { get; set; }

        public string UmisteniMistoUlozeni { get; set; }

        public string CountryOfCollateral { get; set; }
    }

    [Serializable]
    public class RuceniSerializable
    {
        public long? RucitelId { get; set; }

        public string Pravo_Kod { get; set; }

        public string LimitZavazkuRucitele_Kod { get; set; }

        public decimal? Castka { get; set; }

        public string Mena_Kod { get; set; }

        public DateTime? PlatnostZarukyDo { get; set; }
    }

    [Serializable]
    public class NemovitostSerializable
    {
        public string CountryOfCollateral { get; set; }

        public List<NemovitostDetailSerializable> ListyVlastnictvi { get; set; }
    }

    /// <summary>An ownership sheet (list vlastnictví) of a real-estate collateral.</summary>
    [Serializable]
    public class NemovitostDetailSerializable
    {
        public string ListVlastnictvi { get; set; }

        public string Kraj { get; set; }

        public string Okres { get; set; }

        public string Obec { get; set; }

        public string KatastralniUzemi { get; set; }

        public List<NemovitostDetailPolozkaSerializable> Polozky { get; set; }
    }

    /// <summary>An item of an ownership sheet: building (B), parcel (P), unit (U) or right to
    /// build (R).</summary>
    [Serializable]
    public class NemovitostDetailPolozkaSerializable
    {
        public string TypNemovitosti_Kod { get; set; }

        public string CisloPopisneEvidencni { get; set; }

        public string CisloParcely { get; set; }

        public string CisloJednotky { get; set; }

        public DateTime? PravoStavbyDo { get; set; }
    }

    [Serializable]
    public class StatniZarukaSerializable
    {
        public DateTime? PlatnostZarukyDo { get; set; }

        public DateTime? DatumUzavreni { get; set; }

        public decimal? CastkaLimituStatemPodporovaneInstituce { get; set; }

        public string MenaLimituStatamPodporovaneInstituce_Kod { get; set; }

        public decimal? CastkaLimituPoskytujiciZeme { get; set; }

        public string Mena_Kod { get; set; }

        public bool? LimitZavazkuPoskytujiciZeme { get; set; }
    }

    [Serializable]
    public class FinancniZajisteniCennePapirySerializable
    {
        public long? IdEminent { get; set; }

        public string PodobaKod { get; set; }

        public string FormaKod { get; set; }

        public string DruhAkciiKod { get; set; }

        public bool? Obchodovatelnost { get; set; }

        public string ObchodovatelnostPodrobnosti { get; set; }

        public decimal? NominalniHodnotaJedneAkcie { get; set; }

        public long? PocetZastavenychAkcii { get; set; }

        public string ISIN { get; set; }

        public string Mena { get; set; }
    }

    [Serializable]
    public class OstatniZajisteniSerializable
    {
        public DateTime? PlatnostZarukyDo { get; set; }

        public DateTime? DatumUzavreni { get; set; }
    }
}
