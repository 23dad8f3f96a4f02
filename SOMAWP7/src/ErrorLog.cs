/*
 * Reports runtime errors by opening a pre-filled email draft when the ad's Debug flag is on, and
 * does nothing otherwise. The draft carries a timestamp, the app name, the publisher and adspace
 * IDs, the error, the reason, the response text and the raw XML. The user still has to send it.
 */
using System;
using System.Windows;
using System.IO.IsolatedStorage;
using System.Text;
using Microsoft.Phone.Tasks;

namespace SOMAWP7
{
    class ErrorLog
    {
        public static bool Initialize()
        {
            return true;
        }

        public static void PutError(string Error, string Reason, string Response, string sXML, SomaAd somaAd)
        {
            try
            {
                // A null somaAd throws inside the try, and the catch swallows that exception, so
                // nothing is reported.
                if (somaAd.Debug)
                {
                    String sDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff");

                    EmailComposeTask email = new EmailComposeTask();
                    email.To = "errors@adsdk.example";
                    email.Subject = "SOMA Error Report";

                    StringBuilder sb = new StringBuilder();
                    sb.Append(" ");
                    sb.Append("SOMA Error " + sDate + " - " + Globals.MyFullName + "\r\n\r\n");
                    sb.Append("Pub:" + somaAd.Pub + "\r\n");
                    sb.Append("Adspace:" + somaAd.Adspace + "\r\n\r\n");
                    sb.Append("Error: " + Error + "\r\n\r\n");
                    sb.Append("Reason: " + Reason + "\r\n\r\n");
                    sb.Append("Response: " + Response + "\r\n\r\n");
                    sb.Append(sXML);
                    sb.Append(" ");
                    email.Body = sb.ToString();
                    email.Show();
                }
            }
            catch
            {
                // Any failure in building or showing the draft is swallowed, so reporting an error
                // never throws back into the caller.
                return;
            }
        }

        private static void Close()
        {
        }

    }
}
