/*
 * Enumerations with explicit numeric codes for serial controller, stop bits, parity, word length
 * and scheduler state.
 */
namespace RENDANOR.MesSyII.Lib
{
    public enum SerialController
    {
        /// <summary>
        /// Controllers are numbered from 0x01, while CanController starts at 0x00.
        /// </summary>
        Serial1 = 0x01,
        Serial2 = 0x02,
        Serial3 = 0x03,
        Serial4 = 0x04,
        Serial5 = 0x05
    }
    public enum SerialStopbit
    {
        Bit05 = 0x00,
        Bit1 = 0x01,
        Bit15 = 0x02,
        Bit2 = 0x03
    }
    public enum SerialParity
    {
        None = 0x00,
        Even = 0x01,
        Odd = 0x02
    }
    public enum SerialWorldLength
    {
        Bit8 = 0x00,
        Bit9 = 0x01
    }
    public enum SerialSchedulerState
    {
        StartAfterCompleted = 0x22,
    }
}
