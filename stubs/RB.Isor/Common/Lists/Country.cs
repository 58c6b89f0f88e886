// Stand-in for the bank's common library, country list (RB.Isor.Common.Lists.Country): the
// countries of RM_COUNTRY, looked up by their code.
using cz.belletix.db;

namespace RB.Isor.Common.Lists
{
    public static class Country
    {
        /// <summary>The name of the country with the code (e.g. "CZ"); empty when none has it.</summary>
        public static string GetCountryName(DBLib aDb, string aCode)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("CODE", aCode);
            return aDb.GetResult("SELECT NAME FROM RM_COUNTRY WHERE CODE = @CODE", lPars);
        }
    }
}
