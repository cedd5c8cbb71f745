namespace CpcpAPI
{
    /// <summary>
    /// This class can be used to translate numeric or coded API return values to a human-readable string and vice versa.
    /// </summary>
    public static class Utilities
    {
            /// <summary>
        /// This API translates CPCP error codes to a human-readable string.
        /// </summary>
        /// <param name="code">The CPCP error.</param>
        public static string CpcpErrorToString(CpcpError code)
        {
            // Enum ToString gives the member name, so renaming a CpcpError member changes this
            // text; an undefined value comes back as its number.
            return code.ToString();
        }

            /// <summary>
        /// This API translates CCM return codes to a human-readable string.
        /// </summary>
        /// <param name="code">The CCM error.</param>
        public static string CcmErrorToString(CcmError code)
        {
            // Output follows CcmError member names, so renaming one changes this result.
            return code.ToString();
        }

            /// <summary>
        /// This API translates FileStatusInformation.FileStatusCode codes to a human-readable string.
        /// </summary>
        /// <param name="code">The file delivery status code.</param>
        public static string FileStatusCodeToString(FileStatus code)
        {
            // Undefined FileStatus values print as digits rather than names.
            return code.ToString();
        }

            /// <summary>
        /// This API translates FileStatusInformation.DataProcessingStatusCode codes to a human-readable string.
        /// </summary>
        /// <param name="code">The data processing status code.</param>
        public static string DataStatusCodeToString(DataStatus code)
        {
            return code.ToString();
        }
    }
}
