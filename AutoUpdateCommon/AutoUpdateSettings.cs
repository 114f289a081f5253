using MSAppNS.AutoUpdate;
using MSAppNS.Utils.Analytics;

namespace AutoUpdate
{
    /// <summary>
    /// The updater's own settings, serving as its update channel store and analytics event parameters.
    /// </summary>
    public class AutoUpdateSettings : IUpdateChannelStore, ICommonEventParameters
    {
    }
}
