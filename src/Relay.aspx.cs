using System;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using System.Configuration;
using log4net;
using log4net.Util;
using log4net.Config;

namespace Alvoria.Scorm.Proxy
{
    public class Relay : System.Web.UI.Page
    {
        //This is used to initialize a log instance and log something
        private static ILog log = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            
            //It provides solution to cross-domain ajax request in js.

            //Should write a log - if enabled in config
            if (System.Convert.ToBoolean(ConfigurationManager.AppSettings["EnableRelayLogging"]) && ConfigurationManager.AppSettings["RelayLogName"].Length > 0)
            {
                //Set global variable and filename to dispaly in log
              GlobalContext.Properties["RelayLogName"] = ConfigurationManager.AppSettings["RelayLogName"];

              //Init/setup log4net - would have to redo this after any config changes.
              //This sets up using the web.config instead as I couldn't find a way of using a seperate config file without it deadlocking
              //as a webservice app (i.e. w/o host prompting for user input, which it can't when running as a service)
              XmlConfigurator.Configure();
              
              //Specify the log instance passing relay class type
              log = LogManager.GetLogger(typeof(Relay));
            }

            // handle SOAP call
            string soapResult = RelayWebServiceRequest(HttpContext.Current.Request);
            Response.Clear();
            
            //It is required to emit http respone without additonal cotent-type on extjs uploadform
            Response.AddHeader("Content-Type", "text/xml; charset=utf-8");
            Response.Write(soapResult);
            Response.End();
        }

        private string RelayWebServiceRequest(HttpRequest request)
        {
            //This method is an HTTP relay, it take a request, rebuilds the request 
            //(from the original) and sends it to the appropriate web page dependant
            //on what was given in the HTTP header.
            //Returns a string with the result - which is in turn returned to the client

            if (Uri.Compare(new Uri(request.Headers["WSUrl"]), new Uri(ConfigurationManager.AppSettings["ScormEngineUrl"]), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Response.StatusCode = 403;
                Response.End();
            }
            HttpWebRequest webRequest = WebRequest.Create(request.Headers["WSUrl"]) as HttpWebRequest;
            webRequest.Referer = request.UrlReferrer != null ? request.UrlReferrer.AbsoluteUri : null;
            webRequest.Timeout = 30000;
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = request.HttpMethod;
            try
            {
                // possible not a POST call since '__VIEWSTATE' is usually not filled
                bool isNotPost = !request.HttpMethod.Equals("POST") && !request.HttpMethod.Equals("post");
                
                Stream writeStream;
                string postBody = null;
                if (!isNotPost)
                {
                    webRequest.Headers.Add("SOAPAction", request.Headers["SOAPAction"]);
                    writeStream = webRequest.GetRequestStream();
                    postBody = ReadWriteStream(request.InputStream, writeStream);
                }

                // Log http request path and body 
                if (log != null) log.Debug(GetHttpRequestLogInfo(webRequest, postBody));

                // Go get the response from the SCORM engine and bounce it back to the client.
                HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();
                Stream readStream = httpResponse.GetResponseStream();
                StreamReader srResponse = new StreamReader(readStream);
                string soapResponse = srResponse.ReadToEnd();


                // Log http response
                if (log != null)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                        log.Debug(GetHttpResponseLogInfo(httpResponse, soapResponse));
                    else
                        log.Error(GetHttpResponseLogInfo(httpResponse, soapResponse));
                }

                httpResponse.Close();
                return soapResponse;
            }
            catch (WebException e)
            {
                //Log the error
                if (log != null)
                {
                    StringBuilder msg = new StringBuilder("Error message:" + e.Message + Environment.NewLine);
                    msg.Append("Error message:" + e.Message + Environment.NewLine);
                    msg.Append("StackTrace:" + e.StackTrace + Environment.NewLine);
                    HttpWebResponse errorResponse = e.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        Stream readStream = errorResponse.GetResponseStream();
                        StreamReader srResponse = new StreamReader(readStream);
                        String soapResponse = srResponse.ReadToEnd();
                        msg.Append("Response body:" + soapResponse);
                        msg.Append("Response status:" + (int)errorResponse.StatusCode);
                    }
                    log.Error(msg);
                }
                if (e.Response != null) e.Response.Close();

                throw;
            }
            catch (Exception e)
            {
                //Log the error
                if (log != null)
                {
                    StringBuilder msg = new StringBuilder("Error message:" + e.Message + Environment.NewLine);
                    msg.Append("StackTrace:" + e.StackTrace + Environment.NewLine);
                    log.Error(msg);
                }
                throw;
            }
        }

        private string GetHttpRequestLogInfo(HttpWebRequest webRequest, String requestBody)
        {
            StringBuilder sb = new StringBuilder("Request" + Environment.NewLine);
            sb.Append("Method: " + webRequest.Method + Environment.NewLine);
            sb.Append("Host: " + webRequest.RequestUri.Host + Environment.NewLine);
            for (int i = 0; i < webRequest.Headers.AllKeys.Length; i++)
            { 
                sb.Append(webRequest.Headers.AllKeys[i] + ": " + webRequest.Headers[webRequest.Headers.AllKeys[i]] + Environment.NewLine);
            }
            
            if (webRequest.KeepAlive)
            {
                sb.Append("Connection: keep-alive" + Environment.NewLine);
            }
            if (requestBody != null)
                sb.Append("Request Body:" + requestBody + Environment.NewLine);

            return sb.ToString();
        }

        private string GetHttpResponseLogInfo(HttpWebResponse webResponse, String responseBody)
        {
            StringBuilder sb = new StringBuilder("Response" + Environment.NewLine);
            sb.Append("Status code: " + (int)webResponse.StatusCode + Environment.NewLine);
            if (webResponse.StatusCode != HttpStatusCode.OK)
            {
                sb.Append("Host: " + webResponse.ResponseUri.Host + Environment.NewLine);
                for (int i = 0; i < webResponse.Headers.AllKeys.Length; i++)
                {
                    sb.Append(webResponse.Headers.AllKeys[i] + ": " + webResponse.Headers[webResponse.Headers.AllKeys[i]] + Environment.NewLine);
                }

                if (responseBody != null)
                    sb.Append(responseBody + Environment.NewLine);
            }
            else
            {
                sb.Append("Host: " + webResponse.ResponseUri.Host + Environment.NewLine);
                for (int i = 0; i < webResponse.Headers.AllKeys.Length; i++)
                {
                    if( webResponse.Headers.AllKeys[i] == "Referer" || webResponse.Headers.AllKeys[i] == "SOAPAction")
                        sb.Append(webResponse.Headers.AllKeys[i] + ": " + webResponse.Headers[webResponse.Headers.AllKeys[i]] + Environment.NewLine);
                }
            }
            return sb.ToString();
        }

        private string ReadWriteStream(Stream readStream, Stream writeStream)
        {
            string body = "";
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            int bytesRead = readStream.Read(buffer, 0, Length);
            // write the required bytes
            body += Encoding.Default.GetString(buffer, 0, bytesRead);

            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);

                // write the required bytes
                body += Encoding.Default.GetString(buffer, 0, bytesRead);
            }
            readStream.Close();
            writeStream.Close();
            return body;
        }

    }
}
