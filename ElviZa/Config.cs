/*
 * Holds process-wide settings as mutable public static fields. They include service base
 * addresses, the Authorization value GetFromAPI sends, CSP names of two token generations,
 * update-manifest addresses, and shared status and token strings. Readers take the current value
 * at call time, so reassigning a field affects every later request.
 */
using System.Web;
using System.Xml.XPath;
namespace ElviZa
{
   public class Config
    {
       /// <summary>
       /// GetDataFromApiWeb inserts a slash after this base, so it carries none; linkAPISign
       /// already ends in a slash and gets the API name appended directly.
       /// </summary>
       static public string linkAPI = "http://appapi.provider.example";
       static public string StatusString = "";
       static public string linkAPISign = "https://gcn.provider.example/";
       static public string linkTMS = "http://tms2.provider.example:3003/";
       /// <summary>
       /// These three addresses end in an open query parameter, so a serial or id is appended
       /// directly to complete the request.
       /// </summary>
       static public string linkAPIGetContractDate = "http://raapi.provider.example/customers/getcontractdate?token=YOUR_TOKEN&serial=";
       static public string linkAPIGetCity = "http://raapi.provider.example/customers/getcity?token=YOUR_TOKEN&id=";
       static public string linkAPIGetCustomer = "http://raapi.provider.example/customers/getcustomerbyserial?token=YOUR_TOKEN&serial=";
       static public string tokenID = "";
       /// <summary>
       /// Both names appear in TokenVersion's list, so GetDllForVersion maps each of them to a DLL
       /// name.
       /// </summary>
       static public string tokenV3Name = "Garrotia-CA CSP v3.0";
       static public string tokenV2Name = "Garrotia-CA CSP v2.0";
       static public string msgErrorCreateToken = "";
       static public bool updateVersionF = true;
       static public string tokenIDlogin = "";
        static public string linkUpdateAppPartner = "https://download.provider.example/GarrotiaCA_TokenID/UpdateXml/update.xml";
        static public string linkUpdateAppClient = "https://download.provider.example/GarrotiaCA_TokenID_Client/UpdateXml/update.xml";
        static public string linkUpdateAppExtend = "https://download.provider.example/GarrotiaCA_TokenID_Extend/UpdateXml/update.xml";
        static public string linkUpdateAppPartnernew = "https://download.provider.example/GarrotiaCA_TokenID_V2/UpdateXml/update.xml";
        static public string keyAuthorization = "YOUR_AUTHORIZATION_KEY";
    }
}
