/*
 * Sends a JSON body by HTTP POST to one of two configured services and returns the response body
 * as text. Both public methods build the URL from Config and delegate to PostData.
 */
using System.IO;
using System.Net;
using System.Text;

namespace ElviZa
{
    public class GetFromAPI
    {
        public static string GetDataFromApiWeb(string apiName, string json)
        {
            // The web base has no trailing slash, so one is inserted between the base and apiName.
            return PostData(Config.linkAPI + "/" + apiName, json);
        }

        public static string GetDataFromApiSign(string apiName, string json)
        {
            // linkAPISign already ends with a slash, so apiName is appended directly.
            return PostData(Config.linkAPISign + apiName, json);
        }

        private static string PostData(string url, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            // Every request carries Config.keyAuthorization as its Authorization header, read when
            // the call is made.
            request.Headers.Add("Authorization", Config.keyAuthorization);
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // GetResponse throws WebException on an error status or network failure, so callers
            // get an exception rather than an error body. The response is decoded as UTF-8
            // whatever charset the server declares.
            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
