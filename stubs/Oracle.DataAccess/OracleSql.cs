// Part of the stand-in for Oracle's ODP.NET provider: turns the Oracle SQL that the project sends
// into the SQL that MariaDB runs in its Oracle mode, where the two differ, and reads output values
// back the way Oracle's provider hands them over.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.DataAccess.Client
{
    internal static class OracleSql
    {
        private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>What runs on MariaDB, and which parameters it fills after the run.</summary>
        internal class Plan
        {
            public string Sql;
            /// <summary>Parameters filled from the one row that RETURNING gives, in order.</summary>
            public List<string> Returning;
            /// <summary>Output parameters of a procedure, read back as session variables.</summary>
            public List<OracleParameter> Outputs;
            /// <summary>Ref-cursor parameters of a procedure, filled from its result sets in order.</summary>
            public List<OracleParameter> Cursors;

            public bool ReadsOutput { get { return Returning != null || Outputs != null; } }

            public int ReadOutput(MySqlDataReader aReader, OracleParameterCollection aParameters)
            {
                List<DataTable> lResults = new List<DataTable>();
                do
                {
                    if (aReader.FieldCount == 0) continue;
                    DataTable lTable = new DataTable();
                    OracleDataReader.Fill(lTable, new OracleDataReader(aReader));
                    lResults.Add(lTable);
                } while (aReader.NextResult());

                if (Returning != null)
                {
                    DataRow lRow = lResults.Count > 0 && lResults[0].Rows.Count > 0 ? lResults[0].Rows[0] : null;
                    for (int i = 0; i < Returning.Count; i++)
                        aParameters[Returning[i]].Value = lRow == null ? DBNull.Value : lRow[i];
                    return lResults.Count > 0 ? lResults[0].Rows.Count : 0;
                }

                if (Outputs.Count > 0)
                {
                    DataRow lRow = lResults[lResults.Count - 1].Rows[0];
                    lResults.RemoveAt(lResults.Count - 1);
                    for (int i = 0; i < Outputs.Count; i++)
                        Outputs[i].Value = lRow[i];
                }
                for (int i = 0; i < Cursors.Count && i < lResults.Count; i++)
                    Cursors[i].Value = lResults[i];
                return -1;
            }
        }

        internal static Plan PlanText(string aSql, OracleParameterCollection aParameters)
        {
            Plan lPlan = new Plan();
            string lSql = aSql;
            if (Regex.IsMatch(lSql, @"\bCONNECT\s+BY\b", Opt))
                lSql = ConnectBy(lSql);

            Match lReturning = Regex.Match(lSql, @"(?:\s+|(?<=\)))RETURNING\s+(.+?)\s+INTO\s+(:\w+(?:\s*,\s*:\w+)*)\s*;?\s*$", Opt);
            if (lReturning.Success)
            {
                lPlan.Returning = lReturning.Groups[2].Value.Split(',').Select(s => s.Trim().TrimStart(':')).ToList();
                lSql = lSql.Substring(0, lReturning.Index) + " RETURNING " + lReturning.Groups[1].Value;
            }
            lPlan.Sql = Binds(TrimSet(NumberToChar(DefaultArguments(DateArithmetic(lSql, aParameters)))));
            if (Regex.IsMatch(lSql, @"^\s*(BEGIN|DECLARE)\b", Opt))
                AnonymousBlock(lPlan, aParameters);
            return lPlan;
        }

        /// <summary>An anonymous PL/SQL block (MariaDB runs it in its Oracle mode): its output
        /// binds become session variables, assigned with SET where the block assigns them
        /// (':X := v'), and are read back after the block.</summary>
        private static void AnonymousBlock(Plan aPlan, OracleParameterCollection aParameters)
        {
            aPlan.Outputs = new List<OracleParameter>();
            aPlan.Cursors = new List<OracleParameter>();
            StringBuilder lSet = new StringBuilder();
            foreach (OracleParameter lPar in aParameters)
            {
                if (lPar.Direction == ParameterDirection.Input || lPar.OracleDbType == OracleDbType.RefCursor)
                    continue;
                aPlan.Outputs.Add(lPar);
                string lName = Regex.Escape(lPar.ParameterName);
                aPlan.Sql = OutsideLiterals(aPlan.Sql, s => Regex.Replace(Regex.Replace(s,
                    @"(?<![\w@])@" + lName + @"(?=\s*:=)", "SET @o_" + lPar.ParameterName, RegexOptions.IgnoreCase),
                    @"(?<![\w@])@" + lName + @"\b", "@o_" + lPar.ParameterName, RegexOptions.IgnoreCase));
                if (lPar.Direction == ParameterDirection.InputOutput)
                    lSet.Append("SET @o_" + lPar.ParameterName + " = @" + lPar.ParameterName + "; ");
            }
            if (aPlan.Outputs.Count > 0)
                aPlan.Sql = lSet + aPlan.Sql.TrimEnd().TrimEnd(';') + "; SELECT " + string.Join(", ", aPlan.Outputs.Select(p => "@o_" + p.ParameterName));
            else
                aPlan.Outputs = null;
        }

        /// <summary>Oracle adds a number of days to a date, or subtracts it: a date bind followed
        /// by + or - and a number or a bracketed expression becomes MariaDB's INTERVAL ... DAY
        /// (MariaDB would take the date for a number).</summary>
        internal static string DateArithmetic(string aSql, OracleParameterCollection aParameters)
        {
            if (aParameters == null)
                return aSql;
            foreach (OracleParameter lPar in aParameters)
            {
                if (lPar.OracleDbType != OracleDbType.Date && lPar.OracleDbType != OracleDbType.TimeStamp)
                    continue;
                Regex lUse = new Regex(@"(?<![:\w]):" + Regex.Escape(lPar.ParameterName) + @"\b\s*([+-])\s*(\d+(?:\.\d+)?|\()", Opt);
                for (Match lMatch = lUse.Match(aSql); lMatch.Success; lMatch = lUse.Match(aSql, lMatch.Index + 1))
                {
                    int lEnd = lMatch.Index + lMatch.Length;
                    if (lMatch.Groups[2].Value == "(")
                        for (int lDepth = 1; lEnd < aSql.Length && lDepth > 0; lEnd++)
                            lDepth += aSql[lEnd] == '(' ? 1 : aSql[lEnd] == ')' ? -1 : 0;
                    string lDays = aSql.Substring(lMatch.Groups[2].Index, lEnd - lMatch.Groups[2].Index);
                    aSql = aSql.Substring(0, lMatch.Index) + "(:" + lPar.ParameterName + " " + lMatch.Groups[1].Value + " INTERVAL " + lDays + " DAY)" + aSql.Substring(lEnd);
                }
            }
            return aSql;
        }

        /// <summary>Oracle's one-argument TO_CHAR also takes a number, which MariaDB's does not:
        /// such a call becomes CONCAT of the one argument, the same text.</summary>
        internal static string NumberToChar(string aSql)
        {
            StringBuilder lResult = new StringBuilder(aSql);
            foreach (Match lCall in Regex.Matches(aSql, @"\bTO_CHAR\s*\(", RegexOptions.IgnoreCase))
            {
                int lDepth = 0, i = lCall.Index + lCall.Length;
                bool lOneArgument = true;
                for (; i < aSql.Length && lDepth >= 0; i++)
                {
                    if (aSql[i] == '(') lDepth++;
                    else if (aSql[i] == ')') lDepth--;
                    else if (aSql[i] == ',' && lDepth == 0) lOneArgument = false;
                }
                if (lOneArgument)
                    lResult.Remove(lCall.Index, 7).Insert(lCall.Index, "CONCAT ");
            }
            return lResult.ToString();
        }

        /// <summary>Oracle's LTRIM and RTRIM take the set of characters to trim as a second
        /// argument, MariaDB's do not: such a call becomes TRIM(LEADING|TRAILING set FROM text).</summary>
        internal static string TrimSet(string aSql)
        {
            MatchCollection lCalls = Regex.Matches(aSql, @"\b([LR])TRIM\s*\(", RegexOptions.IgnoreCase);
            for (int c = lCalls.Count - 1; c >= 0; c--)
            {
                int lStart = lCalls[c].Index + lCalls[c].Length, lDepth = 0, lComma = -1, i = lStart;
                bool lQuoted = false;
                for (; i < aSql.Length; i++)
                {
                    char lChar = aSql[i];
                    if (lChar == '\'') lQuoted = !lQuoted;
                    else if (lQuoted) continue;
                    else if (lChar == '(') lDepth++;
                    else if (lChar == ')' && lDepth-- == 0) break;
                    else if (lChar == ',' && lDepth == 0) lComma = lComma < 0 ? i : lComma;
                }
                if (lComma < 0 || i >= aSql.Length)
                    continue;
                string lSide = char.ToUpper(lCalls[c].Groups[1].Value[0]) == 'L' ? "LEADING" : "TRAILING";
                aSql = aSql.Substring(0, lCalls[c].Index) + "TRIM(" + lSide + " " + aSql.Substring(lComma + 1, i - lComma - 1).Trim()
                    + " FROM " + aSql.Substring(lStart, lComma - lStart) + aSql.Substring(i);
            }
            return aSql;
        }

        /// <summary>Stored functions whose trailing parameters Oracle declares with defaults, and
        /// those defaults (null for a parameter without one); MariaDB's functions have none.</summary>
        private static readonly Dictionary<string, string[]> sDefaultArguments = new Dictionary<string, string[]>
        {
            // The workflow database's GetObjectStateCode(aId, aDate DEFAULT SYSDATE).
            { "GetObjectStateCode", new string[] { null, "SYSDATE" } },
            // Oracle's REPLACE(aText, aSearch) removes aSearch; MariaDB's Oracle mode reads a NULL
            // replacement as empty text.
            { "REPLACE", new string[] { null, null, "NULL" } },
        };

        /// <summary>A call of such a function that leaves trailing arguments off gets their
        /// defaults written out, as Oracle fills them.</summary>
        internal static string DefaultArguments(string aSql)
        {
            foreach (KeyValuePair<string, string[]> lFunction in sDefaultArguments)
            {
                Regex lCall = new Regex(@"\b" + Regex.Escape(lFunction.Key) + @"\s*\(", Opt);
                for (Match lMatch = lCall.Match(aSql); lMatch.Success; lMatch = lCall.Match(aSql, lMatch.Index + lMatch.Length))
                {
                    int lDepth = 0, lArguments = 1, i = lMatch.Index + lMatch.Length;
                    bool lQuoted = false;
                    for (; i < aSql.Length; i++)
                    {
                        char c = aSql[i];
                        if (c == '\'') lQuoted = !lQuoted;
                        else if (lQuoted) continue;
                        else if (c == '(') lDepth++;
                        else if (c == ')' && lDepth-- == 0) break;
                        else if (c == ',' && lDepth == 0) lArguments++;
                    }
                    if (i < aSql.Length && lArguments < lFunction.Value.Length)
                        aSql = aSql.Insert(i, string.Concat(lFunction.Value.Skip(lArguments).Select(d => ", " + d)));
                }
            }
            return aSql;
        }

        /// <summary>A stored procedure runs as CALL with its parameters in the order they were
        /// added; ref cursors are the result sets the procedure selects.</summary>
        internal static Plan PlanProcedure(string aName, OracleParameterCollection aParameters)
        {
            Plan lPlan = new Plan { Outputs = new List<OracleParameter>(), Cursors = new List<OracleParameter>() };
            List<string> lArgs = new List<string>();
            foreach (OracleParameter lPar in aParameters)
            {
                if (lPar.OracleDbType == OracleDbType.RefCursor)
                    lPlan.Cursors.Add(lPar);
                else if (lPar.Direction == ParameterDirection.Input)
                    lArgs.Add("@" + lPar.ParameterName);
                else
                {
                    lPlan.Outputs.Add(lPar);
                    lArgs.Add("@o_" + lPar.ParameterName);
                }
            }
            StringBuilder lSql = new StringBuilder();
            foreach (OracleParameter lPar in lPlan.Outputs)
                if (lPar.Direction == ParameterDirection.InputOutput)
                    lSql.Append("SET @o_" + lPar.ParameterName + " = @" + lPar.ParameterName + "; ");
            lSql.Append("CALL " + aName + "(" + string.Join(", ", lArgs) + ")");
            if (lPlan.Outputs.Count > 0)
                lSql.Append("; SELECT " + string.Join(", ", lPlan.Outputs.Select(p => "@o_" + p.ParameterName)));
            lPlan.Sql = lSql.ToString();
            return lPlan;
        }

        /// <summary>Oracle names an unquoted column in upper case, and an unaliased SEQ.NEXTVAL
        /// just NEXTVAL.</summary>
        internal static string ColumnName(string aName)
        {
            Match lQualified = Regex.Match(aName, @"^\w+\.(\w+)$");
            if (lQualified.Success)
                aName = lQualified.Groups[1].Value;
            return aName.ToUpperInvariant();
        }

        /// <summary>Applies the change to the SQL outside its string literals, quoted names and
        /// comments.</summary>
        internal static string OutsideLiterals(string aSql, Func<string, string> aChange)
        {
            StringBuilder lResult = new StringBuilder();
            int lStart = 0, i = 0;
            while (i < aSql.Length)
            {
                char c = aSql[i];
                int lEnd = -1;
                if (c == '\'' || c == '"')
                {
                    lEnd = i + 1;
                    while (lEnd < aSql.Length && !(aSql[lEnd] == c && (lEnd + 1 >= aSql.Length || aSql[lEnd + 1] != c)))
                        lEnd += aSql[lEnd] == c ? 2 : 1;
                    lEnd++;
                }
                else if (c == '-' && i + 1 < aSql.Length && aSql[i + 1] == '-')
                {
                    lEnd = aSql.IndexOf('\n', i);
                    if (lEnd < 0) lEnd = aSql.Length;
                }
                else if (c == '/' && i + 1 < aSql.Length && aSql[i + 1] == '*')
                {
                    lEnd = aSql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    lEnd = lEnd < 0 ? aSql.Length : lEnd + 2;
                }
                if (lEnd < 0) { i++; continue; }
                lEnd = Math.Min(lEnd, aSql.Length);
                lResult.Append(aChange(aSql.Substring(lStart, i - lStart))).Append(aSql, i, lEnd - i);
                lStart = i = lEnd;
            }
            return lResult.Append(aChange(aSql.Substring(lStart))).ToString();
        }

        /// <summary>Oracle's ':NAME' binds become MySqlConnector's '@NAME'; a name that MariaDB
        /// reserves and Oracle does not (LIMIT, SSL, OVER where no window follows) is quoted, as Oracle
        /// SQL only uses it as a name there.</summary>
        internal static string Binds(string aSql)
        {
            return OutsideLiterals(aSql, s => Regex.Replace(Regex.Replace(s, @"(?<![:\w]):([A-Za-z_]\w*)", "@$1"),
                @"(?<![\w.@])(LIMIT\b|SSL\b|OVER\b(?!\s*\())", "\"$1\"", RegexOptions.IgnoreCase));
        }

        /// <summary>Rewrites each "SELECT ... FROM T [alias] [WHERE w] START WITH s CONNECT BY
        /// PRIOR x = y" block (clauses in either order) as a recursive query with the same rows,
        /// in the same order for a chain; LEVEL becomes the depth column LVL_.</summary>
        internal static string ConnectBy(string aSql)
        {
            string lSql = aSql;
            Match lConnect;
            while ((lConnect = Regex.Match(lSql, @"\bCONNECT\s+BY\s", Opt)).Success)
            {
                int[] lDepth = Depths(lSql);
                int lPos = lConnect.Index, d = lDepth[lPos];
                int lBegin = -1;
                for (int i = lPos; i >= 0; i--)
                {
                    if (lDepth[i] < d) break;
                    if (lDepth[i] == d && Regex.IsMatch(lSql.Substring(i, Math.Min(7, lSql.Length - i)), @"^SELECT\b", RegexOptions.IgnoreCase)
                        && (i == 0 || !char.IsLetterOrDigit(lSql[i - 1]) && lSql[i - 1] != '_'))
                        lBegin = i;
                    if (lBegin >= 0) break;
                }
                int lEnd = lSql.Length;
                for (int i = lPos; i < lSql.Length; i++)
                {
                    if (lDepth[i] < d || lSql[i] == ')' && lDepth[i] == d) { lEnd = i; break; }
                    if (lDepth[i] == d && (i == 0 || !char.IsLetterOrDigit(lSql[i - 1]) && lSql[i - 1] != '_'))
                    {
                        Match lStop = Regex.Match(lSql.Substring(i), @"^(UNION|ORDER\s+BY|MINUS|INTERSECT)\b", RegexOptions.IgnoreCase);
                        if (lStop.Success) { lEnd = i; break; }
                    }
                }
                string lBlock = lSql.Substring(lBegin, lEnd - lBegin);
                string lTail = lSql.Substring(lEnd);
                // The rows come in hierarchy order when the block is the whole query, not a part
                // of a UNION (whose ORDER BY could name only the union's own columns).
                bool lWhole = d == 0 && lTail.Trim().Length == 0 && !Regex.IsMatch(lSql.Substring(0, lBegin), @"\b(UNION(\s+ALL)?|MINUS|INTERSECT)\s*$", Opt);
                lSql = lSql.Substring(0, lBegin) + RecursiveBlock(lBlock, lWhole) + lTail;
            }
            return Regex.Replace(lSql, @"\bLEVEL\b", "LVL_", RegexOptions.IgnoreCase);
        }

        /// <summary>The parenthesis depth of each character; a parenthesis counts as inside.</summary>
        private static int[] Depths(string aSql)
        {
            int[] lDepth = new int[aSql.Length];
            int d = 0;
            bool lQuoted = false;
            for (int i = 0; i < aSql.Length; i++)
            {
                char c = aSql[i];
                if (c == '\'') lQuoted = !lQuoted;
                if (!lQuoted && c == '(') d++;
                lDepth[i] = d;
                if (!lQuoted && c == ')') d--;
            }
            return lDepth;
        }

        private static string RecursiveBlock(string aBlock, bool aOrder)
        {
            Match lHead = Regex.Match(aBlock, @"^SELECT\s+(.*?)\s+FROM\s+(\w+)(?:\s+(?!WHERE\b|START\b|CONNECT\b)(\w+))?\s+(.*)$", Opt);
            if (!lHead.Success)
                throw new NotSupportedException("CONNECT BY form not supported: " + aBlock);
            string lColumns = lHead.Groups[1].Value, lTable = lHead.Groups[2].Value;
            string lAlias = lHead.Groups[3].Success ? lHead.Groups[3].Value : lTable;
            string lRest = lHead.Groups[4].Value;

            MatchCollection lClauses = Regex.Matches(lRest, @"\b(WHERE|START\s+WITH|CONNECT\s+BY)\b", Opt);
            string lWhere = null, lStart = null, lConnect = null;
            for (int i = 0; i < lClauses.Count; i++)
            {
                int lFrom = lClauses[i].Index + lClauses[i].Length;
                int lTo = i + 1 < lClauses.Count ? lClauses[i + 1].Index : lRest.Length;
                string lText = lRest.Substring(lFrom, lTo - lFrom).Trim();
                string lKey = lClauses[i].Value.ToUpperInvariant();
                if (lKey == "WHERE") lWhere = lText;
                else if (lKey.StartsWith("START")) lStart = lText;
                else lConnect = lText;
            }
            string lPrefix = Regex.Escape(lAlias) + @"\.";
            Match lPrior = Regex.Match(lConnect, @"^PRIOR\s+(?:" + lPrefix + @")?(\w+)\s*=\s*(?:" + lPrefix + @")?(\w+)$", Opt);
            string lParentColumn, lChildColumn;
            if (lPrior.Success) { lParentColumn = lPrior.Groups[1].Value; lChildColumn = lPrior.Groups[2].Value; }
            else
            {
                lPrior = Regex.Match(lConnect, @"^(?:" + lPrefix + @")?(\w+)\s*=\s*PRIOR\s+(?:" + lPrefix + @")?(\w+)$", Opt);
                if (!lPrior.Success)
                    throw new NotSupportedException("CONNECT BY condition not supported: " + lConnect);
                lParentColumn = lPrior.Groups[2].Value; lChildColumn = lPrior.Groups[1].Value;
            }
            string lStartCondition = Regex.Replace(lStart, @"\b" + lPrefix, "T_.", RegexOptions.IgnoreCase);

            return "SELECT " + lColumns + " FROM (WITH RECURSIVE CB_ AS (SELECT T_.*, 1 AS LVL_ FROM " + lTable + " T_ WHERE " + lStartCondition
                + " UNION ALL SELECT T_.*, CB_.LVL_ + 1 FROM " + lTable + " T_ JOIN CB_ ON T_." + lChildColumn + " = CB_." + lParentColumn
                + ") SELECT * FROM CB_) " + lAlias + (lWhere != null ? " WHERE " + lWhere : string.Empty) + (aOrder ? " ORDER BY LVL_" : " ");
        }
    }
}
