// The library's example: connects to a module, prints its versions and temperatures, sends two CAN
// messages on CAN 1 of microcontroller 1 and reads them back, prints the system info, disconnects.
// Usage: dotnet run --project example -- <module address>
using System;
using System.Collections.Generic;
using RENDANOR.MesSyII.Lib;

public static class Program
{
    public static int Main(string[] args)
    {
        // Number of the microcontroller that every CommandsMicrocontroller call below addresses;
        // CAN 1 of this controller is both sent on and read from.
        byte controller = 1;
        try
        {
            // The module address comes from the first argument. Run without one, args[0] throws
            // IndexOutOfRangeException, which the catch below prints before returning 1, and the
            // finally block still calls Disconnect.
            int port = Communication.Connect(args[0], 1000, 1);
            Console.WriteLine("Connected, data port {0}", port);

            CommandsHost.GetVersions(out string rt, out string fpga, out string hw, out string compatibility);
            Console.WriteLine("Versions: RT {0}, FPGA {1}, hardware {2}, compatibility {3}", rt, fpga, hw, compatibility);
            CommandsHost.GetTemperatures(out List<Temperature> temperatures);
            foreach (Temperature t in temperatures)
            {
                Console.WriteLine("Temperature {0}: {1} (min {2}, max {3})", t.Label, t.Current, t.Min, t.Max);
            }

            CommandsMicrocontroller.SetCanBaudrate(controller, CanController.Can1External, CanBaudrate.KBit500);
            CommandsMicrocontroller.SetCanTransceiverState(controller, CanController.Can1External, true);
            Console.WriteLine("CAN 1 configured at 500 kbit/s");
            // One standard-id message with three data bytes and one extended-id message with the
            // full eight. CanMessage.Serialize throws for more than eight bytes, and 0x18FF0001 is
            // wider than 11 bits, so it is marked extended.
            CommandsMicrocontroller.SendCanMessage(controller, new List<CanMessage>
            {
                new CanMessage(CanController.Can1External, false, 0x123, new byte[] { 0x01, 0x02, 0x03 }),
                new CanMessage(CanController.Can1External, true, 0x18FF0001, new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0x00, 0x11 }),
            });
            // Only the message list is used; the five other out values are discarded.
            CommandsMicrocontroller.ReadCanMessages(controller, CanController.Can1External, 10, out _, out _, out _, out _, out _,
                out List<CanMessage> messages);
            foreach (CanMessage m in messages)
            {
                // Timestamp is the receive time that CanMessage.Deserialize reads from the record.
                // Convert.ToHexString prints the data as upper-case hex, for example 010203 for
                // the first message.
                Console.WriteLine("CAN read: id 0x{0:X}{1}, data {2}, timestamp {3}", m.Id, m.IsExtendedId ? " (extended)" : "",
                    Convert.ToHexString(m.Data), m.Timestamp);
            }

            CommandsMicrocontroller.ReadSystemInfo(controller, false, out uint tick, out uint status, out byte major,
                out byte minor, out byte level, out byte hardware);
            Console.WriteLine("System info: tick {0}, status 0x{1:X8}, firmware {2}.{3}, compatibility {4}, hardware {5}",
                tick, status, major, minor, level, hardware);
            // The exit code is 0 here and 1 after any exception; the finally block disconnects in
            // both cases, even when Connect itself failed.
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
        finally
        {
            Communication.Disconnect();
        }
    }
}
