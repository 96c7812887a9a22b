// Stand-in for the licence check: it always refuses. Authorization is kExpired whatever the
// product, messages, machine, date or settings are; nothing can change that.
namespace CADFramework
{
    public class CacEncryption
    {
        public CacEncryption(ApplicationSoftID id, string messageTrialing, string messageExpired)
        {
            MessageTrialing = messageTrialing;
            MessageExpired = messageExpired;
        }

        public ApplicationAuthorization Authorization => ApplicationAuthorization.kExpired;
        public string MessageTrialing { get; }
        public string MessageExpired { get; }
    }
}
