/*
 * Fetches content over HTTP asynchronously and reports the outcome through static fields on
 * Globals rather than through return values. GetFile starts a request whose callback,
 * ResponseReceived, stores the content type and response stream in Globals and then raises
 * NewFileAvailable. GetBeacon starts a request whose callback, BeaconResponseReceived, only
 * completes and closes the response. Both entry points clear the three Globals error messages
 * first, and their failure paths write into those messages instead of throwing, so callers read
 * errorMessage1 to errorMessage3 to learn what went wrong.
 */
using System;
using System.Threading;
using System.Net;
using System.Windows;
using System.Windows.Resources;
using System.IO;
using System.IO.IsolatedStorage;

namespace SOMAWP7
{
    class DataAccess
    {
        public delegate void OnFileAvailable();
        private string _fileName;
        /// <summary>
        /// Raised by ResponseReceived after each completed GetFile request, whether it succeeded or
        /// not. Subscribers tell the two apart by checking Globals.errorMessage1, which stays empty
        /// on success.
        /// </summary>
        public event OnFileAvailable NewFileAvailable;

        public DataAccess()
        {
        }

        /// <summary>
        /// Starts a download and returns at once; the result arrives later through
        /// NewFileAvailable. A null or empty fileUrl sets errorMessage1 and returns without
        /// starting a request, so the event is not raised in that case.
        /// </summary>
        public void GetFile(string fileUrl, string fileName)
        {
            // Clear Errors
            Globals.errorMessage1 = "";
            Globals.errorMessage2 = "";
            Globals.errorMessage3 = "";

            _fileName = fileName;
                
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;

            if (fileUrl == null || fileUrl == "" )
            {
                Globals.errorMessage1 = "No fileUrl specified";
                return;
            }
        
            // Only failures while building or starting the request land in these catch blocks.
            // Server and network errors from the request itself surface later, in
            // ResponseReceived.
            try
            {
                // Initialize and make the request 
                httpRequest = (HttpWebRequest)WebRequest.Create(fileUrl);
                httpRequest.UseDefaultCredentials = true;
                httpRequest.Method = "Get"; // Defaults to Get 
                // Globals.DeviceManufacturer and Globals.DeviceName are appended with semicolons,
                // so the server sees the device make and model inside the parentheses.
                httpRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.0; Trident/3.1; IEMobile/7.0;" + Globals.DeviceManufacturer + ";" + Globals.DeviceName + ")";

                // The request object is passed as the async state so the callback can call
                // EndGetResponse on the same instance.
                httpRequest.BeginGetResponse(new AsyncCallback(ResponseReceived), httpRequest);
            }
            catch (WebException ex)
            {
                // Use WebResponse to get the error details. 
                Globals.errorMessage2 = "Get File Failed";
                // A timeout, or a failure with no HTTP response, has no status code to read, so
                // the exception message and the Status name are kept instead. Otherwise the name
                // of the server's status code goes into errorMessage1 and its description into
                // errorMessage3; for example, a 404 yields "NotFound".
                if (ex.Status.ToString()=="Timeout" || (ex.Response == null))
                {
                    Globals.errorMessage1 = ex.Message;
                    Globals.errorMessage3 = ex.Status.ToString();
                }
                else 
                {
                    HttpWebResponse httpResponseTemp = (HttpWebResponse)ex.Response;

                    Globals.errorMessage3 = httpResponseTemp.StatusDescription;
                    Globals.errorMessage1 = httpResponseTemp.StatusCode.ToString();
                }
            }
            catch (IOException ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            catch (SystemException ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            catch (Exception ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            finally
            {
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }
        }

        /***************************************
        * Internal methods below (Not directly callable from outside) 
        ***************************************/
        protected void ResponseReceived(IAsyncResult ar)
        {
            // Completes the request started by GetFile. On success it publishes ContentType and
            // the response stream through Globals. On failure it fills the error messages, and
            // Globals.returnStream is left unassigned by this call.
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            Stream returnStream = null;

            try
            {
                httpRequest = (HttpWebRequest)ar.AsyncState;

                httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(ar);

  
                Globals.returnContentType = httpResponse.ContentType;

                returnStream = httpResponse.GetResponseStream();
                // The stream is usable only while the event handlers run, because it is closed
                // right after NewFileAvailable returns.
                Globals.returnStream = returnStream;

            }
            catch (WebException ex)
            {
                // Use WebResponse to get the error details. 
                Globals.errorMessage2 = "Get File Failed";
                if (ex.Status.ToString() == "Timeout" || (ex.Response == null))
                {
                    Globals.errorMessage1 = ex.Message;
                    Globals.errorMessage3 = ex.Status.ToString();
                }
                else
                {
                    HttpWebResponse httpResponseTemp = (HttpWebResponse)ex.Response;

                    Globals.errorMessage3 = httpResponseTemp.StatusDescription;
                    Globals.errorMessage1 = httpResponseTemp.StatusCode.ToString();
                    // The error response is closed here because nothing else holds it.
                    httpResponseTemp.Close();
                }
            }
            catch (IOException ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            catch (SystemException ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            catch (Exception ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            // The event fires after both success and failure, and before the response and stream
            // are closed. Handlers must therefore read Globals.returnStream synchronously and must
            // not keep it for later.
            if (this.NewFileAvailable != null)
            {
                this.NewFileAvailable();
            }
            if (httpResponse != null)
            {
                httpResponse.Close();
            }
            if (returnStream != null)
            {
                returnStream.Close();
            }
       }

        /// <summary>
        /// Sends a request whose response body is never read. Only errors are recorded, in the
        /// Globals messages, and no event is raised, so callers cannot observe when the request
        /// finishes.
        /// </summary>
        public void GetBeacon(string beaconUrl)
        {
            // Clear Errors
            Globals.errorMessage1 = "";
            Globals.errorMessage2 = "";
            Globals.errorMessage3 = "";

            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;

            if (beaconUrl == null || beaconUrl == "")
            {
                Globals.errorMessage1 = "No fileUrl specified";
                return;
            }
   
            try
            {
                // Initialize and make the request 
                httpRequest = (HttpWebRequest)WebRequest.Create(beaconUrl);
                httpRequest.UseDefaultCredentials = true;
                httpRequest.Method = "Get"; // Defaults to Get 
                httpRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.0; Trident/3.1; IEMobile/7.0;" + Globals.DeviceManufacturer + ";" + Globals.DeviceName + ")";

                httpRequest.BeginGetResponse(new AsyncCallback(BeaconResponseReceived), httpRequest);
            }
            catch (WebException ex)
            {
                // Use WebResponse to get the error details. 
                Globals.errorMessage2 = "Get File Failed";
                if (ex.Status.ToString() == "Timeout" || (ex.Response == null))
                {
                    Globals.errorMessage1 = ex.Message;
                    Globals.errorMessage3 = ex.Status.ToString();
                }
                else
                {
                    HttpWebResponse httpResponseTemp = (HttpWebResponse)ex.Response;

                    Globals.errorMessage3 = httpResponseTemp.StatusDescription;
                    Globals.errorMessage1 = httpResponseTemp.StatusCode.ToString();
                }
            }
            catch (Exception ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            finally
            {
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }
        }

        /***************************************
        * Internal methods below (Not directly callable from outside) 
        ***************************************/
        protected void BeaconResponseReceived(IAsyncResult ar)
        {
            // Completes the beacon request: the response is closed in finally without being read,
            // and failures only update the Globals error messages.
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;

            try
            {
                httpRequest = (HttpWebRequest)ar.AsyncState;

                httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(ar);

            }
            catch (WebException ex)
            {
                // Use WebResponse to get the error details. 
                Globals.errorMessage2 = "Get File Failed";
                if (ex.Status.ToString() == "Timeout" || (ex.Response == null))
                {
                    Globals.errorMessage1 = ex.Message;
                    Globals.errorMessage3 = ex.Status.ToString();
                }
                else
                {
                    HttpWebResponse httpResponseTemp = (HttpWebResponse)ex.Response;

                    Globals.errorMessage3 = httpResponseTemp.StatusDescription;
                    Globals.errorMessage1 = httpResponseTemp.StatusCode.ToString();
                    httpResponseTemp.Close();
                }
            }
            catch (Exception ex)
            {
                Globals.errorMessage1 = ex.Message;
            }
            finally
            {
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }
        }
    }

}
