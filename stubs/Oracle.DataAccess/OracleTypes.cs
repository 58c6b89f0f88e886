// Stand-in for ODP.NET's Oracle.DataAccess.Types: the CLOB that the project writes text into
// before binding it. The text is held in memory and bound as a string; MariaDB keeps it in a
// LONGTEXT column (Oracle mode's CLOB).
using System.Text;
using Oracle.DataAccess.Client;

namespace Oracle.DataAccess.Types
{
    public class OracleClob
    {
        private readonly StringBuilder mText = new StringBuilder();

        public OracleClob(OracleConnection aConnection) { }

        public string Value { get { return mText.ToString(); } }

        public void Write(char[] aBuffer, int aOffset, int aCount)
        {
            mText.Append(aBuffer, aOffset, aCount);
        }
    }
}
