// Stands in for Android.Runtime.ResourceIdManager of Xamarin.Android (Mono.Android), which the
// generated Resource classes of the Android head call. There are no Android resource ids to update
// on this machine, so the call only records that it was made.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static bool IdsUpdated { get; private set; }

        public static void UpdateIdValues()
        {
            IdsUpdated = true;
        }
    }
}
