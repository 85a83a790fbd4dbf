// Stand-in for the IVI VISA.NET shared components (Ivi.Visa.FormattedIO): formatted I/O over a
// message-based session. It buffers nothing of its own, so there is nothing to discard.
namespace Ivi.Visa
{
    public interface IMessageBasedFormattedIO
    {
        void DiscardBuffers();
    }
}

namespace Ivi.Visa.FormattedIO
{
    public class MessageBasedFormattedIO : IMessageBasedFormattedIO
    {
        public MessageBasedFormattedIO(IMessageBasedSession session) { }

        public void DiscardBuffers()
        {
        }
    }
}
