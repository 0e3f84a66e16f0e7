/*
 * Carries a loosely typed Hashtable as "data", which is omitted from output when null;
 * CreateSuccess replaces a null argument with an empty table.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.Serialization;
using WelreLio.Sys.Logging;

namespace WelreLio.Core.Response
{
    public class BasicResponse : Response<BasicResponse>
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.Response.BasicResponse");

        [DataMember(Name = "data", EmitDefaultValue = false)]
        public Hashtable Data { get; set; }

        public BasicResponse()
        {
        }

        public static BasicResponse CreateSuccess(Hashtable data = null)
        {
            var response = new BasicResponse();
            data ??= new Hashtable();
            response.Data = data;

            return response;
        }

		/// <summary>
		/// A missing key yields null. A non-string value, a null Data or a null key throws; the
		/// error is logged and null is returned, except with a debugger attached, where the
		/// exception is rethrown.
		/// </summary>
		public string GetString(string key)
		{
            try
            {
                return (string)Data[key];
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("{0}", ex));

                if (Debugger.IsAttached)
                {
                    throw;
                }
            }

            return null;
		}
    }
}
