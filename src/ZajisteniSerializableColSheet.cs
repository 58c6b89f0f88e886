/*
 * Serializable property bag that pairs two long identifiers and a type code with string detail
 * values and a nested ZajisteniSerializable object.
 */
using System;

namespace cz.belletix.ISRCorporateBase
{
    [Serializable]
    public class ZajisteniSerializableColSheet
    {
       
       public long IdZajisteni { get; set; }
       public string KzTypKod { get; set; }
       public long IdCorpLimitCollateral { get; set; }
       /// <summary>
       /// The Det_ values are all held as strings, with no parsing or checks here.
       /// </summary>
       public string Det_IdCollateralType { get; set; }
       public string Det_Discount { get; set; }
       public string Det_Hrl { get; set; }
       public string Det_Value { get; set; }
       public string Det_Name { get; set; }
       /// <summary>
       /// With the Serializable attribute, binary serialization also needs this object's type to be
       /// serializable whenever the property is not null.
       /// </summary>
       public RB.Isor.KartaZajisteni.Data.Common.ZajisteniSerializable ZajSer { get; set; }



    }
}
