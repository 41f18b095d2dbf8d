/*
 * Converts short text to 24-character codes of digits and uppercase letters and back, using
 * TsSnObj with one 24-byte group and no separator. Encoding turns the UTF-8 bytes into hex digits
 * and pads or cuts them to 24; decoding recovers those digits and turns each pair back into a
 * byte. GVEncode and GVDecode apply this to longer text, 12 characters per code.
 */
using System;
using System.Collections.Generic;
using System.Text;


public static class TsCodec
{
    public const int AUTH_LEN = 24;

    /// <summary>
    /// 以24bytes字母數字的指定內容編碼法
    /// 請不要用於處理大量字串。
    /// 需要安全嚴謹對成性，請將編碼好的字串，再啟動TaurasEncoder.EncodeStr
    /// 此分量可產生玩亂的編碼效果輸出－可用於授權碼。
    /// </summary>
    /// <param name="input">輸入ascii字串</param>
    public static string StrToZalvotecUniform(string input, string sand = "")
    {
        TsSnObj obj = new TsSnObj
        {
            Mask = Encoding.UTF8.GetBytes("TAURAS財富守護星"),
            Partition = new byte[0],  // 無分隔線
            SetNo = 1,
            SetSize = AUTH_LEN,     // 固定24bytes
        };
        // Sand must consist of digits and uppercase letters or SetFixSand throws; decoding needs
        // the same sand, and an empty sand keeps the default FixSand.
        if (sand != "") obj.FixSand = Encoding.ASCII.GetBytes(sand);

        byte[] inBytes = Encoding.UTF8.GetBytes(input);
        byte[] encBytes = TsStrToHexDigits(inBytes);
        // Twelve ASCII characters give exactly 24 hex digits; longer UTF-8 input is cut at 24
        // digits, so only its first 12 bytes are kept.
        encBytes = StrAppendChar(encBytes, AUTH_LEN, (byte)'0');
        // With SetNo 1 and a recoverable first set, Generate's loop adds nothing, so the result is
        // just SeedTrans of the hex digits; hex digits are always valid serial characters, so no
        // '?' escapes appear and the output stays 24 long.
        byte[] rtBytes = obj.Generate(encBytes, true);
        return Encoding.UTF8.GetString(rtBytes);
    }
    /// <summary>
    /// 輸入須為AUTH_LEN長度的編碼字串
    /// </summary>
    public static string ZalvotecUniformToStr(string input, string sand = "")
    {
        TsSnObj obj = new TsSnObj
        {
            Mask = Encoding.UTF8.GetBytes("TAURAS財富守護星"),
            Partition = new byte[0],  // 無分隔線
            SetNo = 1,
            SetSize = AUTH_LEN,     // 固定24bytes
        };
        if (sand != "") obj.FixSand = Encoding.ASCII.GetBytes(sand);
        byte[] inBytes = Encoding.ASCII.GetBytes(input);
        byte[] rtBytes = obj.SeedRecover(inBytes);
        // Padding '0' digits decode to zero bytes that TrimEnd('\0') drops; e.g. "AB" is encoded
        // from "4142" plus twenty '0's and decodes back to "AB".
        return Encoding.Default.GetString(TsHexDigitsToStr(rtBytes)).TrimEnd('\0');
    }
    /// <summary>
    /// 通用ＧＥＮＥＲＡＬ字串編碼，超長字串也可編碼
    /// 每１２字元為一群組
    /// </summary>
    public static string GVEncode(string input, string sand = "")
    {
        StringBuilder sb = new StringBuilder();
        int len = 0;
        try
        {
            while (len < input.Length)
            {
                // Each chunk of up to 12 characters yields one 24-character code, e.g. 30
                // characters give 3 codes, 72 characters in all.
                int sLen = Math.Min(12, input.Length - len);
                String sTmp = input.Substring(len, sLen);
                sb.Append(StrToZalvotecUniform(sTmp, sand));
                len += sLen;
            }
            return sb.ToString();
        }
        catch
        {
            // Any exception in a chunk, such as a sand with invalid characters, returns this text
            // instead of propagating.
            return "編碼失敗！";
        }
    }
    /// <summary>
    /// 通用ＧＥＮＥＲＡＬ字串解碼，超長字串也可編碼
    /// </summary>
    public static string GVDecode(string encoded, string sand = "")
    {
        StringBuilder sb = new StringBuilder();
        try
        {
            // Only whole 24-character codes are accepted; each is decoded on its own and the
            // pieces are concatenated.
            if (encoded.Length % AUTH_LEN != 0)
                return "非編碼資料！";
            int eLen = encoded.Length / AUTH_LEN;
            for (int i = 0; i < eLen; i++)
            {
                String s2 = encoded.Substring(i * AUTH_LEN, AUTH_LEN);
                sb.Append(ZalvotecUniformToStr(s2, sand));
            }
            return sb.ToString();
        }
        catch
        {
            return "解碼失敗！";
        }
    }

    /// <summary>
    /// 把byte陣列的每個byte轉成２位十六進位字元
    /// </summary>
    /// <param name="input">byte陣列</param>
    public static byte[] TsStrToHexDigits(byte[] input)
    {
        StringBuilder sb = new StringBuilder();
        //每個 byte 轉成 2 位十六進位
        foreach (byte b in input)
            sb.AppendFormat("{0:X2}", (int)b);
        //再轉 byte []
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
    /// <summary>
    /// 把２位一byte變成１位一byte，且每byte都是ascii字元
    /// 先合併成２位１byte的字串，再轉byte陣列
    /// 輸入長度一定為偶數
    /// </summary>
    /// <param name="hex">byte陣列</param>
    public static byte[] TsHexDigitsToStr(byte[] hex)
    {
        string s2 = Encoding.UTF8.GetString(hex);
        List<byte> rt = new List<byte>();
        // 每 2 碼轉成 1 bytes
        for (int i = 0; i < s2.Length; i += 2)
        {
            // Expects an even number of digits; an odd last digit makes Substring throw.
            string hexPair = s2.Substring(i, 2);
            rt.Add(Convert.ToByte(hexPair, 16));
        }
        return rt.ToArray();
    }
    /// <summary>
    /// 以ｂｙｔｅ陣列比照字串方式作字串增補
    /// </summary>
    /// <param name="input">原始陣列</param>
    /// <param name="targetLength">作增補到的長度</param>
    /// <param name="padChar">以該字碼作增補</param>
    /// <returns>增補後的ascii字串陣列</returns>
    public static byte[] StrAppendChar(byte[] input, int targetLength, byte padChar = (byte)'0')
    {
        // Longer input is cut to targetLength and shorter input is right-padded, e.g. 4 bytes with
        // target 24 gain 20 pad bytes.
        if (input.Length >= targetLength)  //如果一進來已經超過，則縮短
        {
            byte[] r = new byte[targetLength];
            Buffer.BlockCopy(input, 0, r, 0, targetLength);
            return r;
        }
        byte[] rtN = new byte[targetLength];
        Buffer.BlockCopy(input, 0, rtN, 0, input.Length);
        for (int i = input.Length; i < targetLength; i++)
            rtN[i] = padChar;
        return rtN;
    }
}
