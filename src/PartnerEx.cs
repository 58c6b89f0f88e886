/*
 * Holds a Partner object together with the ids and display names of its AM, RM and CA users, its
 * region and its industry, with no logic.
 */
namespace cz.belletix.ISRCorporateBase {

	public class PartnerEx
	{
		public RB.Isor.Common.Services.Partner Partner { get; set; }
		public long IdUserAM { get; set; }
		public string UserAM { get; set; }
		public long IdUserRM { get; set; }
		public string UserRM { get; set; }
		public long IdUserCA { get; set; }
		public string UserCA { get; set; }
		public long IdRegion { get; set; }
		public string Region { get; set; }
		public long IdIndustry { get; set; }
		public string Industry { get; set; }
	}
}
