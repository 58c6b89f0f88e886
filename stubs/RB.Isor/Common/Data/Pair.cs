// Stand-in for the bank's common library, value holders (RB.Isor.Common.Data): a pair and a triple
// of values, e.g. a collateral id with the id of its new version.
namespace RB.Isor.Common.Data
{
    public class Pair<T1, T2>
    {
        public Pair(T1 aFirst, T2 aSecond)
        {
            First = aFirst;
            Second = aSecond;
        }

        public T1 First { get; set; }

        public T2 Second { get; set; }
    }

    public class Triple<T1, T2, T3>
    {
        public Triple(T1 aFirst, T2 aSecond, T3 aThird)
        {
            First = aFirst;
            Second = aSecond;
            Third = aThird;
        }

        public T1 First { get; set; }

        public T2 Second { get; set; }

        public T3 Third { get; set; }
    }
}
