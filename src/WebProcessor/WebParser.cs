using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace WebProcessor
{
    /// <summary>
    /// Text and XML helpers the parsers cut pages with.
    /// </summary>
    public static class WebParser
    {
        /// <summary>
        /// Writes the text after the first start up to the next end, or to the end of source when
        /// end is null. When start or end is not found it returns false and leaves result as it was.
        /// </summary>
        public static bool getHtmlElement(string source, string start, string end, ref string result)
        {
            if (source == null)
                return false;
            int startIndex = source.IndexOf(start, StringComparison.Ordinal);
            if (startIndex < 0)
                return false;
            startIndex += start.Length;
            int endIndex = end == null ? source.Length : source.IndexOf(end, startIndex, StringComparison.Ordinal);
            if (endIndex < 0)
                return false;
            result = source.Substring(startIndex, endIndex - startIndex);
            return true;
        }

        /// <summary>
        /// Reads "h:mm:ss", "m:ss" or "s", with surrounding blanks, as seconds; 0 when it can't.
        /// </summary>
        public static double totalSeconds(string text)
        {
            Match match = Regex.Match(text ?? string.Empty, @"^\s*([0-9]+(?::[0-9]+){0,2})\s*$");
            if (!match.Success)
                return 0;
            double seconds = 0;
            foreach (string part in match.Groups[1].Value.Split(':'))
                seconds = seconds * 60 + double.Parse(part);
            return seconds;
        }

        /// <summary>
        /// Reads the time at the start of text, as totalSeconds does, and writes its seconds back
        /// as digits. False for null or when text starts with no time.
        /// </summary>
        public static bool parseSec(ref string text)
        {
            if (text == null)
                return false;
            Match match = Regex.Match(text, @"^\s*[0-9]+(?::[0-9]+){0,2}");
            if (!match.Success)
                return false;
            text = ((long)totalSeconds(match.Value)).ToString();
            return true;
        }

        public static void isExpressionExist(string source, string pattern, ref bool found)
        {
            found = Regex.IsMatch(source, pattern);
        }

        /// <summary>
        /// For each tag present in the document, stores its first element's inner text under the
        /// tag's name.
        /// </summary>
        public static bool parseXmlValues(XmlDocument xmlDocument, List<string> tags, ref Hashtable values)
        {
            foreach (string tag in tags)
            {
                XmlNodeList nodes = xmlDocument.GetElementsByTagName(tag);
                if (nodes.Count > 0)
                    values[tag] = nodes[0].InnerText;
            }
            return true;
        }

        /// <summary>
        /// Loads the XML from url first; false when that fails.
        /// </summary>
        public static bool parseXmlValues(string url, List<string> tags, ref Hashtable values)
        {
            XmlDocument xmlDocument = loadXml(url);
            return xmlDocument != null && parseXmlValues(xmlDocument, tags, ref values);
        }

        /// <summary>
        /// Loads the XML from url and, for each tag present, stores the named attribute of its
        /// first element under the tag's name. False when the XML can't be loaded.
        /// </summary>
        public static bool parseXML(string url, string attribute, List<string> tags, ref Hashtable values)
        {
            XmlDocument xmlDocument = loadXml(url);
            if (xmlDocument == null)
                return false;
            foreach (string tag in tags)
            {
                XmlNodeList nodes = xmlDocument.GetElementsByTagName(tag);
                if (nodes.Count > 0)
                    values[tag] = ((XmlElement)nodes[0]).GetAttribute(attribute);
            }
            return true;
        }

        private static XmlDocument loadXml(string url)
        {
            string source = null;
            CookieContainer cookies = null;
            if (!DownloadProcessor.requestSource(url, null, null, null, null, ref cookies, ref source))
                return null;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            try
            {
                xmlDocument.LoadXml(source);
            }
            catch (XmlException)
            {
                return null;
            }
            return xmlDocument;
        }
    }
}
