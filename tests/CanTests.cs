/*
 * Exercises the library's CAN commands against the loopback module that Session starts, with one
 * open connection per test. Round-trip tests send messages or configure objects and read the
 * result back. Wire-form tests capture the request lines the module prints through Wire and look
 * for the expected hex fields. The rest use Fails to check the exact exception text raised for
 * invalid filters, repeaters, messages and run states.
 */
using System.Collections.Generic;
using System.Linq;
using RENDANOR.MesSyII.Lib;
using Xunit;

namespace Tests
{
    public class CanTests : Session
    {
        /// <summary>
        /// Builds a filter whose eight collections follow the constructor's field order, varying
        /// only the external 32-bit mask count and the external 16-bit list count; one 32-bit list
        /// entry (0x18FF0001) and two 16-bit list entries (0x7FF, 0x100) are always added, so every
        /// filter built here contains list entries.
        /// </summary>
        private static CanFilter Filter(bool streaming, int external32BitMasks, int external16BitLists)
        {
            return new CanFilter(streaming,
                Enumerable.Repeat(0x1FFFFFFFu, external32BitMasks).ToList(), new List<uint>(),
                new List<ushort>(), Enumerable.Repeat((ushort)0x123, external16BitLists).ToList(),
                new List<uint>(), new List<uint> { 0x18FF0001 }, new List<ushort> { 0x7FF, 0x100 }, new List<ushort>());
        }

        /// <summary>
        /// Leaves the timestamp out, since the messages read back carry timestamps (hasTimestamps
        /// is asserted true below) that the messages as built do not set.
        /// </summary>
        private static void AssertSameMessage(CanMessage expected, CanMessage actual)
        {
            Assert.Equal(expected.Controller, actual.Controller);
            Assert.Equal(expected.IsExtendedId, actual.IsExtendedId);
            Assert.Equal(expected.Id, actual.Id);
            Assert.Equal(expected.Data, actual.Data);
        }

        [Fact]
        public void CanControllerIsSetUp()
        {
            CommandsMicrocontroller.SetCanTermination(1, CanController.Can1External, TerminationResistorValue.Ohm120);
            CommandsMicrocontroller.SetCanBaudrate(1, CanController.Can1External, CanBaudrate.KBit500);
            CommandsMicrocontroller.SetCanTransceiverState(1, CanController.Can1External, true);
            // For Filter(false, 2, 1) the eight counts are 2, 0, 0, 1, 0, 1, 2, 0, one per
            // collection in order, and the values follow: two 0x1FFFFFFF masks, one 0x123, then
            // 0x18FF0001, 0x7FF and 0x100; empty collections add no values.
            string wire = Wire(() => CommandsMicrocontroller.SetCanFilter(1, Filter(false, 2, 1)));
            // Streaming flag, eight counts, then the values in field order.
            Assert.Contains("05" + "00" + "0200000100010200" + "1FFFFFFF1FFFFFFF" + "0123" + "18FF0001" + "07FF0100", wire);
        }

        [Fact]
        public void CanMessagesSentAreReadBack()
        {
            CanMessage single = new CanMessage(CanController.Can2Onboard, false, 0x7FF, new byte[] { 1, 2, 3 });
            List<CanMessage> list = new List<CanMessage>
            {
                new CanMessage(CanController.Can2Onboard, true, 0x1ABCDEF0, new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0x00, 0x11 }),
                new CanMessage(CanController.Can2Onboard, false, 0x001, new byte[0]),
            };
            // Streaming is switched on first, then the single-message and list overloads queue
            // three messages in all on the same controller of microcontroller 2.
            CommandsMicrocontroller.ControlCanStreaming(2, CanController.Can2Onboard, true, false);
            CommandsMicrocontroller.SendCanMessage(2, single);
            CommandsMicrocontroller.SendCanMessage(2, list);

            // Asking for 2 of the 3 queued messages returns them in send order, reporting 2
            // requested, 2 serialized, 1 remaining and no overflow.
            CommandsMicrocontroller.ReadCanMessages(2, CanController.Can2Onboard, 2, out byte overflow, out bool hasTimestamps,
                out int requested, out int serialized, out int remaining, out List<CanMessage> messages);
            Assert.Equal((0, true, 2, 2, 1), (overflow, hasTimestamps, requested, serialized, remaining));
            AssertSameMessage(single, messages[0]);
            AssertSameMessage(list[0], messages[1]);

            // Asking for 10 returns only what is left: one message, leaving 0.
            CommandsMicrocontroller.ReadCanMessages(2, CanController.Can2Onboard, 10, out _, out _, out _, out serialized, out remaining, out messages);
            Assert.Equal((1, 0), (serialized, remaining));
            AssertSameMessage(list[1], messages.Single());
        }

        [Fact]
        public void ResidualBusSimulationIsConfiguredAndRun()
        {
            CanMessage message = new CanMessage(CanController.Can1External, false, 0x321, new byte[] { 9, 8 });
            string wire = Wire(() => CommandsMicrocontroller.CanConfigureResidualBusObject(1, new CanResidualBusSimulation(4, 100, 20, message)));
            // Index 4, then 100 and 20 as 32-bit hex (0x64, 0x14), the data length 2 and ID 0x321,
            // with the two data bytes padded with zeros to eight.
            Assert.Contains("14" + "04" + "00000064" + "00000014" + "02" + "00000321" + "00000000" + "0908000000000000", wire);
            // An object run state goes with the global flag false; the next call uses the global
            // flags alone, since the two cannot be combined.
            CommandsMicrocontroller.CanSetRunStateResidualBus(1, false, new CanObjectRunState { Index = 4, Enable = true });
            CommandsMicrocontroller.CanSetRunStateResidualBus(1, true, false);
        }

        [Fact]
        public void MessageCounterCountsMatchingMessages()
        {
            CommandsMicrocontroller.CanConfigureMessageCounterObject(3, new CanMessageCounter(5, CanController.Can1External, true, 0x10203040));
            CommandsMicrocontroller.CanSetRunStateMessageCounter(3, false, new CanObjectRunState { Index = 5, Enable = true });
            // The second message has the same ID number but a standard ID, so only the first and
            // third match counter 5.
            CommandsMicrocontroller.SendCanMessage(3, new List<CanMessage>
            {
                new CanMessage(CanController.Can1External, true, 0x10203040, new byte[] { 1 }),
                new CanMessage(CanController.Can1External, false, 0x10203040, new byte[] { 2 }),
                new CanMessage(CanController.Can1External, true, 0x10203040, new byte[] { 3, 4 }),
            });

            // Count 2, and the last match is the third message, with data {3, 4} and a timestamp
            // set by the module.
            CommandsMicrocontroller.CanReadMessageCounter(3, CanController.Can1External, 5, out bool enabled, out uint count, out CanMessage last);
            Assert.Equal((true, 2u), (enabled, count));
            Assert.Equal(new byte[] { 3, 4 }, last.Data);
            Assert.NotEqual(0u, last.Timestamp);
            // This overload finds the counter by ID format and ID instead of by index and reaches
            // the same counter 5.
            CommandsMicrocontroller.CanReadMessageCounter(3, CanController.Can1External, true, 0x10203040, out enabled, out count, out last);
            Assert.Equal((true, 2u, 0x10203040u), (enabled, count, last.Id));

            CommandsMicrocontroller.CanSetRunStateMessageCounter(3, false, false);
            // After the global call, the object run state disables counter 5, which the read below
            // confirms.
            CommandsMicrocontroller.CanSetRunStateMessageCounter(3, false, new CanObjectRunState { Index = 5, Enable = false });
            CommandsMicrocontroller.CanReadMessageCounter(3, CanController.Can1External, 5, out enabled, out _, out _);
            Assert.False(enabled);
        }

        [Fact]
        public void RepeaterIsConfiguredAndRun()
        {
            CanRepeater repeater = new CanRepeater(1, CanController.Can2Onboard, false, true, 0x100, 0x1000, new byte[] { 0xFF }, new byte[] { 0x22 }, new byte[] { 7, 7 });
            string wire = Wire(() => CommandsMicrocontroller.CanConfigureRepeaterObject(1, repeater));
            // 0x100 and 0x1000 go out as 32-bit hex, and each of the three data arrays is padded
            // with zeros to eight bytes.
            Assert.Contains("19" + "0150" + "00000100" + "00001000" + "0102" + "FF00000000000000" + "2200000000000000" + "0707000000000000", wire);
            CommandsMicrocontroller.CanSetRunStateRepeater(1, new CanObjectRunState { Index = 1, Enable = true, Controller = CanController.Can2Onboard });
            CommandsMicrocontroller.CanSetRunStateRepeater(1, false);
        }

        [Fact]
        public void MessageManipulationIsConfigured()
        {
            CanMessageManipulation manipulation = new CanMessageManipulation(2, 4, CanController.Can1External, true, false, CanMessageManipulationMode.Counter, 8, 4, 0);
            Assert.Contains("21" + "0204011008040000" + "0000", Wire(() => CommandsMicrocontroller.CanConfigureMessageManipulationObject(1, manipulation)));
        }

        [Fact]
        public void CanFilterRejectsMasksInStreamingOddMaskCountsAndTooManyRegisters()
        {
            // Filter always adds list entries, so streaming is refused.
            Fails("CanFilter: Streaming does not support list mode.", () => CommandsMicrocontroller.SetCanFilter(1, Filter(true, 2, 0)));
            // Three external 32-bit masks is an odd count and is refused; two pass above.
            Fails("CanFilter: List configuration invalid.", () => CommandsMicrocontroller.SetCanFilter(1, Filter(false, 3, 0)));
            // 14 extended masks weigh 56, the limit; one standard list entry more passes it.
            CommandsMicrocontroller.SetCanFilter(1, Filter(false, 14, 0));
            Fails("CanFilter: Number of usable filter registers per CAN controller is limited to 56.", () => CommandsMicrocontroller.SetCanFilter(1, Filter(false, 14, 1)));
        }

        [Fact]
        public void CanRepeaterRejectsLongDataAndMaskOfAnotherLength()
        {
            // The last array has 9 bytes, one over the limit.
            Fails("CanRepeater: Length of CAN message is limited to 8 bytes.", () => CommandsMicrocontroller.CanConfigureRepeaterObject(1,
                new CanRepeater(1, CanController.Can1External, false, false, 1, 2, new byte[1], new byte[1], new byte[9])));
            // The AND mask has 2 bytes, the compare data 1.
            Fails("CanRepeater: Length of AND mask and compare data must match.", () => CommandsMicrocontroller.CanConfigureRepeaterObject(1,
                new CanRepeater(1, CanController.Can1External, false, false, 1, 2, new byte[2], new byte[1], new byte[1])));
        }

        [Fact]
        public void CanMessageDataIsLimitedTo8Bytes()
        {
            Fails("CanMessage: Length of CAN message is limited to 8 bytes.", () =>
                CommandsMicrocontroller.SendCanMessage(1, new CanMessage(CanController.Can1External, false, 1, new byte[9])));
        }

        [Fact]
        public void RunStatesRejectGlobalFlagsTogetherWithObjects()
        {
            CanObjectRunState state = new CanObjectRunState { Index = 1, Enable = true };
            // A global flag of true together with an object state is refused for both the residual
            // bus and the message counter.
            Fails("CommandsMicrocontroller: Cannot apply global states as well as specific states at one time.", () =>
                CommandsMicrocontroller.CanSetRunStateResidualBus(1, true, state));
            Fails("CommandsMicrocontroller: Cannot apply global states as well as specific states at one time.", () =>
                CommandsMicrocontroller.CanSetRunStateMessageCounter(1, true, state));
        }
    }
}
