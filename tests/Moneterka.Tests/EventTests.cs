/*
 * Builds one 32-byte event record by hand and checks what Event reads from it, then breaks the
 * date or blanks the slot to see how such records are flagged. The assembly-level attribute below
 * turns off parallel test runs for the whole test assembly, so the device tests and the tests that
 * set environment variables never overlap.
 */
using System;
using Pelnenia.Moneterka.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelnenia.Moneterka.Tests
{
    public class EventTests
    {
        static byte[] Record()
        {
            // 2024-12-31 23:59, Tuesday; price 2.50; money sum 258.50; board temperature 12.0.
            var data = new byte[32];
            data[0] = 0x59;
            data[1] = 0x23;
            data[2] = 0x02;
            data[3] = 0x31;
            data[4] = 0x12;
            data[5] = 0x24;
            data[8] = 2;
            data[9] = 50;
            data[10] = 1;
            data[11] = 2;
            data[12] = 50;
            data[29] = 100;
            // The type byte sits at index 30, and its value picks the name asserted in
            // ParsesTheRecordsFields.
            data[30] = (byte)EventType.CoinCountReset;
            return data;
        }

        [Fact]
        public void ParsesTheRecordsFields()
        {
            var ev = new Event(Record());
            Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 0), ev.Date);
            Assert.False(ev.IsEmpty);
            Assert.Equal(2.50m, ev.Price);
            Assert.Equal(258.50m, ev.MoneySum);
            // Compared to six decimal places, since BoardTemp is a floating-point value.
            Assert.Equal(12.0, ev.BoardTemp, 6);
            Assert.Equal("Kasowanie licznika monet", ev.TypeOfEventName);
        }

        [Fact]
        public void ImpossibleDateGivesNoDateAndAnEmptyRecord()
        {
            var data = Record();
            // Two date bytes are changed so the record no longer names a real date.
            data[3] = 0x30;
            data[4] = 0x02;
            var ev = new Event(data);
            // No exception is thrown: a date that can't be built leaves Date null, and the record
            // counts as empty.
            Assert.Null(ev.Date);
            Assert.True(ev.IsEmpty);
        }

        [Fact]
        public void ErasedSlotIsEmptyAndItsTypeUnknown()
        {
            var data = Record();
            // 0xFF goes in the first date byte and in the type byte, and the type falls back to
            // the unknown name.
            data[0] = 0xFF;
            data[30] = 0xFF;
            var ev = new Event(data);
            Assert.True(ev.IsEmpty);
            Assert.Equal("Nieznane", ev.TypeOfEventName);
        }
    }
}
