// Stand-in for the Unity engine: the Android Java bridge (AndroidJavaObject, AndroidJavaClass, AndroidJNI,
// AndroidJNIHelper). The game does not run on Android here: no Java is reached, calls do nothing and
// return their type's default (null, 0, false).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct jvalue
    {
        [FieldOffset(0)] public bool z;
        [FieldOffset(0)] public byte b;
        [FieldOffset(0)] public char c;
        [FieldOffset(0)] public short s;
        [FieldOffset(0)] public int i;
        [FieldOffset(0)] public long j;
        [FieldOffset(0)] public float f;
        [FieldOffset(0)] public double d;
        [FieldOffset(0)] public IntPtr l;
    }

    public class AndroidJavaObject : IDisposable
    {
        protected readonly string className;

        public AndroidJavaObject(string className, params object[] args) { this.className = className; }
        internal AndroidJavaObject() { }

        public void Dispose() { }

        public void Call(string methodName, params object[] args) { }
        public ReturnType Call<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }
        public void CallStatic(string methodName, params object[] args) { }
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }

        public FieldType Get<FieldType>(string fieldName) { return default(FieldType); }
        public void Set<FieldType>(string fieldName, FieldType val) { }
        public FieldType GetStatic<FieldType>(string fieldName) { return default(FieldType); }

        public IntPtr GetRawObject() { return IntPtr.Zero; }
        public IntPtr GetRawClass() { return IntPtr.Zero; }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }

    public static class AndroidJNI
    {
        /// <summary>
        /// Returns -1, the JNI error code, where Unity on Android attaches the thread to the Java
        /// VM and returns 0 on success.
        /// </summary>
        public static int AttachCurrentThread() { return -1; }
        public static IntPtr FindClass(string name) { return IntPtr.Zero; }
        public static IntPtr ExceptionOccurred() { return IntPtr.Zero; }
        public static void ExceptionDescribe() { }
        public static void ExceptionClear() { }
        public static int PushLocalFrame(int capacity) { return 0; }
        public static IntPtr PopLocalFrame(IntPtr result) { return IntPtr.Zero; }
        public static IntPtr GetMethodID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
        public static IntPtr GetStaticFieldID(IntPtr clazz, string name, string sig) { return IntPtr.Zero; }
        public static string GetStaticStringField(IntPtr clazz, IntPtr fieldID) { return null; }
        public static IntPtr CallObjectMethod(IntPtr obj, IntPtr methodID, jvalue[] args) { return IntPtr.Zero; }
    }

    public static class AndroidJNIHelper
    {
        public static bool debug;

        public static IntPtr GetMethodID(IntPtr javaClass, string methodName) { return IntPtr.Zero; }
        public static IntPtr GetMethodID(IntPtr javaClass, string methodName, string signature) { return IntPtr.Zero; }
        public static IntPtr GetMethodID(IntPtr javaClass, string methodName, string signature, bool isStatic) { return IntPtr.Zero; }
        /// <summary>
        /// Gives an array of all-zero values sized to the argument count (empty for null), where
        /// Unity converts each argument into a jvalue.
        /// </summary>
        public static jvalue[] CreateJNIArgArray(object[] args) { return new jvalue[args != null ? args.Length : 0]; }
    }
}
