/*
 * Holds one log entry: a timestamp, an error bit byte and an error text, each stored as given to
 * the constructor.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class Log
    {
        public uint Timestamp;
        public byte ErrorBit;
        public string ErrorText;

        public Log(
            uint timestamp,
            byte errorBit,
            string errorText)
        {
            this.Timestamp = timestamp;
            this.ErrorBit = errorBit;
            this.ErrorText = errorText;
        }
    }
}
