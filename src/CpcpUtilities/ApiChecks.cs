namespace CpcpUtilities
{
    using System;

    internal class ApiChecks
    {
        /// <summary>
        /// This function checks if an incoming string is a GUID
        /// </summary>
        public static bool IsGuid(string s)
        {
            Guid g;
            return Guid.TryParse(s, out g);
        }

        /// <summary>
        /// This function checks if an incoming string is any other valid string.
        /// </summary>
        public static bool IsValidString(string s)
        {
            return true;
        }

        /// <summary>
        /// This function will sanity check a URL, keep the port if one is specified, or add
        /// the port to use if one is not specified.
        /// </summary>
        /// <param name="destinationAddress">(The one to be checked)</param>
        /// <param name="portToUse">(The one we will use if one is not specified in destinationAddress)</param>
        /// <returns>The validated URL, or null if the address is not valid.</returns>
        public static string ValidateUrl(string destinationAddress, string portToUse)
        {
            // Validate the URL passed in to the subscription request.
            if (destinationAddress == null)
            {
                return null;
            }

            const string prefix = "http://";
            string tmpDstAddr = destinationAddress;
            Uri myUri = null;

            if (destinationAddress.Contains("://"))
            {
                if (!destinationAddress.ToLower().Trim().StartsWith(prefix))
                {
                    return null;
                }
            }
            else
            {
                tmpDstAddr = prefix + tmpDstAddr;
            }

            try
            {
                myUri = new Uri(tmpDstAddr);
            }
            catch
            {
                return null;
            }

            string validatedUrl = prefix + myUri.Host;

            // If the port is specified in the incoming destination address, use that one.
            if (destinationAddress.ToLowerInvariant().Contains(myUri.Host + ":" + myUri.Port))
            {
                validatedUrl += ":" + myUri.Port;
            }
            // Otherwise use the port supplied by the caller.
            else if (portToUse != null)
            {
                validatedUrl += ":" + portToUse;
            }
            return validatedUrl;
        }
    }
}
