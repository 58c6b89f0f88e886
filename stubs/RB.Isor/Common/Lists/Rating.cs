// Stand-in for the bank's common library, ratings (RB.Isor.Common.Lists): the rating scale
// RM_RATINGWORLD (Rating), the rating segments or models RM_RATINGSEGMENT whose ids src stores as
// IDRATINGSEGMENT (RatingType), the rating groups of RM_RATINGWORLDINGRP (a rating belongs to a
// group, for every segment or for one IDRATINGSEGMENT; RatingSegment names the group), and the
// collateral discounts per segment and rating RM_RATINGDISCOUNT (RatingDiscount). Each row is
// valid from VALIDFROM to VALIDTO.
using System;
using System.Data;
using cz.belletix.db;

namespace RB.Isor.Common.Lists
{
    /// <summary>The rating group (RM_RATINGWORLDINGRP.IDRATINGWORLDGROUP) a rating is looked up
    /// in; SegmentAll looks in no particular group.</summary>
    public enum RatingSegment
    {
        SegmentAll = 0,
        Default = 1,
        Customer = 2,
        Corp = 3
    }

    public class Rating
    {
        public long Id { get; private set; }

        public string Name { get; private set; }

        private static Rating Find(DBLib aDb, RatingSegment aSegment, string aWhere, ParameterCollection aPars)
        {
            string lSql = "SELECT R.IDRATINGWORLD, R.NAME FROM RM_RATINGWORLD R WHERE " + aWhere;
            if (aSegment != RatingSegment.SegmentAll)
            {
                lSql += " AND EXISTS (SELECT 1 FROM RM_RATINGWORLDINGRP G WHERE G.IDRATINGWORLD = R.IDRATINGWORLD AND G.IDRATINGWORLDGROUP = @GRP)";
                aPars.AddLong("GRP", (long)aSegment);
            }
            DataTable lTable = aDb.GetDataTable(lSql + " ORDER BY R.VALIDFROM DESC", aPars);
            if (lTable.Rows.Count == 0)
                return null;
            return new Rating { Id = Convert.ToInt64(lTable.Rows[0]["IDRATINGWORLD"]), Name = lTable.Rows[0]["NAME"].ToString() };
        }

        /// <summary>The rating with the id (current or not) in the group; null when there is none.</summary>
        public static Rating GetRatingById(DBLib aDb, RatingSegment aSegment, long aIdRating)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdRating);
            return Find(aDb, aSegment, "R.IDRATINGWORLD = @ID", lPars);
        }

        /// <summary>The rating with the code valid now in the group; null when there is none.</summary>
        public static Rating GetRatingByCode(DBLib aDb, RatingSegment aSegment, string aCode)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("CODE", aCode);
            lPars.AddDateTime("NOW", DateTime.Now);
            return Find(aDb, aSegment, "R.CODE = @CODE AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO", lPars);
        }

        /// <summary>The id of the rating with the name valid now in the group; null when the name
        /// is empty or no rating has it.</summary>
        public static object GetIdRatingByNameSafe(DBLib aDb, RatingSegment aSegment, string aName)
        {
            if (string.IsNullOrEmpty(aName))
                return null;
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("NAME", aName);
            lPars.AddDateTime("NOW", DateTime.Now);
            Rating lRating = Find(aDb, aSegment, "R.NAME = @NAME AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO", lPars);
            return lRating == null ? null : (object)lRating.Id;
        }

        /// <summary>True when the rating is valid now and belongs now to the group (any group for
        /// SegmentAll) for the rating segment aIdRatingSegment.</summary>
        public static bool IsRatingValidInSegment(DBLib aDb, long aIdRating, long aIdRatingSegment, RatingSegment aSegment)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdRating);
            lPars.AddLong("IDRS", aIdRatingSegment);
            lPars.AddDateTime("NOW", DateTime.Now);
            string lSql = "SELECT COUNT(1) FROM RM_RATINGWORLD R JOIN RM_RATINGWORLDINGRP G ON (G.IDRATINGWORLD = R.IDRATINGWORLD) " +
                "WHERE R.IDRATINGWORLD = @ID AND @NOW BETWEEN R.VALIDFROM AND R.VALIDTO AND @NOW BETWEEN G.VALIDFROM AND G.VALIDTO " +
                "AND (G.IDRATINGSEGMENT IS NULL OR G.IDRATINGSEGMENT = @IDRS)";
            if (aSegment != RatingSegment.SegmentAll)
            {
                lSql += " AND G.IDRATINGWORLDGROUP = @GRP";
                lPars.AddLong("GRP", (long)aSegment);
            }
            return aDb.GetLongResult(lSql, lPars) > 0;
        }
    }

    public static class RatingType
    {
        /// <summary>The id of the rating segment (model) with the code valid now; null when the code
        /// is empty or unknown.</summary>
        public static object GetIdByCodeSafe(DBLib aDb, string aCode)
        {
            if (string.IsNullOrEmpty(aCode))
                return null;
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddString("CODE", aCode);
            lPars.AddDateTime("NOW", DateTime.Now);
            long lId = aDb.GetLongResult("SELECT IDRATINGSEGMENT FROM RM_RATINGSEGMENT WHERE CODE = @CODE AND @NOW BETWEEN VALIDFROM AND VALIDTO", lPars);
            return lId == long.MinValue ? null : (object)lId;
        }
    }

    public class RatingDiscount
    {
        /// <summary>The rating segment (RatingType) of the discount.</summary>
        public long IdRatingType { get; private set; }

        public long IdRating { get; private set; }

        /// <summary>The discount row with the id; null when there is none.</summary>
        public static RatingDiscount GetDetail(DBLib aDb, long aIdRatingDiscount)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdRatingDiscount);
            DataTable lTable = aDb.GetDataTable("SELECT IDRATINGSEGMENT, IDRATINGWORLD FROM RM_RATINGDISCOUNT WHERE IDRATINGDISCOUNT = @ID", lPars);
            if (lTable.Rows.Count == 0)
                return null;
            return new RatingDiscount { IdRatingType = Convert.ToInt64(lTable.Rows[0]["IDRATINGSEGMENT"]), IdRating = Convert.ToInt64(lTable.Rows[0]["IDRATINGWORLD"]) };
        }

        /// <summary>The id of the discount for the segment and rating valid at the date;
        /// long.MinValue when none is.</summary>
        public static long GetValidIdRatingDiscount(DBLib aDb, long aIdRatingType, long aIdRating, DateTime aDate)
        {
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("IDRS", aIdRatingType);
            lPars.AddLong("IDR", aIdRating);
            lPars.AddDateTime("D", aDate);
            return aDb.GetLongResult("SELECT IDRATINGDISCOUNT FROM RM_RATINGDISCOUNT WHERE IDRATINGSEGMENT = @IDRS AND IDRATINGWORLD = @IDR " +
                "AND @D BETWEEN VALIDFROM AND VALIDTO ORDER BY VALIDFROM DESC", lPars);
        }
    }
}
