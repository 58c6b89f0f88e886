// Stand-in for the web application's base of its business objects
// (cz.belletix.isor.BaseObjects.baseObject): the place (source application) an object was
// recorded from. The collateral register's data objects derive from it.
using System;

namespace cz.belletix.isor.BaseObjects
{
    [Serializable]
    public class baseObject
    {
        /// <summary>The code of the place the object was recorded from.</summary>
        public long IdPlace { get; set; }
    }
}
