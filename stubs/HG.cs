// Stand-in for HG, the game's utility library, which can't be had here. src names the namespace
// (`using HG;` in DroneProduct.cs) but calls none of it; this one helper keeps the namespace present.
namespace HG
{
    public static partial class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value) { System.Array.Resize(ref array, (array?.Length ?? 0) + 1); array[array.Length - 1] = value; }
    }
}
