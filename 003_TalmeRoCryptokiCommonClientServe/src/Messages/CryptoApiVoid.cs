/*
 * Declares no members, so an instance carries no data.
 */
namespace TalmeRo.Cryptoki.Common.ClientServerApi.Messages
{
    public class CryptoApiVoid
    {
    }
}
