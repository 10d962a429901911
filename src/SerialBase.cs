/*
 * Encodes serial controller selection for the serial command records: the controller number 1 to 5
 * is placed in the upper four bits of a byte, and an optional table index fills the lower bits.
 * The other serial serializers use this byte as their controller or mode field.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialBase
    {
        private static string Source = "SerialBase";

        public static byte GetControllerIndex(
            SerialController controller)
        {
            // Enum values outside Serial1 to Serial5 reach the default branch and are reported
            // through Error.Throw.
            byte controllerIndex = 1;
            switch (controller)
            {
                case SerialController.Serial1:
                    {
                        controllerIndex = 1;
                        break;
                    }
                case SerialController.Serial2:
                    {
                        controllerIndex = 2;
                        break;
                    }
                case SerialController.Serial3:
                    {
                        controllerIndex = 3;
                        break;
                    }
                case SerialController.Serial4:
                    {
                        controllerIndex = 4;
                        break;
                    }
                case SerialController.Serial5:
                    {
                        controllerIndex = 5;
                        break;
                    }
                default:
                    {
                        Error.Throw(Source, "Serial controller index out of range (allowed: 1-3/5).");
                        break;
                    }
            }
            // Shifting by four puts the number in the upper nibble, e.g. Serial3 becomes 0x30.
            return (byte)(controllerIndex << 4);
        }

        public static byte GetControllerAndTableIndex(SerialController controller, byte tableIndex)
        {
            ushort maxTableIndex = 3;
            // Table indexes 0 to 3 fit the low two bits, so OR-ing them in never disturbs the
            // controller nibble; Serial2 with table 3 gives 0x20 | 0x03 = 0x23.
            if (tableIndex > maxTableIndex)
            {
                Error.Throw(Source, "Table index is limited to {0}.", maxTableIndex);
            }
            byte controllerIndex = SerialBase.GetControllerIndex(controller);
            return (byte)(controllerIndex | tableIndex);
        }
    }
}
