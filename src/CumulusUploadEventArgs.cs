/*
 * Upload settings handed to event handlers; adds nothing to its base type.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusUploadEventArgs : CumulusImageUploadSettings
    {
    }
}
