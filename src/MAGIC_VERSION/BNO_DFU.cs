namespace MAGIC_VERSION
{
    /// <summary>
    /// The gyroscope firmware image that BNO_ProcessState sends. The vendor's image is not part of
    /// these sources: this is a blank placeholder for it, 2400 bytes of 0xFF (100 chunks of 24).
    /// </summary>
    public class BNO_DFU
    {
        public byte[] BNO_DFU_Arr = Placeholder();

        private static byte[] Placeholder()
        {
            byte[] image = new byte[2400];
            for (int i = 0; i < image.Length; i++)
            {
                image[i] = 0xFF;
            }
            return image;
        }
    }
}
