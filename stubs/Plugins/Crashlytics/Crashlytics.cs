// Stand-in for Fabric's Fabric.Crashlytics: accepts the reports and drops them.
namespace Fabric.Crashlytics
{
    public static class Crashlytics
    {
        public static void SetUserIdentifier(string identifier) { }

        public static void SetUserName(string name) { }

        public static void RecordCustomException(string name, string reason, string stackTraceString) { }
    }
}
