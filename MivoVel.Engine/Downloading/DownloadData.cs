using System;
using System.Net;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Downloading
{
	/// <summary>
	/// Encapsulates information about a remote download and aids in creating it.
	/// </summary>
	public class DownloadData
	{
		WebResponse _response;

		/// <summary>
		/// The response associated with this download. This property may change. Do not cache it.
		/// </summary>
		public WebResponse Response
		{
			get { return _response; }
			set { _response = value; }
		}

		Stream _stream;

		/// <summary>
		/// A stream of bytes associated with our response.
		/// </summary>
		public Stream DownloadStream
		{
			get 
			{
				if(_stream == null)
				{
					_stream = _response.GetResponseStream();
				}
				return _stream;
			}
		}

		long _size;
		
		/// <summary>
		/// The total size of the target file.
		/// </summary>
		public long FileSize
		{
			get { return _size; }
		}

		long _offset;

		/// <summary>
		/// The read position for download operations.
		/// </summary>
		public long StartPoint
		{
			get { return _offset; }
		}

		/// <summary>
		/// A helper method for determining if a download size is completely known or partially known.
		/// If it is partially known, the download size will indicated as a size of -1.
		/// </summary>
		public bool IsProgressKnown
		{
			get { return _size > -1; }
		}

        /// <summary>
        /// Creates a complete download for the specified URL. The remote file will be downloaded after this step if successful.
        /// </summary>
        public static DownloadData Create(string url, string destFolder)
        {
            long filesize = DownloadData.GetFileSize(url);
            if (filesize == -1)
            {
                return null;
            }
            return Create(url, destFolder, 0, filesize);
        }
        
        /// <summary>
        /// Creates a ranged download for the specified URL. The remote file will be downloaded after this step if successful.
        /// </summary>
        public static DownloadData Create(string url, string destFolder, long offset, long size)
        {
            DownloadData result = new DownloadData();
            result._size = size;
            result._offset = offset;
            WebRequest request = GetRequest(url, offset, size);

			try
			{
				result._response = request.GetResponse();
			}
			catch(Exception ex)
			{
				LogMessageGenerator.Generate(null, EventLogEntryType.Error, "Download response error: " + url + ", " + offset + ", " + size + ", exception: " + ex.ToString() );
                result.Close();
				return null;
			}
            
            if (!ValidateResponse(result._response, url))
            {
            	LogMessageGenerator.Generate(null, EventLogEntryType.Error, "Download response validation failed: " + url + ", " + offset + ", " + size );
                result.Close();
                return null;
            }

            return result;
        }

        /// <summary>
        /// Cleans up resources.
        /// </summary>
        public void Close()
        {
            if (_response != null)
            {
                _response.Close();
                _response = null;
            }
            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }
        }

        private DownloadData()
        { 
            
        }

        private DownloadData(WebResponse response, long size, long start)
        {
            _response = response;
            _size = size;
            _offset = start;
            _stream = null;
        }

        /// <summary>
        /// Makes sure a response is valid.
        /// </summary>
        private static bool ValidateResponse(WebResponse response, string url)
        {
            bool result = true;
            if (response is HttpWebResponse)
            {
                HttpWebResponse httpResponse = (HttpWebResponse)response;
                if (httpResponse.ContentType.Contains("text/html") || httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Determines the file size of the file pointed to by the given URL. This is done if by sending a HTTP HEAD request.
        /// </summary>
        public static long GetFileSize(string url)
        {
            long filesize = -1;
            WebRequest request = null;
            WebResponse response = null;

            try
            {
                request = GetRequest(url, -1, -1);
                request.Method = "HEAD";
                response = request.GetResponse();
                filesize = response.ContentLength;
            }
            catch (Exception ex)
            {
				LogMessageGenerator.Generate(null, EventLogEntryType.Error, "Error retrieving filesize for: " + url + ", " + ex.ToString() );
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return filesize;
        }

        /// <summary>
        /// Gets the web request object given all the necessary information.
        /// </summary>
        private static WebRequest GetRequest(string url, long offset, long size)
        {
            WebRequest request = WebRequest.Create(url);
            if (DownloadSession.ProxyOverride != null)
            {
                request.Proxy = DownloadSession.ProxyOverride;
            }

            if (request is HttpWebRequest)
            {
                HttpWebRequest httpRequest = (HttpWebRequest)request;
                httpRequest.Timeout = AppSettings.HttpTimeout;
                if (offset != -1 && size != -1)
                {
                    httpRequest.AddRange(offset, offset + size - 1);
                }
                request.Credentials = CredentialCache.DefaultCredentials;
			}
            return request;
        }

        /// <summary>
        /// This code makes HttpWebRequest.AddRange work correctly.
        /// The normal version doesn't allow a range to begin in the middle of the file.
        /// </summary>
        private static void AddRangeHack(HttpWebRequest request, long offset, long size)
        {
            MethodInfo dynMethod = typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);
            dynMethod.Invoke(request.Headers, new object[] { "Range", string.Format("bytes={0}-{1}", offset, offset + size - 1) });
        }
	}
}
