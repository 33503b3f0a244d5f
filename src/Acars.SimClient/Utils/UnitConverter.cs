namespace Acars.SimClient.Utils;

public static class UnitConverter
{
    /// <summary>Binary-coded decimal, little-endian (0x7700 is 7700), to its number.</summary>
    public static uint BCD5ToInt(byte[] bcd)
    {
        uint value = 0;
        for (var i = bcd.Length - 1; i >= 0; i--)
        {
            value = value * 100 + (uint)(bcd[i] >> 4) * 10 + (uint)(bcd[i] & 0x0F);
        }

        return value;
    }
}
