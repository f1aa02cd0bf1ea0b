namespace MAGIC_VERSION
{
    /// <summary>
    /// CRC-8 of the reports sent to the device. The device's own polynomial is not known: this
    /// one is chosen (polynomial 0x07, initial value 0, not reflected, no final xor), and the
    /// device stand-in in stubs/hidapi.c checks with the same.
    /// </summary>
    public class CRC8_16
    {
        public byte Get_Crc8(byte[] buffer, ushort length)
        {
            byte crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (byte)(((crc & 0x80) != 0) ? ((crc << 1) ^ 0x07) : (crc << 1));
                }
            }
            return crc;
        }
    }
}
