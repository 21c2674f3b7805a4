/*
 * Runs HTTP requests as a sequence of named job steps that share state through the JobAttributes
 * bag. BeginGet or BeginPut creates a WebRequest, wraps it in a DataObject attached under the
 * current Base element, and makes that object the new Base. Header and File then modify the stored
 * request, and EndGet or EndPut sends it and records the status code on the object. Header steps
 * have to come before File and the End step, because an HTTP request's headers can no longer
 * change once its request stream or response has been requested.
 */
#region Using

using System;
using System.Net;
using System.IO;

using Prisatro.Job;
using Prisatro.Data;
using Prisatro.Data.Files;

#endregion

namespace Prisatro.Job
{
    public class WebrequestJob : IJobHandler
    {
        #region Constructor / Destructor

        public WebrequestJob()
        {

        }

        #endregion

        #region Interface

        /// <summary>
        /// Accepts every step name; an unknown one fails only inside ExecuteJob, with
        /// NotImplementedException.
        /// </summary>
        public bool CanExecuteJob(string name, JobAttributes attributes)
        {
            return true;
        }

        public void ExecuteJob(string name, JobAttributes attributes)
        {
            DataObject                  webrequestObj;
            WebRequest                  webrequest;
            IDataElement                dataElement;
            HttpWebResponse             response;
            string                      contentCrc;
            string                      contentLength;
            HttpWebResponse             errorResponse;
            IDataStream                 dataStream;

            switch (name)
            {
                case "BeginGet":
                    dataElement = attributes.GetObject<IDataElement>("Base", null);
                    // Url is passed to WebRequest.Create, so its scheme selects the request class;
                    // the casts in the End steps expect an HTTP response.
                    webrequestObj = new DataObject(attributes.GetString("Name", null), null, dataElement);
                    webrequest = WebRequest.Create(attributes.GetString("Url", null));
                    webrequest.Method = "GET";
                    webrequestObj.SetAttribute("Webrequest", webrequest);
                    dataElement.AddChild(webrequestObj);
                    // From here on, Base points at the request object instead of the parent
                    // element, and the End steps leave it there.
                    attributes["Base"] = webrequestObj;
                    break;

                case "EndGet":
                    webrequestObj = attributes.GetObject<DataObject>("Base", null);
                    webrequest = (WebRequest)webrequestObj.GetAttribute("Webrequest").Value;
                    try
                    {
                        // GetResponse sends the request and blocks until the response headers
                        // arrive.
                        response = (HttpWebResponse)webrequest.GetResponse();
                    }
                    catch(WebException e)
                    {
                        // An HTTP error such as 404 arrives as a WebException, and its status code
                        // is still recorded before rethrowing, so StatusCode can be inspected on
                        // the object after the failure. A network error carries no HTTP response
                        // and leaves StatusCode unset.
                        errorResponse = e.Response as HttpWebResponse;
                        if (errorResponse != null)
                        {
                            webrequestObj.SetAttribute("StatusCode", errorResponse.StatusCode);
                        }
                        throw;
                    }
                    webrequestObj.SetAttribute("StatusCode", response.StatusCode);
                    // Headers are stored as raw strings, for example ContentLength "1024", and
                    // only when the server sent them.
                    contentCrc = response.Headers["Content-Crc"];
                    if (contentCrc != null)
                    {
                        webrequestObj.SetAttribute("ContentCrc", contentCrc);
                    }
                    contentLength = response.Headers["Content-Length"];
                    if (contentLength != null)
                    {
                        webrequestObj.SetAttribute("ContentLength", contentLength);
                    }
                    // Stream is checked before Path, so a step with both writes only to the data
                    // stream. With neither, the step throws after the response has already been
                    // received.
                    if (attributes.ContainsKey("Stream"))
                    {
                        dataStream = attributes.GetObject<IDataStream>("Stream", null);
                        dataStream.Create();
                        using (Stream s = response.GetResponseStream())
                        {
                            s.CopyTo(dataStream.Stream);
                            s.Close();
                        }
                        dataStream.Close();
                    }
                    else if (attributes.ContainsKey("Path"))
                    {
                        // FileMode.Create truncates any existing file at Path before the body is
                        // copied in.
                        using (Stream f = new FileStream(attributes.GetString("Path", null), FileMode.Create))
                        {
                            using (Stream s = response.GetResponseStream())
                            {
                                s.CopyTo(f);
                                s.Close();
                            }
                            f.Close();
                        }
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                    break;

                case "BeginPut":
                    dataElement = attributes.GetObject<IDataElement>("Base", null);
                    webrequestObj = new DataObject(attributes.GetString("Name", null), null, dataElement);
                    webrequest = WebRequest.Create(attributes.GetString("Url", null));
                    webrequest.Method = "PUT";
                    webrequestObj.SetAttribute("Webrequest", webrequest);
                    dataElement.AddChild(webrequestObj);
                    attributes["Base"] = webrequestObj;
                    break;

                case "EndPut":
                    webrequestObj = attributes.GetObject<DataObject>("Base", null);
                    webrequest = (WebRequest)webrequestObj.GetAttribute("Webrequest").Value;
                    try
                    {
                        response = (HttpWebResponse)webrequest.GetResponse();
                    }
                    catch (WebException e)
                    {
                        errorResponse = e.Response as HttpWebResponse;
                        if (errorResponse != null)
                        {
                            webrequestObj.SetAttribute("StatusCode", errorResponse.StatusCode);
                        }
                        throw;
                    }
                    webrequestObj.SetAttribute("StatusCode", response.StatusCode);
                    // The response body is not read; closing the response releases it.
                    response.Close();
                    break;

                case "Header":
                    webrequestObj = attributes.GetObject<DataObject>("Base", null);
                    webrequest = (WebRequest)webrequestObj.GetAttribute("Webrequest").Value;
                    // Adds one header per step from the Name and Value attributes. Name here is
                    // the header name, not the object name used by the Begin steps.
                    webrequest.Headers.Add(attributes.GetString("Name", null), attributes.GetString("Value", null));
                    break;

                case "File":
                    webrequestObj = attributes.GetObject<DataObject>("Base", null);
                    webrequest = (WebRequest)webrequestObj.GetAttribute("Webrequest").Value;
                    if(attributes.ContainsKey("Stream"))
                    {
                        dataStream = attributes.GetObject<IDataStream>("Stream", null);
                        // ContentLength is taken from the whole stream length, while CopyTo copies
                        // from the stream's current position, so the data stream has to be
                        // positioned at its start.
                        webrequest.ContentLength = dataStream.Stream.Length;
                        webrequest.ContentType = "application/octet-stream";
                        Stream rs = webrequest.GetRequestStream();
                        dataStream.Stream.CopyTo(rs);
                        rs.Close();
                    }
                    else if (attributes.ContainsKey("Path"))
                    {
                        // FileMode.Open requires the file at Path to exist; its length becomes
                        // ContentLength before the body is written.
                        using (Stream f = new FileStream(attributes.GetString("Path", null), FileMode.Open))
                        {
                            webrequest.ContentLength = f.Length;
                            webrequest.ContentType = "application/octet-stream";
                            using (Stream rs = webrequest.GetRequestStream())
                            {
                                f.CopyTo(rs);
                                rs.Close();
                            }
                            f.Close();
                        }
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                    break;

                default:
                    // Any other step name throws here, since CanExecuteJob does not filter names.
                    throw new NotImplementedException();
            }
        }
        #endregion
    }
}
