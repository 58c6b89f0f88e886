// Stand-in for the collateral register client (RB.Isor.KartaZajisteni.Data): the register's
// entities as a caller writes them (a card's link to a limit and its debtor, the lists of links to
// set or remove per card) and the register's answer when removing links made new card versions;
// and the register's code list of tasks (Ciselniky).
using System;
using System.Collections.Generic;
using cz.belletix.isor.BaseObjects;

namespace RB.Isor.KartaZajisteni.Data
{
    /// <summary>Base of the register's entities: the row id (and, from baseObject, the place the
    /// entity was recorded from).</summary>
    [Serializable]
    public class ZakladniEntita : baseObject
    {
        /// <summary>The row id; 0 for an entity not yet stored.</summary>
        public long Id { get; set; }
    }

    /// <summary>A collateral card as the register's entity (ObjectFactory.GetZajisteni).</summary>
    [Serializable]
    public class Zajisteni : ZakladniEntita
    {
        public string Nazev { get; set; }
    }

    /// <summary>
    /// A link of a card to a limit and its debtor, as written by SetCollLimits and
    /// LimitDluznikBll.ZapisLimituDluznikuZESS. With Id set it rewrites that link of the card,
    /// otherwise it is added. Values a caller leaves unset are stored as NULL.
    /// </summary>
    [Serializable]
    public class LimitDluznik : ZakladniEntita
    {
        public long ZajisteniId { get; set; }

        public long IdLimitu { get; set; }

        public long IdPartner { get; set; }

        public long IdProcesu { get; set; }

        public string KodProcesu { get; set; }

        public string LimitNazevProduktu { get; set; }

        public long LimitIdProduktu { get; set; }

        /// <summary>"-" while the limit is being processed.</summary>
        public string StavLimitu { get; set; }

        public decimal HodnotaCZK { get; set; }

        public decimal? HodnotaEUR { get; set; }

        public decimal HrlCzk { get; set; }

        public decimal? HrlEur { get; set; }

        public decimal? Castka { get; set; }

        public string MenaKod { get; set; }

        public string Maturita { get; set; }

        public long? LimitIdEss { get; set; }

        public long? LimitUidEss { get; set; }

        public long? SublimitIdEss { get; set; }

        public long? SublimitUidEss { get; set; }

        public DateTime PlatnostOd { get; set; }

        public DateTime PlatnostDo { get; set; }
    }

    /// <summary>Links to set on one card version.</summary>
    [Serializable]
    public class CollLimitsZajisteniLimityDluznici
    {
        public long IdZajisteni { get; set; }

        public List<LimitDluznik> LimityDluznici { get; set; }
    }

    /// <summary>Ids of the links to remove from one card version.</summary>
    [Serializable]
    public class CollLimitsZajisteniLimityDluzniciSimple
    {
        public long IdZajisteni { get; set; }

        public List<long> LimityDluznici { get; set; }
    }

    /// <summary>
    /// The answer of DelCollLimits: for each card that got a new version to remove links from,
    /// the id it was asked for (seznamPuvodnichIdZajisteni[i]) and the id of the new version
    /// (seznamAktualnichIdZajisteni[i]).
    /// </summary>
    [Serializable]
    public class CollLimitsRetVal
    {
        public List<long> seznamPuvodnichIdZajisteni = new List<long>();

        public List<long> seznamAktualnichIdZajisteni = new List<long>();
    }
}

namespace RB.Isor.KartaZajisteni.Data.Ciselniky
{
    /// <summary>The register's code list of tasks under which a card is locked and changed.</summary>
    public static class Ciselnik_Uloha
    {
        public enum Uloha : long
        {
            UniverzalniZajisteni = 1
        }
    }
}
