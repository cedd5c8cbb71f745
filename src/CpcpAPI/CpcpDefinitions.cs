namespace CpcpAPI
{
    public enum CpcpAppState
    {
        INACTIVE,
        ACTIVE,
        BACKGROUND,
        SUSPENDED
    }

    //
    // return status of api methods
    //
    public enum CpcpError
    {
        /// <summary>
        /// CPCP_SUCCESS is 0 by position. New codes go at the end so every existing number keeps
        /// its meaning.
        /// </summary>
        CPCP_SUCCESS,
        CPCP_FAILURE,
        CPCP_NOT_INITIALIZED,
        CPCP_ALREADY_INITIALIZED,
        CPCP_DESTINATION_NOT_FOUND,
        CPCP_NOT_SUPPORTED,
        CPCP_BAD_FILE,
        CPCP_BAD_HANDLE,
        CPCP_BAD_PARAMETER,
        CPCP_NO_RESOURCES,
        CPCP_COMMUNICATION_ERROR,
        CPCP_BAD_COMM_CHANNEL,
        CPCP_MATCH_NOT_FOUND,
        CPCP_FILE_TRANSFER_REJECTED,
        CPCP_TRANSFER_CANCELLED,
        CPCP_OPERATION_NOT_SUPPORTED,
        CPCP_OPERATION_NOT_SUPPORTED_BY_DESTINATION,
        CPCP_NO_NETWORK_CONNECTION,
        CPCP_TIMEOUT,
        CPCP_SERVICE_FAILURE,
        CPCP_TOO_MANY_COMM_CHANNELS,
        CPCP_UNSUPPORTED_COMM_CHANNEL_TYPE,
        CPCP_UNKNOWN_COMM_CHANNEL,
        CPCP_COMM_CHANNEL_ERROR,
        CPCP_BAD_COMM_CHANNEL_STATE,
        CPCP_DUPLICATE_COMM_CHANNEL,
        CPCP_APPLICATION_ERROR,
        CPCP_INTERNAL_EXCEPTION,
        CPCP_BAD_IP_ADDRESS,
        CPCP_BAD_UNIQUE_ID
    };

    //
    // a file transfer status indicates the current or final result of
    // a file transfer transaction
    //
    public enum FileStatus
    {
        /// <summary>
        /// Values are implicit by position, so insert new statuses only at the end.
        /// </summary>
        CPCP_FILE_COMPLETED,
        CPCP_FILE_FAILURE,
        CPCP_FILE_IN_PROGRESS,
        CPCP_FILE_CANCELLING,
        CPCP_FILE_CANCELLED,
        CPCP_FILE_SAVE_FAILED,
        CPCP_FILE_STATUS_NOT_AVAILABLE
    };

    // a data transfer status indicates the current or final result of
    // a message data transfer transaction
    public enum DataStatus
    {
        /// <summary>
        /// Values are implicit by position, so insert new statuses only at the end.
        /// </summary>
        CPCP_DATA_COMPLETED,
        CPCP_DATA_FAILURE,
        CPCP_DATA_PENDING,
        CPCP_DATA_SENDING,
        CPCP_DATA_RECEIVED,
        CPCP_DATA_RESPONDING,
        CPCP_DATA_CANCELLING,
        CPCP_DATA_CANCELLED,
        CPCP_DATA_STATUS_NOT_AVAILABLE
    };

}
