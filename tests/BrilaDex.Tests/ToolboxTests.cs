/*
 * Tests the helper classes directly, without the window. It covers MessagePayload parsing, both
 * Fnv1a32 overloads, StockParser, TsCodec, TsSnObj, TsString and ZalvotecEncoder. Each test pins
 * behaviour only through inputs and expected outputs.
 */
using System;
using System.Text;
using BrilaDex.Messaging;
using Xunit;

namespace BrilaDex.Tests
{
    /// <summary>
    /// 工具箱各類別的測試
    /// </summary>
    public class ToolboxTests
    {
        [Fact]
        public void MessagePayloadParsesCommandsAndTextAndRefusesNoColon()
        {
            // The space after the colon must not reach CommandName. The first comma-separated item
            // becomes the command, and the rest become Parameters.
            MessagePayload cmd = MessagePayload.Parse("cmd: add,coconut,30");
            Assert.Equal("cmd", cmd.Type);
            Assert.Equal("add", cmd.CommandName);
            Assert.Equal(new[] { "coconut", "30" }, cmd.Parameters);

            // Only the first colon separates the type, so later colons stay in RawPayload. A type
            // other than cmd leaves CommandName null.
            MessagePayload text = MessagePayload.Parse("text:你好:世界");
            Assert.Equal("text", text.Type);
            Assert.Equal("你好:世界", text.RawPayload);
            Assert.Null(text.CommandName);

            Assert.Throws<FormatException>(() => MessagePayload.Parse("no colon"));
        }

        [Fact]
        public void Fnv1a32GivesPublishedValuesWithBothOverloads()
        {
            // Empty input returns the hash's starting value, since no bytes are mixed in. The
            // string overload must match the byte overload for ASCII text.
            Assert.Equal(0x811C9DC5u, Fnv1a32.Compute(""));
            Assert.Equal(0xE40C292Cu, Fnv1a32.Compute(Encoding.ASCII.GetBytes("a")));
            Assert.Equal(Fnv1a32.Compute(Encoding.ASCII.GetBytes("coconut")), Fnv1a32.Compute("coconut"));
        }

        [Fact]
        public void StockParserJoinsEachItem()
        {
            // Items sit under data.list, and numeric fields are objects with a raw value. Volume
            // is a string in one item and a number in the other, yet both print the same. Each
            // item gives symbol, name, open, high, low, price and volume joined by commas, with
            // items separated by semicolons. Numbers keep their shortest form, so 600 stays 600.
            string json = "{\"data\":{\"list\":["
                + "{\"symbol\":\"2330\",\"symbolName\":\"台積電\",\"regularMarketOpen\":{\"raw\":590.5},\"regularMarketDayHigh\":{\"raw\":600},"
                + "\"regularMarketDayLow\":{\"raw\":588},\"price\":{\"raw\":598.25},\"volume\":\"31234\"},"
                + "{\"symbol\":\"0050\",\"symbolName\":\"元大台灣50\",\"regularMarketOpen\":{\"raw\":130},\"regularMarketDayHigh\":{\"raw\":131.5},"
                + "\"regularMarketDayLow\":{\"raw\":129.5},\"price\":{\"raw\":131},\"volume\":9876}]}}";
            Assert.Equal("2330,台積電,590.5,600,588,598.25,31234;0050,元大台灣50,130,131.5,129.5,131,9876",
                StockParser.RtListParse(json));
        }

        [Fact]
        public void TsCodecRoundTripsAndReportsBadInput()
        {
            // The uniform form has length AUTH_LEN and decodes back to the input, both without a
            // key and with a matching key.
            string uniform = TsCodec.StrToZalvotecUniform("Coconut30");
            Assert.Equal(TsCodec.AUTH_LEN, uniform.Length);
            Assert.Equal("Coconut30", TsCodec.ZalvotecUniformToStr(uniform));
            Assert.Equal("Coconut30", TsCodec.ZalvotecUniformToStr(TsCodec.StrToZalvotecUniform("Coconut30", "K7Q"), "K7Q"));

            string text = "Stubby and Belle, 2026-12-13";
            string encoded = TsCodec.GVEncode(text, "K7Q");
            // For this 28-character text, the encoding is exactly three times AUTH_LEN long.
            Assert.Equal(3 * TsCodec.AUTH_LEN, encoded.Length);
            Assert.Equal(text, TsCodec.GVDecode(encoded, "K7Q"));

            // Failures come back as message strings, not exceptions. Input with one character
            // removed is reported as not encoded data, and a wrong key as a decoding failure.
            Assert.Equal("非編碼資料！", TsCodec.GVDecode(encoded.Substring(1)));
            Assert.Equal("解碼失敗！", TsCodec.GVDecode(encoded, "ZZZ"));
        }

        [Fact]
        public void TsSnObjVerifiesItsOwnSerials()
        {
            TsSnObj sn = new TsSnObj();
            // A five-byte seed gives a serial that IsSerialRight accepts. A three-byte seed throws
            // exactly Exception, because Assert.Throws does not accept subclasses.
            byte[] serial = sn.Generate(Encoding.ASCII.GetBytes("BL7Q2"));
            Assert.True(sn.IsSerialRight(serial));

            // Sets the last byte to 'A', or to 'B' if it already was 'A', so the byte always
            // changes.
            serial[serial.Length - 1] = (byte)(serial[serial.Length - 1] == 'A' ? 'B' : 'A');
            Assert.False(sn.IsSerialRight(serial));

            Assert.Throws<Exception>(() => sn.Generate(Encoding.ASCII.GetBytes("BL7")));
        }

        [Fact]
        public void TsStringSplitsAndParsesPairs()
        {
            // Without the separator, StrLeft gives the whole string and StrRight gives an empty
            // one. When the fourth argument is true, both give the supplied default instead.
            Assert.Equal("CC", TsString.StrLeft("CC=Coconut", "="));
            Assert.Equal("Coconut", TsString.StrRight("CC=Coconut", "="));
            Assert.Equal("Coconut", TsString.StrLeft("Coconut", "="));
            Assert.Equal("", TsString.StrRight("Coconut", "="));
            Assert.Equal("none", TsString.StrLeft("Coconut", "=", "none", true));
            Assert.Equal("none", TsString.StrRight("Coconut", "=", "none", true));

            // Pairs are separated by ", ", and the keys must come out without the leading space
            // for lookups like "SB" to succeed.
            var dict = TsString.ParseToDictionary("CC=Coconut, SB=Stubby, BL=Belle");
            Assert.Equal(3, dict.Count);
            Assert.Equal("Coconut", dict["CC"]);
            Assert.Equal("Stubby", dict["SB"]);
            Assert.Equal("Belle", dict["BL"]);
        }

        [Fact]
        public void ZalvotecEncoderEncodesCharsAndLength()
        {
            // Single-character round trips cover upper and lower case letters, a digit and '~'.
            foreach (char c in "Hi0~z")
                Assert.Equal(c, ZalvotecEncoder.DecodeChar(ZalvotecEncoder.EncodeChar(c)));

            // Moving the last three characters to the front undoes the rotation by 3. The expected
            // tail is the two encoded characters followed by the length 2 written as the digits
            // '0' and '2'.
            string encoded = ZalvotecEncoder.EncodeStr("Hi", 5, 3);
            Assert.Equal(14, encoded.Length);
            string unrotated = encoded.Substring(encoded.Length - 3) + encoded.Substring(0, encoded.Length - 3);
            Assert.EndsWith(ZalvotecEncoder.EncodeChar('H') + ZalvotecEncoder.EncodeChar('i')
                + ZalvotecEncoder.EncodeChar('0') + ZalvotecEncoder.EncodeChar('2'), unrotated);
        }
    }
}
