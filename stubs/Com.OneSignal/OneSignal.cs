// Stand-in for the OneSignal push SDK, which the package registry does not serve. OneSignal is a
// push service that cannot be reached here, so this registers nothing and never reports ids.
using Com.OneSignal.Abstractions;

namespace Com.OneSignal.Abstractions
{
    public delegate void IdsAvailableCallback(string playerID, string pushToken);
}

namespace Com.OneSignal
{
    public class OneSignal
    {
        public static OneSignal Current { get; } = new OneSignal();

        public OneSignal StartInit(string appID) => this;

        public void EndInit() { }

        public void IdsAvailable(IdsAvailableCallback callback) { }
    }
}
