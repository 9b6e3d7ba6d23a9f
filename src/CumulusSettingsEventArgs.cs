/*
 * Settings handed to event handlers. Each read of Client builds a fresh client from them.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusSettingsEventArgs : CumulusSettings
    {
        public CumulusClient Client
        {
            get { return new CumulusClient(this); }
        }
    }
}
