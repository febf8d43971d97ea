// Stand-in for the Java interop and OS basics of Mono.Android that the head calls: Java.Lang
// objects, Android.Runtime helpers, Android.OS (Bundle, Build), Android.Manifest permission names,
// Android's framework resource ids, and the Android namespaces the head only imports.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Long : Object
    {
        public Long(long value)
        {
            Value = value;
        }

        public long Value { get; }
    }

    public class Class : Object
    {
        public Type Type { get; private set; }

        public static Class FromType(Type type)
        {
            return new Class { Type = type };
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.ReturnValue | AttributeTargets.Parameter)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public static class JNIEnv
    {
        // No Java VM here: a class is found when the type exists.
        public static IntPtr FindClass(Type type)
        {
            return type == null ? IntPtr.Zero : type.TypeHandle.Value;
        }

        // Frees what FindClass returned; there is no Java VM here to hold it.
        public static void DeleteGlobalRef(IntPtr jobject)
        {
        }
    }

    public static class ResourceIdManager
    {
        // Resource ids are the designer's constants; there is no library to renumber.
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public enum BuildVersionCodes
    {
        O = 26,
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android
{
    // Android's own resource ids, as framework-res numbers them.
    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleListItem1 = 0x01090003;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

// Namespaces the head imports without using a member of them.
namespace Android.Provider
{
    public static class Settings
    {
    }
}

namespace Android.Net
{
    public class ConnectivityManager
    {
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
    }
}
