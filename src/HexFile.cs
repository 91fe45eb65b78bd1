namespace EP_USB_TEST
{
    using System;
    using System.Globalization;
    using System.IO;

    public interface IFilePaser
    {
        void read(string path, byte[] buffer, ref ushort start_addr, ref ushort end_addr);
    }

    /// <summary>
    /// Intel HEX reader. Data records (type 00) are copied into buffer at their 16-bit address,
    /// and the end-of-file record (type 01) ends the file. start_addr and end_addr receive the
    /// lowest and highest address written, so start_addr > end_addr when the file holds no data.
    /// </summary>
    public class HexFile : IFilePaser
    {
        public void read(string path, byte[] buffer, ref ushort start_addr, ref ushort end_addr)
        {
            start_addr = 0xffff;
            end_addr = 0;
            foreach (string text in File.ReadAllLines(path))
            {
                string line = text.Trim();
                if (!line.StartsWith(":"))
                {
                    continue;
                }
                int count = this.Byte(line, 0);
                ushort addr = (ushort)((this.Byte(line, 1) << 8) | this.Byte(line, 2));
                int type = this.Byte(line, 3);
                if (type == 1)
                {
                    break;
                }
                if (type != 0)
                {
                    continue;
                }
                for (int index = 0; index < count; index++)
                {
                    ushort at = (ushort)(addr + index);
                    buffer[at] = this.Byte(line, 4 + index);
                    start_addr = (at < start_addr) ? at : start_addr;
                    end_addr = (at > end_addr) ? at : end_addr;
                }
            }
        }

        private byte Byte(string line, int index)
        {
            return byte.Parse(line.Substring(1 + (index * 2), 2), NumberStyles.HexNumber);
        }
    }
}
