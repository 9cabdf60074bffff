/*
 * Turns an XML queue message into MessageBodyInfo. Parse loads the body, then reads the subject,
 * database, recipients and task attributes with XPath queries starting with //, so each query
 * searches the whole document rather than below a fixed root. Malformed XML makes LoadXml throw
 * before anything is filled.
 */
using Nortatra.Loodsman.NotificationService.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using System.Xml.XPath;


namespace Nortatra.Loodsman.NotificationService.Core.Utils
{
    internal class QueueMessageBodyParser
    {
        public static MessageBodyInfo Parse(string body)
        { 
            var document = new XmlDocument();
            document.LoadXml(body);
            var messageBodyInfo = new MessageBodyInfo();
            var rootnode = document.DocumentElement;

            messageBodyInfo.Subject = GetSubject(rootnode);
            messageBodyInfo.DataBase = GetDataBase(rootnode);

            messageBodyInfo.Recipients = GetRecipients(rootnode).ToList();
            messageBodyInfo.TaskAttributes = GetTaskAttributes(rootnode);

            return messageBodyInfo;
        }

        private static string GetSubject(XmlNode rootNode)
        {
            // The body must contain a subject element under info, and only the first one's text is
            // used.
            return rootNode.SelectNodes("//info//subject").Item(0).InnerText;
        }

        private static IEnumerable<string> GetRecipients(XmlNode rootNode)
        {
            // Yields each recipientguid's text in document order without checking its GUID format;
            // Parse materialises the result with ToList.
            var recipientnodes = rootNode.SelectNodes("//info//to//recipientguid").Cast<XmlNode>();
            foreach (var node in recipientnodes)
            {
                yield return node.InnerText;
            }
        }

        private static Dictionary<string, string> GetTaskAttributes(XmlNode rootNode)
        {
            var result = new Dictionary<string, string>();
            var blocknodes = rootNode.SelectNodes("//content//block").Cast<XmlNode>();
            // Captions are tried in the listed priority, not in document order: a block with the
            // second caption is used only if no block has the first. Every block must carry a
            // caption attribute, because its Value is read directly.
            var targetblocknode = blocknodes.FirstOrDefault(x => x.Attributes["caption"].Value == "Задание") // Или 
                ?? blocknodes.FirstOrDefault(x => x.Attributes["caption"].Value == "Бизнес-процесс") // Или 
                ?? blocknodes.FirstOrDefault(x => x.Attributes["caption"].Value == "Сообщение от пользователя ЛОЦМАН:PLM");
            if (targetblocknode != null)
            {
                var attributenodes = targetblocknode.SelectNodes(".//string").Cast<XmlNode>();
                foreach (var node in attributenodes)
                {
                    var key = node.Attributes["caption"]?.Value;
                    // Strings without a caption are skipped, and for a repeated caption the first
                    // value in document order is kept.
                    if (!string.IsNullOrEmpty(key) && !result.ContainsKey(key))
                    {
                        result.Add(key, node.InnerText);
                    }
                }
            }

            return result;
        }

        private static string GetDataBase(XmlNode rootNode)
        {
            var commandnodes = rootNode.SelectNodes("//content//block//command").Cast<XmlNode>();
            // A LoodsmanMailTo command anywhere in the document is preferred over an OpenTask one.
            // If neither exists, the database is an empty string.
            var targetnode = commandnodes.FirstOrDefault(x => x.Attributes["action"].Value.StartsWith("ask:Loodsman.URL?Action=LoodsmanMailTo")) // ИЛИ
                ?? commandnodes.FirstOrDefault(x => x.Attributes["action"].Value.StartsWith("ask:Loodsman.URL?Action=OpenTask")); // ИЛИ 
               
            return targetnode == null
                ? string.Empty
                : GetDbNameFromCommandParam(targetnode);

        }

        private static string GetDbNameFromCommandParam(XmlNode node)
        {
            // Group 2 is the params text up to, but not including, a following pipe; with no pipe
            // after it there is no match. For example, an action ending in ,params=QUJD|x yields
            // QUJD.
            var regex = new Regex(@"ask:Loodsman\.URL\?Action=(LoodsmanMailTo|OpenTask),params=([A-z0-9\=\+/]+)(?=\|)");
            var attributevalue = node.Attributes["action"].Value;
            var match = regex.Match(attributevalue);
            // If the chosen command's text does not fit the pattern, the result is empty, and the
            // other action kind is not tried.
            if (match.Success)
            {
                var base64 = match.Groups[2].Value;
                // The Base64 text becomes bytes, which are read as characters using
                // Encoding.Default, whose code page depends on the runtime and system.
                return Encoding.Default.GetString(Convert.FromBase64String(base64));
                
            }
            return string.Empty;
        }

        

    }
}
