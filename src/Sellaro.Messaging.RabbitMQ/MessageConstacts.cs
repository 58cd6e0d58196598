/*
 * Names the message header that carries the sender identity.
 */
namespace Sellaro.Messaging
{
    public class MessageConstacts
    {
        public const string HeaderSource = "source";
    }
}
