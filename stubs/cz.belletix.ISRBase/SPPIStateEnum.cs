// Stand-in for the ISR application's base library (cz.belletix.ISRBase): the SPPI test states,
// numbered as the rows of ID_SPPISTATETYPE.
namespace cz.belletix.ISRBase
{
    public enum SPPIStateEnum
    {
        BEZ_TESTU = 1
    }
}
