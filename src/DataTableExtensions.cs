/*
 * Prepends a placeholder partner row to a partner table.
 */
using System.Data;

namespace cz.belletix.ISRCorporateBase
{
    public static class DataTableExtensions
    {
        public static void AddDummyPartner(this DataTable partnerTable, bool isForView, string partnerString)
        {
            // Views get no placeholder, and tables lacking either column are left unchanged.
            if (isForView) return;
            DataColumnCollection columns = partnerTable.Columns;
            if (columns.Contains("PARTNER") && columns.Contains("IDPARTNER"))
            {
                DataRow row = partnerTable.NewRow();
                row["PARTNER"] = partnerString;
                // Id 0 marks the placeholder, and inserting at index 0 puts it first.
                row["IDPARTNER"] = 0L;
                partnerTable.Rows.InsertAt(row, 0);
            }
            return;
        }
    }

}
