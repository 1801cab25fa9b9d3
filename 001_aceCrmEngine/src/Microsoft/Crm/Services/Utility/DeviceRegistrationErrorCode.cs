namespace Microsoft.Crm.Services.Utility
{
    /// <summary>
    /// Defines the different errors related to the ExchangeSync device registration page on CRM
    /// </summary>
    public enum DeviceRegistrationErrorCode
    {
        /// <summary>
        /// Unknown is 0, the default value of an uninitialized code.
        /// </summary>
        Unknown = 0,
        InterfaceDisabled = 1,
        /// <summary>
        /// Codes are non-contiguous and must keep their numeric values exactly.
        /// </summary>
        InvalidRequestFormat = 3,
        UnknownClientVersion = 4,
        BlankPassword = 6,
        MissingDeviceUserNameOrPassword = 7,
        InvalidParameterSyntax = 8,
        InvalidCharactersInCredentials = 9,
        InternalError = 11,
        DeviceAlreadyExists = 13
    }
}
