// Stand-in for the bank's common services library (RB.Isor.Common.Services): the partner as the
// subject directory hands it out.
namespace RB.Isor.Common.Services
{
    public class Partner
    {
    }
}
