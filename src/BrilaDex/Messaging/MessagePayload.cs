/*
 * Turns a "type:body" string into a MessagePayload. The trimmed body is kept as RawPayload, and
 * only when the type is exactly "cmd" is the body split on commas into a command name and its
 * parameter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace BrilaDex.Messaging
{
    /// <summary>
    /// 訊息主體類別，顯示如何傳入自訂命令格式
    /// 待日後或其他人開發者啟動新的自訂立命格式，發起端與接收端共同訂定的格式。
    /// 倘命令無法明列出來，務求合併成cmd:的模式
    /// </summary>
    public class MessagePayload
    {
        /// <summary>
        /// 訊息類型：cmd, text, etc.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 原始 payload
        /// </summary>
        public string RawPayload { get; set; }

        /// <summary>
        /// 命令名稱（如 "add"）
        /// </summary>
        public string CommandName { get; set; }

        /// <summary>
        /// 命令參數（如 [coconut, 30]）
        /// </summary>
        public List<string> Parameters { get; set; }

        public MessagePayload()
        {
            // Messages whose type is not cmd keep this empty list rather than null.
            Parameters = new List<string>();
        }

        public static MessagePayload Parse(string message)
        {
            // The split stops at the first colon, so later colons stay in the body; a string with
            // no colon throws FormatException.
            string[] typeSplit = message.Split(new[] { ':' }, 2);
            if (typeSplit.Length != 2)
                throw new FormatException("Invalid message format");

            string type = typeSplit[0].Trim();
            string payload = typeSplit[1].Trim();

            MessagePayload result = new MessagePayload
            {
                Type = type,
                RawPayload = payload
            };

            if (type == "cmd")
            {
                // Example: "cmd: add,coconut,30" gives CommandName "add" and Parameters
                // ["coconut","30"]; the parts are not trimmed, so spaces after commas survive.
                string[] cmdParts = payload.Split(',');
                result.CommandName = cmdParts[0];
                result.Parameters = cmdParts.Skip(1).ToList();
            }

            return result;
        }
    }
}
