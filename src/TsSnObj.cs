/*
 * Builds serial strings of digits and uppercase letters from a seed. The first group can be a
 * reversible shift of the seed (SeedTrans and SeedRecover), and later groups are derived from the
 * seed, Mask, Sand and FixSand. A check recovers the seed from the first group, regenerates the
 * serial and compares byte for byte. Generator and checker must therefore share SetSize, SetNo,
 * Partition, Mask, Sand and FixSand.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// 序號產生物件
/// </summary>
public class TsSnObj
{
    //基本序號字元類別，因顯示必須30字元內
    public int SetSize { get; set; } = 5;               //每個編組字元數
    public int SetNo { get; set; } = 4;               //編組數目
    public byte[] Partition { get; set; } = Encoding.UTF8.GetBytes("-"); //編組間隔符
    public byte[] Mask { get; set; } = new byte[0];
    public byte[] Sand { get; set; } = Encoding.UTF8.GetBytes("SAND_PLACEHOLDER");
    private byte[] _fixSand = Encoding.UTF8.GetBytes("FIXSANDPLACEHOLDER");  //每Byte必須為{'0'~'9','A'~'Z'}
    public byte[] FixSand//此較長fixSand為基本循環字元
    {
        get => _fixSand;
        set => SetFixSand(value);
    }

    /// <summary>
    /// 由種子產生序號
    /// 約定：要求Seed.Length與SetSize相同時，算第一數節原數，可照樣還原。
    /// 如果允許不是Encoding.UTF8.FixSand.Length個，採用循環法，但第一數節不可照樣還原
    /// 約定：產生的序號內容{'0'~'9','A'~'Z'}
    /// </summary>
    public byte[] Generate(byte[] seed, bool firstSetRecoverable = true)
    {
        if (SetSize < 1)
            throw new Exception("SetSize must >=1.");
        if (SetNo < 1)
            throw new Exception("SetNo must >=1.");
        if (firstSetRecoverable && (seed.Length != SetSize))
            throw new Exception("Wrong seed length! Must be equal to SetSize.");

        byte[] rtRac = new byte[SetSize];
        byte[] newSeed = new byte[SetSize];
        //Mask長度不足SetSize時以'A'補足
        while (Mask.Length < SetSize)
        {
            // The padded array is written back to Mask, so the object keeps the longer mask after
            // the first call.
            byte[] padded = new byte[Mask.Length + 1];
            Buffer.BlockCopy(Mask, 0, padded, 0, Mask.Length);
            padded[Mask.Length] = (byte)'A';
            Mask = padded;
        }
        //第一序號不能變，以此為基礎擴展為特徵值
        for (int i = 0; i < SetSize; i++)
            rtRac[i] = Mask[i];
        // Every position gets the same added sum: for each mask byte m, the high byte of m*m, with
        // byte arithmetic wrapping at 256.
        for (int i = 0; i < SetSize; i++)
            for (int j = 0; j < Mask.Length; j++)
                rtRac[i] += (byte)((Mask[j] * Mask[j] >> 8) & 0xFF);

        List<byte> _rtStr = new List<byte>();
        // With a recoverable first set, group 0 is SeedTrans(seed) with no separator before it and
        // the loop starts at group 1; otherwise every group is derived and each one, the first
        // included, is preceded by Partition.
        int s = firstSetRecoverable ? 1 : 0;
        if (firstSetRecoverable)
            _rtStr.AddRange(SeedTrans(seed));

        // newSeed is reused for every group, but AddRange copies its bytes, so earlier groups are
        // unaffected.
        for (int i = s; i < SetNo; i++)
        {
            for (int j = 0; j < SetSize; j++)
            {
                newSeed[j] = rtRac[j];
                // seed[k] is read for every k below SetSize, so the seed must be at least SetSize
                // long even when the first set is not recoverable.
                for (int k = 0; k < SetSize; k++)
                {
                    int p_k = k % _fixSand.Length;
                    newSeed[j] += (byte)((seed[k] + _fixSand[p_k] * _fixSand[p_k]) & 0xFF);
                }


                //每個位數再混入複雜度因子 
                int order = Order(seed[j]) % Sand.Length;
                // The FixSand index depends on both the group and the position, so each group
                // starts at a different FixSand offset.
                int exp = (i * SetSize + j) % _fixSand.Length;
                int w = Math.Abs((newSeed[j] + Sand[order] + _fixSand[exp]) % 36);
                newSeed[j] = ToChar((byte)w);
            }
            _rtStr.AddRange(Partition);
            _rtStr.AddRange(newSeed);
        }
        return _rtStr.ToArray();

    }
    /// <summary>
    /// 檢查序號是否正確指出device的種子即第一節要可用還原
    /// 日後線上確認是否為用戶所有
    /// 例如遊戲伺服器確認某玩家是否為合法會員可線上使用。
    /// </summary>
    public bool IsSerialRight(byte[] serial)
    {
        if (serial.Length < SetSize)
            return false;
        //這版還允許不編節，但是節數必須整除SetSize,方便自動侦測完整序號之單一單元
        int index;
        // Without Partition, the first SetSize bytes are the first group and the length must be a
        // multiple of SetSize; with one, the first separator must sit exactly at SetSize.
        if (Partition.Length == 0)
        {
            if (serial.Length % SetSize != 0)
                return false;
            index = SetSize;
        }
        else
        {
            index = IndexOf(serial, Partition);
            if (index != SetSize)
                return false;
        }

        //序號第一節須可然原
        byte[] oSeed = SeedRecover(SubArray(serial, 0, index));
        return IsBindSerialRight(serial, oSeed);
    }
    /// <summary>
    /// 第一編組為seed，比對是否為正確序號，此程式必須具備產生正確序號之演算法但不暴露給使用者。
    /// 遊戲商有必要提供授權測試機給網路商內建，採用非對稱性序號驗證機制，否則無法驗證其為原出產器產生之序號
    /// </summary>
    /// <returns>該序號是否為該器物授權序號</returns>
    public bool IsBindSerialRight(byte[] serial, byte[] bindSeed)
    {
        // Generate runs with firstSetRecoverable true, so bindSeed must be SetSize long, and only
        // serials built with a recoverable first group are checked this way.
        byte[] newSn = Generate(bindSeed);
        return ByteArrayEquals(serial, newSn);
    }

    /// <summary>
    /// 種子轉換
    /// 非{'0'~'9','A'~'Z'}均轉成&quot;?&quot;
    /// 每個用SetSize與fixSand位移。可力守傳輸後的序號，不可允許正負4bits以上的傳輸誤差，之後無法還原為正確序號
    /// </summary>
    public byte[] SeedTrans(byte[] seed)
    {
        List<byte> _rtStr = new List<byte>();
        for (int i = 0; i < SetSize; i++)
        {
            byte ch = seed[i];
            if (IsAvailChar(ch))
            {
                // Each seed character is shifted by its FixSand character's order, mod 36; e.g.
                // 'Z' (35) with 'B' (11) gives 46 % 36 = 10, which is 'A'.
                int _index = (Order(ch) + Order(_fixSand[i % _fixSand.Length])) % 36;
                _rtStr.Add(ToChar((byte)(_index)));
            }
            else
            {
                // Any other byte becomes '?' followed by the byte plus 2, so each such character
                // lengthens the group by one.
                _rtStr.Add((byte)'?');
                _rtStr.Add((byte)(ch + 35 - 33));
            }
        }
        return _rtStr.ToArray();
    }
    /// <summary>
    /// 序號轉換回原種子
    /// </summary>
    public byte[] SeedRecover(byte[] input)
    {
        List<byte> _rtStr = new List<byte>();
        int i = 0;
        // A '?' consumes two input bytes and yields one; the FixSand index is the input position.
        // Example: 'A' (10) with 'B' (11) gives 10 + 36 - 11 = 35, which is 'Z'.
        while (i < (SetSize))
        {
            if (input[i] == '?')
            {
                ++i;
                if (i < input.Length)
                    _rtStr.Add((byte)(input[i] - 35 + 33));
                else
                    _rtStr.Add((byte)'?');
            }
            else
            {
                int _fixIndex = Order(_fixSand[i % _fixSand.Length]);
                int s = Order(input[i]);
                int _ch = s >= _fixIndex ? s - _fixIndex : s + 36 - _fixIndex;
                _rtStr.Add(ToChar((byte)_ch));
            }
            i++;
        }
        return _rtStr.ToArray();
    }

    /// <summary>
    /// 判斷某個序號的字元是否為此系統所認可的
    /// </summary>
    private bool IsAvailChar(byte ch)
    {
        return ((ch >= '0') && (ch <= '9')) || ((ch >= 'A') && (ch <= 'Z'));
    }
    private byte ToChar(byte order)
    {
        int o = order;
        if (o < 0 || o >= 36)
            throw new Exception($"Char order out of bounds: {o}");
        return (byte)(o < 10 ? (o + '0') : (o - 10 + 'A'));
    }

    private int Order(byte ch)
    {
        if ((ch >= '0') && (ch <= '9'))
            return (ch - '0');
        if ((ch >= 'A') && (ch <= 'Z'))
            return (ch - 'A' + 10);
        // Only digits and uppercase letters have an order; any other byte throws.
        throw new Exception($"Wrong order operation with '{(char)ch}'!");
    }
    private void SetFixSand(byte[] value)
    {
        foreach (byte b in value)
        {
            if (!IsAvailChar(b))
                throw new Exception("Each char in FixSand must be one of the following: '0'~'9', 'A'~'Z'!");
        }
        // Every byte is checked before assignment, so an invalid value leaves the previous FixSand
        // in place.
        _fixSand = value;
    }
    private int IndexOf(byte[] array, byte[] pattern)
    {
        // Returns the first position where the pattern matches, or -1.
        for (int i = 0; i <= array.Length - pattern.Length; i++)
        {
            bool found = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (array[i + j] != pattern[j])
                {
                    found = false;
                    break;
                }
            }
            if (found)
                return i;
        }
        return -1;
    }
    private byte[] SubArray(byte[] data, int index, int length)
    {
        byte[] result = new byte[length];
        Buffer.BlockCopy(data, index, result, 0, length);
        return result;
    }
    private bool ByteArrayEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
