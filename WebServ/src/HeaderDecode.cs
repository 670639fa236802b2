/*
 * Parses a raw HTTP request head into URL, version and header fields, and splits query-string and
 * form-body pairs into separate tables. ProcessHeader must run before ProcessURLVar, which reads
 * the URL it sets and cuts the query off it.
 */
namespace WebServ {
    using System;
    using System.Collections.Generic;
    using System.Net;

    public class HeaderDecode {
        public string sRemoteEndPoint;
        public string sURL = "";
        public string sHttpVersion = "";

        /// <summary>
        /// Header names match regardless of case, so "HOST" finds "Host"; the URL and post tables
        /// are case-sensitive.
        /// </summary>
        private Dictionary<string, string> headerVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> urlVars = new Dictionary<string, string>();
        private Dictionary<string, string> postVars = new Dictionary<string, string>();

        public void ProcessHeader(string sHeader) {
            string[] sLines = sHeader.Split("\r\n");
            string[] sRequest = sLines[0].Split(' ');
            // A request line not made of exactly three space-separated parts leaves the URL and
            // version unchanged.
            if (sRequest.Length == 3) {
                sURL = sRequest[1];
                sHttpVersion = sRequest[2];
            }
            for (int i = 1; i < sLines.Length; i++) {
                int iColon = sLines[i].IndexOf(':');
                // Lines with no colon, or one at position 0 such as a blank line, are skipped; a
                // repeated name keeps its last value.
                if (iColon > 0) {
                    headerVars[sLines[i].Substring(0, iColon).Trim()] = sLines[i].Substring(iColon + 1).Trim();
                }
            }
        }

        public void ProcessURLVar() {
            int iQuery = sURL.IndexOf('?');
            if (iQuery >= 0) {
                ProcessVars(sURL.Substring(iQuery + 1), urlVars);
                // Example: "/save?id=7&q=a+b" stores id=7 and q="a b" and leaves sURL as "/save".
                sURL = sURL.Substring(0, iQuery);
            }
        }

        public void ProcessPostVar(string sBody) {
            ProcessVars(sBody, postVars);
        }

        private static void ProcessVars(string sData, Dictionary<string, string> vars) {
            foreach (string sPair in sData.Split('&')) {
                // Splitting at the first '=' only keeps later '=' signs in the value; a pair with
                // none gets an empty value.
                string[] sNameValue = sPair.Split('=', 2);
                vars[WebUtility.UrlDecode(sNameValue[0])] = sNameValue.Length > 1 ? WebUtility.UrlDecode(sNameValue[1]) : "";
            }
        }

        public string GetHeaderVar(string sName) {
            // An absent name gives null.
            return headerVars.GetValueOrDefault(sName);
        }

        public string GetURLVar(string sName) {
            return urlVars.GetValueOrDefault(sName);
        }

        public string GetPostVar(string sName) {
            return postVars.GetValueOrDefault(sName);
        }
    }
}
