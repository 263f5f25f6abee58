// Stand-in for Il2CppInterop's runtime, the Il2CppSystem types and FishNet's InstanceFinder. Objects
// here live in managed memory: a Pointer is only a number unique to each object.
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static long last;

        public static nint NewPointer() => (nint)Interlocked.Increment(ref last);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public nint Pointer { get; private set; } = IL2CPP.NewPointer();

        // A copy made with MemberwiseClone is a new object, with a pointer of its own.
        internal void NewPointer() => Pointer = IL2CPP.NewPointer();

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T>
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) { this.items = items; }

        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}

namespace Il2CppSystem
{
    public readonly struct DateTime
    {
        private readonly System.DateTime value;

        public DateTime(System.DateTime value) { this.value = value; }

        public int Year => value.Year;
        public int Month => value.Month;
        public int Day => value.Day;
        public int Hour => value.Hour;
        public int Minute => value.Minute;
        public int Second => value.Second;

        public override string ToString() => value.ToString();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        // A single-player game hosts; the host sets this to false to play as a client.
        public static bool IsServer { get; set; } = true;
    }
}
