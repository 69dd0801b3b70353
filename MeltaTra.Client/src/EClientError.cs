using System;

namespace MeltaTra.Client
{
    /// <summary>
    /// An error reported by the SDK, or by the client library about an SDK object.
    /// </summary>
    public class EClientError : Exception
    {
        /// <summary>Creates the error with the SDK's message.</summary>
        public EClientError(string strMessage)
            : base(strMessage)
        {
        }
    }
}
