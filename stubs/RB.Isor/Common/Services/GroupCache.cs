// Stand-in for the bank's common services library, group cache
// (RB.Isor.Common.Services.GroupCache): a partner's economic group from the directory's group
// service, kept for ten minutes per partner.
using System;
using System.Collections.Generic;
using cz.belletix.db;

namespace RB.Isor.Common.Services
{
    public static class GroupCache
    {
        private static readonly Dictionary<long, KeyValuePair<DateTime, SubjebelleTixService.Group>> sGroups = new Dictionary<long, KeyValuePair<DateTime, SubjebelleTixService.Group>>();

        /// <summary>The economic group of the ISR partner (by its subject id, RM_PARTNER.CODE);
        /// null when the partner belongs to none.</summary>
        public static SubjebelleTixService.Group GetPartnerGroup(long aIdPartner, DBLib aDb)
        {
            lock (sGroups)
            {
                KeyValuePair<DateTime, SubjebelleTixService.Group> lEntry;
                if (sGroups.TryGetValue(aIdPartner, out lEntry) && DateTime.Now - lEntry.Key < TimeSpan.FromMinutes(10))
                    return lEntry.Value;
            }
            ParameterCollection lPars = new ParameterCollection(aDb);
            lPars.AddLong("ID", aIdPartner);
            SubjebelleTixService.Group lGroup = SubjebelleTix.GetSubjectMainGroup(aDb.GetResult("SELECT CODE FROM RM_PARTNER WHERE IDPARTNER = @ID", lPars));
            lock (sGroups)
                sGroups[aIdPartner] = new KeyValuePair<DateTime, SubjebelleTixService.Group>(DateTime.Now, lGroup);
            return lGroup;
        }
    }
}
