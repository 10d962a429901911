/*
 * Enumeration of termination resistor settings, whose codes are indices, not ohms.
 */
namespace RENDANOR.MesSyII.Lib
{
    public enum TerminationResistorValue
    {
        Zero = 0x00,
        Ohm60 = 0x01,
        Ohm120 = 0x02,
    }
}
