// Stand-in for the platform's ACPI driver interface, through which the Front Base (simulated by
// PRIVINEX.FrontBase) is reached over I2C. Every call returns 0 when the I2C link does not answer
// (FRONTBASE_IIC is not 1), and non-zero when it succeeds. Block commands are taken by the
// bootloader (0xBB) only.
namespace PRIVINEX
{
    public class acpi
    {
        private const uint ID_VERSION = 0x130E10D4;
        private const uint ID_CONNECT_STS = 0x130E10D6;
        private const uint ID_ENTER_ICP = 0x130E10D7;
        private const uint ID_BLOCK_IDX = 0x130E10D8;
        private const uint ID_JUMP = 0x130E10D9;
        private const uint ID_SET_BUFFER = 0x130E10DA;
        private const uint ID_CHK_CODE_SPACE = 0x130E10DB;
        private const uint JUMP_VALUE = 170;
        private static int m_image;
        private static int m_blockAddress;
        private static int m_position;

        public static uint AcpiInit()
        {
            return FrontBase.IicAnswers ? 1u : 0u;
        }

        public static uint AcpiGetItem(uint id, ref uint value)
        {
            if (!FrontBase.IicAnswers)
            {
                return 0;
            }
            switch (id)
            {
                case ID_CONNECT_STS:
                    value = 1;
                    return 1;
                case ID_VERSION:
                    value = (uint)FrontBase.Version << 8;
                    return 1;
                case ID_CHK_CODE_SPACE:
                    value = FrontBase.Mode;
                    return 1;
            }
            return 0;
        }

        public static uint AcpiSetItem(uint id, uint value)
        {
            if (!FrontBase.IicAnswers)
            {
                return 0;
            }
            if ((id == ID_JUMP) && (value == JUMP_VALUE))
            {
                FrontBase.Mode = (FrontBase.Mode == FrontBase.MODE_ICP) ? FrontBase.MODE_EC : FrontBase.MODE_ICP;
                return 1;
            }
            if (FrontBase.Mode != FrontBase.MODE_ICP)
            {
                return 0;
            }
            if (id == ID_ENTER_ICP)
            {
                return 1;
            }
            if (id == ID_BLOCK_IDX)
            {
                // 0x00-0x7F: image 0; 0x80-0xBF: image 1 (block index - 0x40); from 0xC0: image 2
                // (block index - 0x80).
                m_image = (value < 0x80) ? 0 : ((value < 0xc0) ? 1 : 2);
                m_blockAddress = (int)(value - (m_image * 0x40)) * 0x200;
                m_position = 0;
                return 1;
            }
            return 0;
        }

        public static uint AcpiSetItemBuffer(uint id, uint index, uint[] buffer, ref uint length)
        {
            if (!FrontBase.IicAnswers || (id != ID_SET_BUFFER) || (FrontBase.Mode != FrontBase.MODE_ICP))
            {
                return 0;
            }
            for (int i = 0; i < length; i++)
            {
                FrontBase.Flash[m_image][(ushort)(m_blockAddress + m_position)] = (byte)(buffer[i / 4] >> ((i % 4) * 8));
                m_position++;
            }
            return 1;
        }
    }
}
