namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Signs ICEGATE messages using an available library.
    /// </summary>
    public interface IIcegateServiceProvider
    {
        /// <summary>
        /// Returns signed ICEGATE message.
        /// </summary>
        /// <param name="messageBytes">ICEGATE message that will be signed using identified token.</param>
        /// <param name="libraryName">Null or path to a library that will be used for Message singning. If null, a default library name is used.</param>
        /// <param name="serialNumber">Serial number of the certificate.</param>
        /// <param name="tokenPin">PIN code for the token</param>
        byte[] GetSignedMessageUsingLibraryName(byte[] messageBytes, string libraryName, string serialNumber, string tokenPin);

        /// <summary>
        /// Returns signed ICEGATE message.
        /// </summary>
        /// <param name="messageBytes">ICEGATE message that will be signed using identified token.</param>
        /// <param name="libraryPath">Null or path to a library that will be used for Message singning. If null, a default library name is used.</param>
        /// <param name="serialNumber">Serial number of the certificate.</param>
        /// <param name="tokenPin">PIN code for the token</param>
        byte[] GetSignedMessageUsingLibraryPath(byte[] messageBytes, string libraryPath, string serialNumber, string tokenPin);
    }
}
