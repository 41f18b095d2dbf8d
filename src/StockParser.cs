/*
 * Flattens the data.list array of a JSON quote response into one string. Each entry becomes
 * symbol, name, open, day high, day low, price and volume joined by commas, and entries are
 * separated by semicolons.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// 從ＡＰＩ回傳的json資料中取得金融資訊
/// </summary>
public static class StockParser
{
    public static string RtListParse(string json)
    {
        JObject root = JObject.Parse(json);
        JToken data = root["data"]["list"];

        string result = "";

        foreach (JToken item in data)
        {
            string symbol = item["symbol"].ToString();
            string symbolName = item["symbolName"].ToString();
            // Prices come from each field's nested raw value; a missing field makes the indexer
            // chain throw instead of skipping the entry.
            double regularMarketOpen = (double)item["regularMarketOpen"]["raw"];
            double regularMarketDayHigh = (double)item["regularMarketDayHigh"]["raw"];
            double regularMarketDayLow = (double)item["regularMarketDayLow"]["raw"];
            double price = (double)item["price"]["raw"];
            long volume = long.Parse(item["volume"].ToString());

            //    以逗號串接各欄位，每筆資料以分號結尾
            result += $"{symbol},{symbolName},{regularMarketOpen},{regularMarketDayHigh}," +
                      $"{regularMarketDayLow},{price},{volume};";
        }

        // 去掉最後1個  ";"
        return result.TrimEnd(';');
    }
}
