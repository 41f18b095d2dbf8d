/*
 * Encodes a string by left-padding it with random uppercase letters up to maxLen and appending its
 * original length as two decimal digits. Each character is then written as a letter for its upper
 * bits and a digit 0–7 for its low three bits. Finally, the first shift % 7 characters are moved
 * to the end. DecodeChar reverses one two-character pair.
 */
using System;
using System.Text;
public static class ZalvotecEncoder
{
    /// <summary>
    /// 在字串尾部先增加2碼資料長度，不足maxLen長度的部分前置亂碼補滿
    /// 將字串每個byte拆成2個字元，高5位|低3位再偏移右旋轉 shift
    /// </summary>
    public static string EncodeStr(string input, int maxLen, int shift)
    {
        shift %= 7; //7位為1循環
        // 先記錄原始長度
        int originalLength = input.Length;

        //不足的在前面append亂碼字元
        while (input.Length < maxLen)
        {
            input = (char)rand.Next('A', 'A' + 26) + input;
        }

        // 假設長度el最大值為99
        input += (originalLength / 10).ToString();
        input += (originalLength % 10).ToString();

        //開始編碼處理
        StringBuilder encoded = new StringBuilder();
        foreach (char c in input)
        {
            encoded.Append(EncodeChar(c));
        }

        //右旋轉
        string shifted = encoded.ToString();
        return shifted.Substring(shift) + shifted.Substring(0, shift);

    }

    static readonly Random rand = new Random();

    /// <summary>
    // * 將 char 拆成2個字元
    // * 高5位（0~31）對應 A~Z, a~f
    // * 低3位（0~7）對應 '0'~'7'
    /// </summary>
    public static string EncodeChar(char c)
    {
        // 取低3位
        char lowChar = (char)((c & 0b00000111) + '0');

        // 取高5位
        char highChar = (char)((c >> 3) < 26 ? (c >> 3) + 'A' : ((c >> 3) - 26) + 'a');

        return $"{highChar}{lowChar}";
    }

    /// <summary>
    /// 把2個ｃｈａｒ的編碼資料復原成ｃｈａｒ代碼
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public static char DecodeChar(string s)
    {
        if (s.Length != 2)
            throw new ArgumentException("Input must be 2 characters.");

        int high = s[0] >= 'a' ? (s[0] - 'a' + 26) : (s[0] - 'A');
        int low = s[1] - '0';
        return (char)((high << 3) + low);
    }

}
