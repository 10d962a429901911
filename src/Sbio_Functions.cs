/*
 * Enumerations with explicit numeric codes for GPIO pins and modes, the Uc2Host and Host2Uc
 * functions, and green and orange LED behaviour.
 */
namespace RENDANOR.MesSyII.Lib
{
    public enum IoPin
    {
        Gpio0 = 0x00,
        Gpio1 = 0x01,
        Gpio2 = 0x02,
        Gpio3 = 0x03
    }
    public enum IoMode
    {
        /// <summary>
        /// The high nibble separates inputs (0x0_) from outputs (0x1_), and the low nibble picks
        /// the variant.
        /// </summary>
        InputFloating = 0x00,
        InputPullDown = 0x01,
        InputPullUp = 0x02,
        OutputOpenDrain = 0x10,
        OutputPushPull = 0x11
    }
    public enum Uc2HostFunction
    {
        None = 0x00,
        ErrorDetected = 0x01,
        NumberCanMessagesHit = 0x02,
    }
    public enum Host2UcFunction
    {
        None = 0x00,
        TriggerErrorOut = 0x01,
    }
    public enum GreenLedFunction
    {
        DontChange = 0x00,
        BootComplete = 0x01,
        Flash = 0x02,
        SystemUsage = 0x03,
    }
    public enum OrangeLedFunction
    {
        DontChange = 0x00,
        ErrorOnly = 0x01,
        SpiRx = 0x02,
        CanRx = 0x03,
        SerialRx = 0x04,
        Flash = 0x05,
        LampTest = 0x06,
    }
}
