// Stand-in for the AndroidBuddy plugin: every permission is granted, and a request answers at once with all granted.
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class AndroidBuddy
{
    public static AndroidBuddy Instance { get; } = new AndroidBuddy();

    public static event Action<List<AndroidPermissionRequestResult>> OnAndroidPermissionCallback;

    /// <summary>
    /// Always Granted in this stub, whatever the permission, unlike the plugin, which asks Android
    /// for the real status.
    /// </summary>
    public AndroidBuddyPermissions.StatusResponse GetAndroidPermissionStatus(string permission) => AndroidBuddyPermissions.StatusResponse.Granted;

    public void RequestAndroidPermissions(string[] permissions) =>
        OnAndroidPermissionCallback?.Invoke(permissions.Select(p => new AndroidPermissionRequestResult(p)).ToList());
}

public static class AndroidBuddyPermissions
{
    public enum StatusResponse { Granted, Denied }
}

public sealed class AndroidPermissionRequestResult
{
    internal AndroidPermissionRequestResult(string permission)
    {
        Permission = permission;
    }

    public string Permission { get; }
    public AndroidBuddyPermissions.StatusResponse Status => AndroidBuddyPermissions.StatusResponse.Granted;
    public int RawStatus => 0;
    public bool NeverAskAgain => false;
}
