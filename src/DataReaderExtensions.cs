/*
 * Reads typed values from Oracle reader columns, turning NULL into the type's default.
 */
using System.Data;
using Oracle.DataAccess.Client;

namespace cz.belletix.ISRCorporateBase
{
    public static class DataReaderExtensions
    {
        public static T GetValueOrDefault<T>(this OracleDataReader dataReader, int column)
        {
            if (dataReader.IsDBNull(column))
                return default(T);

            var type = typeof(T);
            // Booleans are stored as numbers: 1 gives true, any other value false.
            if (type == typeof(bool) || type == typeof(bool?))
                return (T)(object)(dataReader.GetDecimal(column) == 1);

            return (T)dataReader.GetValue(column);
        }
    }
}
