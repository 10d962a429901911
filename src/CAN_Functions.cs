/*
 * Enumerations giving explicit numeric codes for CAN controller, bit rate, filter mode and scale,
 * and message manipulation.
 */
namespace RENDANOR.MesSyII.Lib
{
    public enum CanController
    {
        Can1External = 0x00,
        Can2Onboard = 0x01,
    }
    public enum CanBaudrate
    {
        /// <summary>
        /// Codes count 0x00 to 0x07 by rising rate, so KBit500 is 0x05.
        /// </summary>
        KBit100 = 0x00,
        KBit125 = 0x01,
        KBit200 = 0x02,
        KBit250 = 0x03,
        KBit400 = 0x04,
        KBit500 = 0x05,
        KBit800 = 0x06,
        KBit1000 = 0x07,

    }
    public enum CanFilterMode
    {
        Mask = 0x00,
        List = 0x01
    }
    public enum CanFilterScale
    {
        StandardIdentifier = 0x00,
        ExtendedIdentifier = 0x01
    }
    public enum CanMessageManipulationMode
    {
        None = 0x00,
        /// <summary>
        /// Counter is 0x10, not 0x01.
        /// </summary>
        Counter = 0x10,
    }
}
