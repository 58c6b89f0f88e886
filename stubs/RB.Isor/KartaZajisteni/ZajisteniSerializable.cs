// Stand-in for the collateral register client (RB.Isor.KartaZajisteni): a collateral card as the
// register hands it out.
using System;

namespace RB.Isor.KartaZajisteni.Data.Common
{
    [Serializable]
    public class ZajisteniSerializable
    {
    }
}
