/// <summary>把字串hash成32bits</summary>
public static class Fnv1a32
{
    private const uint FNV_OFFSET_BASIS = 2166136261;
    private const uint FNV_PRIME = 16777619;

    // 輸入 byte[] 計算 hash
    public static uint Compute(byte[] data)
    {
        // The offset basis and prime are the standard 32-bit FNV-1a constants; each byte is XORed
        // in before the multiply.
        uint hash = FNV_OFFSET_BASIS;
        foreach (byte b in data)
        {
            hash ^= b;      // XOR
            hash *= FNV_PRIME;
        }
        return hash;
    }

    // 輸入字串，每個字元取低8位計算 hash
    public static uint Compute(string input)
    {
        uint hash = FNV_OFFSET_BASIS;
        for (int i = 0; i < input.Length; i++)
        {
            // (byte)ch keeps only the low 8 bits, so for ASCII text this matches
            // Compute(Encoding.UTF8.GetBytes(input)); for other text it does not.
            char ch = input[i]; // 假設 ASCII
            hash ^= (byte)ch;
            hash *= FNV_PRIME;
        }
        return hash;
    }
}
