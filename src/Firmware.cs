/*
 * Holds a firmware version decoded from a 3-byte array or a packed 2-byte array; an all-zero
 * version counts as invalid, and the feature checks compare against it.
 */
namespace Dalie64.DcaApp
{
  public struct Firmware
  {
    private byte Main;
    private byte Middle;
    private byte Low;

    public bool IsValid => Main != 0 || Middle != 0 || Low != 0;
    /// <summary>
    /// True from version 1.3 upward; for example, 1.2 fails and 2.0 passes.
    /// </summary>
    public bool HasTemplates => IsValid && (Main > 1 || (Main >= 1 && Middle >= 3));
    public bool HasSceneKnxMap => IsValid && (Main > 3 || (Main >= 3 && Middle >= 1));

    public void buildFromArray(byte[] TheData)
    {
      // Null input, or any length other than 2 or 3, leaves the previous version unchanged.
      if (TheData != null)
      {
        if (TheData.Length == 3)
        {
          Main = (byte)((TheData[0] & 0XFF));
          Middle = (byte)((TheData[1] & 0xFF));
          Low = (byte)(TheData[2] & 0xFF);
        }
        else if (TheData.Length == 2)
        {
          // 5+5+6 bits
          Main = (byte)((TheData[0] >> 3) & 0x1F);
          // Example: bytes 0x08,0xC5 give Main 1, Middle (0<<2)|3 = 3, Low 5.
          Middle = (byte)(((TheData[0] & 0x7) << 2) | (TheData[1] >> 6) & 0x3);
          Low = (byte)(TheData[1] & 0x3F);
        }
      }
    }

    public void Reset()
    {
      Main = Middle = Low = 0;
    }
  }
}
