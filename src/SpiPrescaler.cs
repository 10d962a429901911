/*
 * Enumeration of SPI clock prescaler choices.
 */
namespace RENDANOR.MesSyII.Lib
{
    public enum SpiPrescaler
    {
        /// <summary>
        /// Prescaler2 through Prescaler128 hold their divisor as the value.
        /// </summary>
        Prescaler2 = 2,
        Prescaler4 = 4,
        Prescaler8 = 8,
        Prescaler16 = 16,
        Prescaler32 = 32,
        Prescaler64 = 64,
        Prescaler128 = 128,
        Prescaler256 = 129,
    }
}
