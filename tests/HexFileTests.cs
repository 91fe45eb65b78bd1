/*
 * Tests HexFile against small files built by TestHelper.Record. Data records must land at their
 * 16-bit addresses in a buffer prefilled with 0xFF, and records of other types must be skipped.
 * Reading must stop at the end-of-file record, and the reported start and end must bound the bytes
 * written.
 */
namespace PRIVINEX.Tests
{
    using System.IO;
    using EP_USB_TEST;
    using NUnit.Framework;

    [TestFixture]
    public class HexFileTests
    {
        /// <summary>
        /// Filled through the ref arguments of each read, so a test checks them only after calling
        /// Read.
        /// </summary>
        private ushort m_start;
        private ushort m_end;

        /// <summary>
        /// Each call writes the lines to a fresh temp folder and reads them into a 64 KB buffer of
        /// 0xFF, so any address left untouched still reads 0xFF.
        /// </summary>
        private byte[] Read(params string[] lines)
        {
            string path = Path.Combine(TestHelper.NewFolder(), "T.H00");
            File.WriteAllLines(path, lines);
            byte[] buffer = new byte[0x10000];
            MainForm.memset(buffer, 0xff, buffer.Length);
            IFilePaser paser = new HexFile();
            paser.read(path, buffer, ref this.m_start, ref this.m_end);
            return buffer;
        }

        [Test]
        public void DataRecordsLandAtTheirAddressesUntilTheEndOfFileRecord()
        {
            byte[] buffer = this.Read(
                TestHelper.Record(0x8000, 0, 0x41, 0x42),
                TestHelper.Record(0, 4, 0x00, 0x01),
                TestHelper.Record(0x0100, 0, 0x01, 0x02, 0x03),
                TestHelper.Record(0, 1),
                TestHelper.Record(0x9000, 0, 0x55));
            // 0xFF at 0xFF and at 0x103 shows the three bytes of the 0x0100 record did not spill
            // either side, and the type 4 record before it wrote nothing.
            Assert.AreEqual(new byte[] { 0xff, 0x01, 0x02, 0x03, 0xff }, new byte[] { buffer[0xff], buffer[0x100], buffer[0x101], buffer[0x102], buffer[0x103] });
            // 0x9000 follows the end-of-file record, so it stays 0xFF; the end 0x8001 comes from
            // the first record although lower addresses follow it.
            Assert.AreEqual(new byte[] { 0x41, 0x42, 0xff }, new byte[] { buffer[0x8000], buffer[0x8001], buffer[0x9000] });
            Assert.AreEqual(0x0100, this.m_start);
            Assert.AreEqual(0x8001, this.m_end);
        }

        [Test]
        public void FileWithoutDataGivesStartAboveEnd()
        {
            // The type 4 record writes nothing, so start stays 0xFFFF and end stays 0.
            this.Read(TestHelper.Record(0, 4, 0x00, 0x00), TestHelper.Record(0, 1));
            Assert.Greater(this.m_start, this.m_end);
        }
    }
}
