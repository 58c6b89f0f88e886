// Stand-in for the bank's common library under its other spelling, NORSATIX.Isor.Common: the same
// types as RB.Isor.Common (which holds them), reached under this name through subclasses, so
// their static members answer under both names and every value of this spelling is also one of
// the RB spelling.
namespace NORSATIX.Isor.Common.Services
{
    public class SubjectDirectory : RB.Isor.Common.Services.SubjectDirectory
    {
    }
}

namespace NORSATIX.Isor.Common.Lists
{
    public class Currency : RB.Isor.Common.Lists.Currency
    {
    }
}
