/*
 * Sends one push message to a list of Android registration IDs through the GCM HTTP endpoint. The
 * nested Json and Message objects are serialized to
 * {"registration_ids":[...],"data":{"message":...}} and POSTed with the API key in the
 * Authorization header, and the raw response body is returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System;
using System.Web.Script.Serialization;

namespace CMSWinService
{
    public class AndroidGCMPushNotification
    {
        private string API_KEY = "YOUR_GCM_API_KEY";
        public AndroidGCMPushNotification()
        { }
        public string SendNotification(List<string> RegistrationIDs, string Message)
        {
            Json js = new Json();
            js.registration_ids = RegistrationIDs;
            // The field names of Json and Message become the JSON keys, so renaming them changes
            // the request that is sent.
            js.data = new Message { message = Message };
            JavaScriptSerializer SerializeJson = new JavaScriptSerializer();
            string data = SerializeJson.Serialize(js);
            byte[] byteArray = Encoding.UTF8.GetBytes(data);
            WebRequest tRequest = WebRequest.Create("https://android.googleapis.com/gcm/send");
            tRequest.Method = "POST";

            tRequest.Headers[HttpRequestHeader.Authorization] = "key=" + API_KEY;
            tRequest.ContentType = "application/json";
            tRequest.Credentials = CredentialCache.DefaultCredentials;
            tRequest.ContentLength = byteArray.Length;
            // Failures while opening or writing the request stream reach the caller; only errors
            // while getting or reading the response are caught.
            Stream dataStream = tRequest.GetRequestStream();
            try
            {
                dataStream.Write(byteArray, 0, byteArray.Length);
            }
            finally
            {
                dataStream.Close();
            }
            string responseContent = "";
            try
            {
                var sr = new StreamReader(tRequest.GetResponse().GetResponseStream());
                responseContent = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception e)
            {
                // The exception text is returned in place of a reply, so the caller gets a string
                // either way.
                responseContent = e.Message;
            }
            return responseContent;


        }
        private class Json
        {
            public List<string> registration_ids = new List<string>();
            public Message data = new Message();
        }
        private class Message
        {
            public string message = string.Empty;
        }
    }
}
