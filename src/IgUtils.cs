/*
 * Collects static helpers for a Unity game. It converts between ground-plane Vector2 and Vector3,
 * grows, shrinks and searches plain arrays passed by ref, walks GameObject hierarchies with
 * delegates, spawns prefabs and effects, and parses lenient text values. The array helpers that
 * change length write a new array back through the ref, so callers must store the ref they passed.
 * Cleanup of spawned effects and native dialogs runs as coroutines started on a MonoBehaviour the
 * caller supplies, so it stops when that behaviour stops. The keychain methods share one
 * PlayerPrefs entry, which they decode in full and rewrite in full on each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Serialization;

public static class IgUtils {
    /// <summary>
    /// These three imports bind to Mono runtime entry points by name, so they resolve only where
    /// the player runs on Mono and exports these symbols; GetMonoHeapSize and GetMonoObjectSize are
    /// their only callers here.
    /// </summary>
    [DllImport("mono", EntryPoint="mono_gc_get_heap_size")]
    private static extern long mono_gc_get_heap_size();
    [DllImport("mono", EntryPoint="mono_object_get_size")]
    private static extern uint mono_object_get_size(IntPtr obj);
    [DllImport("mono", EntryPoint="mono_gchandle_get_target")]
    private static extern IntPtr mono_gchandle_get_target(IntPtr handle);

    /// <summary>
    /// The four sides along the grid axes, in IgSide order.
    /// </summary>
    public static readonly IgSide[] axisSides = { IgSide.North, IgSide.East, IgSide.South, IgSide.West };

    /// <summary>
    /// Projects onto the ground plane: x stays x, z becomes y and the height is dropped, so (1, 5,
    /// 2) gives (1, 2).
    /// </summary>
    public static Vector2 To2D(this Vector3 v) {
        return new Vector2(v.x, v.z);
    }

    /// <summary>
    /// Lifts back at height 0, so (1, 2) gives (1, 0, 2); a height dropped by To2D is not restored.
    /// </summary>
    public static Vector3 To3D(Vector2 v) {
        return new Vector3(v.x, 0, v.y);
    }

    /// <summary>
    /// Same lift at a chosen height: (1, 2) with y = 3 gives (1, 3, 2).
    /// </summary>
    public static Vector3 To3D(Vector2 v, float y) {
        return new Vector3(v.x, y, v.y);
    }

    /// <summary>
    /// Builds a new array of the same length, converting element by element; a null input throws on
    /// v.Length.
    /// </summary>
    public static Vector2[] To2D(Vector3[] v) {
        var res = new Vector2[v.Length];
        for(var i = 0; i < v.Length; i++) {
            res[i] = To2D(v[i]);
        }
        return res;
    }

    public static Vector3[] To3D(Vector2[] v) {
        var res = new Vector3[v.Length];
        for(var i = 0; i < v.Length; i++) {
            res[i] = To3D(v[i]);
        }
        return res;
    }

    /// <summary>
    /// Every point gets the same height y, for example to lay a 2D outline flat at one level.
    /// </summary>
    public static Vector3[] To3D(Vector2[] v, float y) {
        var res = new Vector3[v.Length];
        for(var i = 0; i < v.Length; i++) {
            res[i] = To3D(v[i], y);
        }
        return res;
    }

    #region Collections helper
    
    /// <summary>
    /// Null yields false instead of throwing; matching uses Array.IndexOf, so it follows the
    /// element type's Equals.
    /// </summary>
    public static bool ArrayContains<T>(this T[] array, T element) {
        if(array == null) {
            return false;
        }
        return Array.IndexOf(array, element) != -1;
    }

    // визначає наявність спільних елементів у масивах. порівняння вибіркове, через делегат, щоб працювало без перевантаження бінарного оператора ==
    public static bool ArrayIntersection<T>(T[] array1, T[] array2, ActionR<int, T, T> comp, ActionR<T, T> moda2 = null) {
        // A null or empty array on either side means there is no common element. comp must return
        // 0 for a match. When moda2 is given, each array2 element is transformed before it is
        // compared with the raw array1 elements. The scan is O(n*m) and stops at the first match.
        if(array1 == null || array1.Length == 0 || array2 == null || array2.Length == 0) {
            return false;
        }

        for(var i = 0; i < array2.Length; ++i) {
            var arrele2 = moda2 != null ? moda2(array2[i]) : array2[i];
            for(var j = 0; j < array1.Length; ++j) {
                if(comp(arrele2, array1[j]) == 0) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A null or too short array grows to exactly index + 1, and the slots in between get
    /// default(T): a length-2 array set at index 4 becomes length 5, with slots 2 and 3 at default.
    /// A negative index throws.
    /// </summary>
    public static void ArraySetAt<T>(ref T[] array, T element, int index) {
        if(array == null) {
            array = new T[index + 1];
        } else if(array.Length <= index) {
            Array.Resize(ref array, index + 1);
        }
        array[index] = element;
    }

    // returns index of first added element
    public static int ArrayAppend<T>(ref T[] array, T element) {
        // Every call reallocates by one slot, so building an array with n appends copies O(n²)
        // elements. For a null array the result is a one-element array and 0 is returned, which is
        // also the new element's index.
        var ret = 0;
        if(array == null) {
            array = new T[] { element };
        } else {
            ret = array.Length;
            Array.Resize(ref array, ret + 1);
            array[ret] = element;
        }
        return ret;
    }

    /// <summary>
    /// Grows by one, moves the elements from index onward one slot right, then writes the new
    /// element: [a,b,c] with x at 1 gives [a,x,b,c] and returns 3, the length before the insert. A
    /// null array becomes [element] and index is ignored.
    /// </summary>
    public static int ArrayInsert<T>(ref T[] array, T element, int index) {
        var ret = 0;
        if(array == null) {
            array = new T[] { element };
        } else {
            ret = array.Length;
            Array.Resize(ref array, ret + 1);
            for (var i = array.Length - 1; i > index; i--) {
                array[i] = array[i - 1];
            }
            array[index] = element;
        }
        return ret;
    }

    /// <summary>
    /// A null array becomes a copy of elements (null if elements is null, since ArrayClone passes
    /// null through), and 0 is returned. Otherwise the old length is returned, which is where the
    /// first new element sits. Null or empty elements leave the array unchanged.
    /// </summary>
    public static int ArrayAppend<T>(ref T[] array, params T[] elements) {
        var n = 0;
        if(array == null) {
            array = ArrayClone(elements);
        } else {
            n = array.Length;
            if(elements != null && elements.Length > 0) {
                Array.Resize(ref array, n + elements.Length);
                Array.Copy(elements, 0, array, n, elements.Length);
            }
        }
        return n;
    }    

    /// <summary>
    /// Returns early without touching array when elements is null or empty, or when pred is
    /// missing. Otherwise it reserves room for every element, writes only the accepted ones after
    /// the existing data, then trims to the count written: [1,2] plus [3,4,5] with an odd filter
    /// grows to 5, writes 3 and 5 at slots 2 and 3, then trims to [1,2,3,5].
    /// </summary>
    public static void ArrayAppendIf<T>(ref T[] array, T[] elements, Func<T, bool> pred) {
        int j = 0; // length before append
        if(elements == null || elements.Length == 0 || pred == null) {
            return;
        }
        if (array == null || array.Length == 0) {
            array = new T[elements.Length];
        } else {
            j = array.Length;
            Array.Resize(ref array, array.Length + elements.Length);
        }
        for (int i = 0; i < elements.Length; i++) {
            if (pred(elements[i])) {
                array[j] = elements[i];
                j++;
            }
        }
        if (j != array.Length) {
            Array.Resize(ref array, j);
        }
    }

    /// <summary>
    /// Returns the new element's index, or -1 when Array.IndexOf already finds it; a null array
    /// always receives the element.
    /// </summary>
    public static int ArrayAppendUnique<T>(ref T[] array, T element) {
        if(array == null || !ArrayContains<T>(array, element)) {
            return ArrayAppend<T>(ref array, element);
        }
        return -1;
    }

    /// <summary>
    /// Unlike the single-element overload, a null array returns false and receives nothing. ret is
    /// OR-ed after the call, so every element is still tried after one was added. Duplicates inside
    /// elements are added once, because each append is visible to the next containment check.
    /// </summary>
    public static bool ArrayAppendUnique<T>(ref T[] array, T[] elements) {
        if(array == null || elements == null || elements.Length == 0) {
            return false;
        }
        var ret = false;
        for(var i = 0; i < elements.Length; i++) {
            ret = ArrayAppendUnique<T>(ref array, elements[i]) >= 0 || ret;
        }
        return ret;
    }

    // Removal
    public static bool ArrayRemoveAt<T>(ref T[] array, int index) {
        // A negative or out-of-range index, including the -1 that IndexOf gives for a missing
        // element, returns false and leaves the array unchanged. Otherwise the tail shifts left by
        // one and the last slot is cut off.
        if(array == null) {
            return false;
        }

        var n = array.Length;
        if(n > 0 && index >= 0 && index < n) {
            Array.Copy(array, index + 1, array, index, n - index - 1);
            Array.Resize(ref array, n - 1);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the elements whose positions occur in index, in array order rather than index order,
    /// each at most once: [a,b,c] with index [2,0,2,7] gives [a,c]. Out-of-range positions are
    /// ignored. The cost is O(n*m), with a reallocation per hit.
    /// </summary>
    public static T[] ArrayGetAt<T>(T[] array, int[] index) {
        if(array == null || array.Length == 0) {
            return new T[0];
        }

        if(index == null || index.Length == 0) {
            return new T[0];
        }

        var res = new T[0];
        for(var i = 0; i < array.Length; i++) {
            if(!ArrayContains(index, i)) {
                continue;
            }
            ArrayAppend<T>(ref res, array[i]);
        }
        return res;
    }

        
    /// <summary>
    /// Removes only the first occurrence found by Array.IndexOf; an absent element returns false.
    /// </summary>
    public static bool ArrayRemove<T>(ref T[] array, T element) {
        if(array == null) {
            return false;
        }
        return ArrayRemoveAt<T>(ref array, Array.IndexOf(array, element));
    }

    // Predicate-based removal
    public static bool ArrayRemoveIf<T>(ref T[] array, Predicate<T> pred) {
        // Compacts in place: kept elements move forward to slot j in their original order, then
        // the array is cut to j. [1,2,3,4] with an even-number predicate becomes [1,3]. When
        // nothing matches, it returns false and the array reference is left as it was.
        if(array == null) {
            return false;
        }
        var j = 0;
        for(var i = 0; i < array.Length; i++) {
            if(pred(array[i])) {
                continue;
            }
            array[j++] = array[i];
        }
        if(j == array.Length) {
            return false;
        }
        Array.Resize(ref array, j);
        return true;
    }

    // similar to Collection
    // returns index of first pushed element
    public static int ArrayPush<T>(ref T[] array, T element) {
        // Same behaviour as ArrayAppend, so a null array becomes a one-element array.
        return ArrayAppend<T>(ref array, element);
    }

    // similar to Collection, Unshift in javascript 

    public static void ArrayPushFront<T>(ref T[] array, T element) {
        // Grows by one, then Array.Copy moves the old contents one slot right (overlapping ranges
        // are copied as if through a temporary buffer), then the element goes into slot 0. A null
        // array throws on array.Length.
        Array.Resize(ref array, array.Length + 1);
        Array.Copy(array, 0, array, 1, array.Length - 1);
        array[0] = element;
    }
    
    // similar to Collection
    // returns popped element
    public static T ArrayPop<T>(ref T[] array) {
        // An empty array returns default(T) and is left as it is; a null array throws on
        // array.Length.
        var n = array.Length;
        if(n > 0) {
            var ret = array[n - 1];
            ArrayRemoveAt<T>(ref array, n - 1);
            return ret;
        }
        return default(T); // nothing to pop
    }

    // tests if all array elements are null
    public static bool IsArrayNone<T>(T[] array) where T : class //reference type restriction
    {
        // Null and empty arrays count as holding no values.
        if(array == null || array.Length == 0) {
            return true;
        }
        for(var i = 0; i < array.Length; ++i) {
            if(array[i] != null) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// This string overload also treats empty strings as missing, and overload resolution picks it
    /// over the generic version for string[].
    /// </summary>
    public static bool IsArrayNone(string[] array) {
        if(array == null || array.Length == 0) {
            return true;
        }
        for(var i = 0; i < array.Length; ++i) {
            if(!string.IsNullOrEmpty(array[i])) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The array is taken by ref but never replaced; a null array throws.
    /// </summary>
    public static void ArrayFill<T>(ref T[] array, T value) {
        for(var i = 0; i < array.Length; i++) {
            array[i] = value;
        }
    }

    /// <summary>
    /// Fills cnt slots starting at frm; the range must lie inside the array or the write throws.
    /// </summary>
    public static void ArrayFill<T>(T[] array, int frm, int cnt, T value) {
        for(var i = frm; i < frm + cnt; i++) {
            array[i] = value;
        }
    }

    // возвращает массив целых, где в элементах содержатся индексы из заданного диапазона
    public static int[] ArrayRange(int start, int end) {
        // Both ends are inclusive: (2, 5) gives [2,3,4,5]. end = start - 1 gives an empty array,
        // and anything lower makes a negative count that the allocation rejects.
        var count = end - start + 1;
        var ret = new int[count];
        for(var i = 0; i < count; i++) {
            ret[i] = start + i;
        }
        return ret;
    }

    /// <summary>
    /// The same reference, including two nulls, counts as equal. Elements are matched by CompareTo,
    /// so values that sort equal count as equal, and a slot that is null in both arrays is skipped.
    /// </summary>
    public static bool ArrayCompare<T>(this T[] ar1, T[] ar2) where T : IComparable {
        if(ar1 == ar2) return true;
        if(ar1 == null || ar2 == null) return false;
        if(ar1.Length != ar2.Length) return false;

        for(var i = 0; i < ar1.Length; i++) {
            if(ar1[i] == null && ar2[i] == null) continue;
            if(ar1[i] == null) return false;

            if(ar1[i].CompareTo(ar2[i]) != 0) {
                return false;
            }
        }

        return true;
    }

    // в результирующем массиве будут только элементы, проверяемые делегатом (в случае совпадения классайзер возвращает не нолл)
    public static void ArrayClasser<T, S>(T[] array, Func<T, S> classer) where S : class {
        // Reorders in place so that elements of one class sit together, with classes in order of
        // first appearance. The results of classer are compared with ==, which for a reference
        // type S means reference identity unless S overloads it. Trace with classes in letters:
        // [A1,B1,A2,B2]: the pass at i=0 swaps A2 into slot 1, giving [A1,A2,B1,B2] and start=2;
        // the pass at i=2 takes both Bs, giving start=4. Arrays shorter than 2 are left untouched.
        if(array == null || classer == null || array.Length < 2) {
            return;
        }

        var start = 0;
        for(var i = 0; i < array.Length; i = start) { // сравнивает столько раз, сколько получилось классов
            for(var j = start; j < array.Length; j++) {
                if(classer(array[i]) == classer(array[j])) {
                    if(start < j) {
                        var temp = array[start];
                        array[start] = array[j];
                        array[j] = temp;
                    }
                    ++start;
                }
            }
            // If nothing matched, not even array[i] itself (as happens when classer returns a
            // fresh object per call), start is bumped so the outer loop still advances.
            if(start == i) {
                ++start;
            }
        }
    }

    // результирующий лист содержит массивы индексов для каждого класса
    public static List<int[]> ArrayClasserResult<T, S>(T[] array, Func<T, S> classer) where S : class {
        // Null or empty input returns null. Each list entry holds one class's indexes in ascending
        // order, and classes are listed by first appearance: keys [X,Y,X] give [[0,2],[1]]. Class
        // identity is tested by calling classer again on each entry's first index and comparing
        // with ==, so classer runs O(n*k) times.
        if(array == null || classer == null || array.Length == 0) {
            return null;
        }

        var res = new List<int[]>();
        for(var i = 0; i < array.Length; i++) {
            if(res.Count == 0) {
                res.Add(new int[] { i });
            } else {
                var ind = -1;
                var key = classer(array[i]);
                for(var j = 0; j < res.Count; j++) {
                    if(classer(array[res[j][0]]) == key) {
                        ind = j;
                        break;
                    }
                }
                if(ind == -1) { // new class
                    res.Add(new int[] { i });
                } else {
                    var indclass = res[ind];
                    // ArrayAppend replaces the array, so the grown copy has to be stored back into
                    // the list.
                    IgUtils.ArrayAppend(ref indclass, i);
                    res[ind] = indclass;
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Shallow copy: the elements themselves are shared. Null stays null.
    /// </summary>
    public static T[] ArrayClone<T>(this T[] array) {
        if(array == null) {
            return null;
        }
        if(array.Length == 0) {
            return new T[0];
        }
        var res = new T[array.Length];
        Array.Copy(array, 0, res, 0, array.Length);
        return res;
    }

    /// <summary>
    /// Returns everything except the first element; a null array throws on array.Length.
    /// </summary>
    public static T[] ArrayTail<T>(T[] array) {
        if(array.Length == 0) {
            return new T[0];
        }
        var n = array.Length - 1;
        var res = new T[n];
        Array.Copy(array, 1, res, 0, n);
        return res;
    }

    /// <summary>
    /// Both bounds are inclusive: (a, 1, 3) returns a[1], a[2] and a[3]. Indexes outside the array
    /// throw.
    /// </summary>
    public static T[] ArraySlice<T>(T[] array, int firstIndex, int lastIndex) {
        var count = lastIndex - firstIndex + 1;
        var ret = new T[count];
        for(var i = 0; i < count; i++) {
            ret[i] = array[i + firstIndex];
        }
        return ret;
    }

    /// <summary>
    /// Keeps the matching elements in order, using a full-length buffer that is trimmed once at the
    /// end.
    /// </summary>
    public static T[] ArraySlice<T>(T[] array, Predicate<T> pred) {
        if(array == null) {
            return null;
        }
        var buf = new T[array.Length];
        var bufN = 0;
        for (var i = 0; i < array.Length; i++) {
            if (pred(array[i])) {
                buf[bufN++] = array[i];
            }
        }
        Array.Resize(ref buf, bufN);
        return buf;
    }

    /// <summary>
    /// Filters, then maps: each S that passes pred is turned into a T by act, and the order is
    /// kept.
    /// </summary>
    public static T[] ArraySlice<T, S>(this S[] array, Predicate<S> pred, ActionR<T, S> act) {
        if(array == null) {
            return null;
        }
        var buf = new T[array.Length];
        var bufN = 0;
        for (var i = 0; i < array.Length; i++) {
            if (pred(array[i])) {
                buf[bufN++] = act(array[i]);
            }
        }
        Array.Resize(ref buf, bufN);
        return buf;
    }

    /// <summary>
    /// Fisher–Yates shuffle. UnityEngine.Random.Range with int arguments excludes its maximum, so
    /// Range(0, i + 1) picks from 0..i, and every permutation is equally likely given uniform
    /// random numbers.
    /// </summary>
    public static void ArrayShuffle<T>(this T[] array) {
        var n = array.Length;
        for(var i = n - 1; i > 0; i--) {
            var index = UnityEngine.Random.Range(0, i + 1);
            Swap(ref array[index], ref array[i]);
        }
    }

    /// <summary>
    /// Shuffles the b - a slots from a through b - 1, so b is exclusive; elements outside that
    /// range stay put.
    /// </summary>
    public static void ArrayShuffle<T>(T[] array, int a, int b) {
        var n = b - a;
        for(var i = n - 1; i > 0; i--) {
            var index = UnityEngine.Random.Range(0, i + 1);
            Swap(ref array[a + index], ref array[a + i]);
        }
    }

    /// <summary>
    /// Shifts in place without wrapping, and vacated slots keep their old values. A positive shift
    /// moves contents toward the start: [1,2,3,4] with 1 gives [2,3,4,4]. A negative shift moves
    /// them toward the end: -1 gives [1,1,2,3]. The backward loop for negative shifts reads each
    /// source before it is overwritten.
    /// </summary>
    public static void ArrayShift<T>(T[] array, int shift) {
        if(shift > 0) {
            for(var i = 0; i < array.Length - shift; i++) {
                array[i] = array[i + shift];
            }
        } else if(shift < 0) {
            shift = -shift;
            for(var i = array.Length - 1; i >= shift; i--) {
                array[i] = array[i - shift];
            }
        }
    }

    /// <summary>
    /// Replaces every matching slot, not only the first, and reports whether any changed.
    /// </summary>
    public static bool ArrayReplaceIf<T>(T[] array, Predicate<T> pred, T newE) {
        var ret = false;
        for(var i = 0; i < array.Length; i++) {
            if(pred(array[i])) {
                array[i] = newE;
                ret = true;
            }
        }
        return ret;
    }

    /// <summary>
    /// Only grows, never shrinks; new slots hold default(T). Returns true when the array was
    /// created or resized.
    /// </summary>
    public static bool ArrayGrow<T>(ref T[] array, int sz) {
        if(array == null) {
            array = new T[sz];
            return true;
        }
        if(array.Length < sz) {
            Array.Resize(ref array, sz);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only a strictly smaller value replaces ret, so among equal minima the first index wins. Null
    /// or empty input returns -1.
    /// </summary>
    public static int ArrayMinIndex<T>(T[] array, Comparison<T> comp) {
        if(array == null || array.Length == 0) {
            return -1;
        }

        var ret = 0;
        for(var i = 1; i < array.Length; i++) {
            if(comp(array[i], array[ret]) < 0) {
                ret = i;
            }
        }
        return ret;
    }

    /// <summary>
    /// Same rule as the array overload: the first index of the minimum, or -1.
    /// </summary>
    public static int ArrayMinIndex<T>(List<T> array, Comparison<T> comp) {
        if(array == null || array.Count == 0) {
            return -1;
        }

        var ret = 0;
        for(var i = 1; i < array.Count; i++) {
            if(comp(array[i], array[ret]) < 0) {
                ret = i;
            }
        }
        return ret;
    }

    /* Для сравнения используются делегаты из массива. В случае перевешивания сравниваемый элемент начинает делегат сравнения сначала. 
    Это нужно например для задания раномерности следования элементов - например координат x, z на близком расстоянии (в паре ортогональных элементов)*/
    public static int ArrayMinIndex<T>(T[] array, Comparison<T>[] comps) {
        // Lexicographic minimum: the comparers are tried in order, the first nonzero result
        // decides, and a full tie keeps the earlier index. Comparing by x then z over (1,5),
        // (1,2), (0,9): (1,2) ties on x and wins on z, then (0,9) wins on x, so the result is 2.
        if(array == null || array.Length == 0 || comps == null || comps.Length == 0) {
            return -1;
        }

        var ret = 0;
        for(var i = 1; i < array.Length; i++) {
            for(var j = 0; j < comps.Length; j++) {
                var comp = comps[j](array[i], array[ret]);
                if(comp == 0) {
                    continue;
                }
                if(comp < 0) {
                    ret = i;
                }
                break;
            }
        }
        return ret;
    }

    // min indexes of min value for criteria
    public static int[] ArrayMinIndexes<T>(T[] array, Comparison<T> comp) {
        // Two passes: the first finds one minimum index, the second collects every index that
        // compares equal to it, so [3,1,2,1] gives [1,3].
        var result = new int[0];
        if(array == null || array.Length == 0) {
            return result;
        }

        var index = 0;
        for(var i = 1; i < array.Length; i++) {
            if(comp(array[i], array[index]) < 0) {
                index = i;
            }
        }

        for(var i = 0; i < array.Length; ++i) {
            if(comp(array[i], array[index]) == 0) {
                ArrayAppend(ref result, i);
            }
        }

        return result;
    }

    /// <summary>
    /// The minimum is taken lexicographically, and an index is kept only if every comparer reports
    /// a tie with that minimum.
    /// </summary>
    public static int[] ArrayMinIndexes<T>(T[] array, Comparison<T>[] comps) {
        var result = new int[0];
        if(array == null || array.Length == 0) {
            return result;
        }

        var index = ArrayMinIndex(array, comps);

        for(var i = 0; i < array.Length; ++i) {
            var bres = true;
            for(var j = 0; j < comps.Length; ++j) {
                if(comps[j](array[i], array[index]) != 0) {
                    bres = false;
                    break;
                }
            }
            if(bres) {
                ArrayAppend(ref result, i);
            }
        }

        return result;
    }

    /// <summary>
    /// Null or empty input, or a missing comp, returns null rather than an empty array. Otherwise
    /// it returns the ascending indexes of the matches, trimmed to their count.
    /// </summary>
    public static int[] ArrayFindAllIndexes<T>(this T[] array, Func<T, bool> comp) {
        int[] indexes = null;
        if (array == null || array.Length == 0 || comp == null) {
            return indexes;
        }
        indexes = new int[array.Length];
        int j = 0;
        for (int i = 0; i < array.Length; i++) {
            if (!comp(array[i])) {
                continue;
            }
            indexes[j] = i;
            j++;
        }
        if (j != indexes.Length) {
            Array.Resize(ref indexes, j);
        }
        return indexes;
    }

    /// <summary>
    /// Equality is decided by elem.CompareTo, so the element type's ordering defines a match, and a
    /// null elem throws.
    /// </summary>
    public static int ArrayGetIndexOf<T>(T[] array, T elem) where T : IComparable { // IndexOf can't be used
        if(array == null || array.Length == 0) {
            return -1;
        }
        for(var i = 0; i < array.Length; i++) {
            if(elem.CompareTo(array[i]) == 0) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Brute force over every ordered pair, with O(n²) calls to len, keeping the pair with the
    /// strictly greatest result; i0 is the index of len's first argument. The running best starts
    /// at default(S), so only results above it (above 0 for numbers) count, and if none qualify
    /// both indexes stay 0.
    /// </summary>
    public static void ArrayDiameterIndexes<T, S>(T[] array, out int i0, out int i1, ActionR<S, T, T> len) where S : IComparable {
        i0 = i1 = 0;
        S l = default(S);
        if(array == null || array.Length == 0 || len == null) {
            return;
        }
        for(var i = 0; i < array.Length; i++) {
            for(var j = 0; j < array.Length; j++) {
                var l1 = len(array[j], array[i]);
                if(l1.CompareTo(l) > 0) {
                    i0 = j;
                    i1 = i;
                    l = l1;
                }
            }
        }
    }

    // return 0 if same by day
    public static int CompareDateTimeOffset(DateTimeOffset a, DateTimeOffset b) {
        // The fields are read from each value's own clock time, so two instants with different
        // offsets are compared by their local dates. The sign shows order, and the size is the
        // first differing field's difference: March against January of the same year gives 2.
        if (a.Year != b.Year) {
            return a.Year - b.Year;
        }
        if (a.Month != b.Month) {
            return a.Month - b.Month;
        }
        if (a.Day != b.Day) {
            return a.Day - b.Day;
        }
        return 0;
    }

    /// <summary>
    /// Same field-by-field order down to seconds; milliseconds are ignored, so values within the
    /// same second compare equal.
    /// </summary>
    public static int CompareTimeOffset(DateTimeOffset a, DateTimeOffset b) {
        if (a.Year != b.Year) {
            return a.Year - b.Year;
        }
        if (a.Month != b.Month) {
            return a.Month - b.Month;
        }
        if (a.Day != b.Day) {
            return a.Day - b.Day;
        }
        if (a.Hour != b.Hour) {
            return a.Hour - b.Hour;
        }
        if (a.Minute != b.Minute) {
            return a.Minute - b.Minute;
        }
        if (a.Second != b.Second) {
            return a.Second - b.Second;
        }
        return 0;
    }

    #endregion
    #region Unity3D helpers

    public static Vector2 GetScreenSize() {
        return new Vector2(Screen.width, Screen.height);
    }

    /// <summary>
    /// Half the screen size in pixels; an odd width keeps its .5.
    /// </summary>
    public static Vector2 GetScreenCenter() {
        return GetScreenSize() / 2;
    }

    /// <summary>
    /// Depth-first search that checks xform itself before its children and matches names without
    /// regard to case; it returns the first hit or null. A null xform throws.
    /// </summary>
    public static Transform FindTransform(string name, Transform xform) {
        if (xform.name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) {
            return xform;
        }
        for (int i = 0; i < xform.childCount; i++) {
            var v = FindTransform(name, xform.GetChild(i));
            if (v != null) {
                return v;
            }
        }
        return null;
    }

    public static GameObject FindGameObject(string name, Transform xform) {
        var x = FindTransform(name, xform);
        // Unity's bool conversion of an Object is false for destroyed objects too, so a destroyed
        // match yields null.
        return x ? x.gameObject : null;
    }

    public delegate bool FindAction(GameObject obj);
    /// <summary>
    /// The lookup goes through FindGameObject(string), which uses GameObject.Find and so sees only
    /// active objects.
    /// </summary>
    public static T FindGameObjectComponent<T>(string name) where T : Component {
        var gameObject = FindGameObject(name);
        return gameObject != null ? gameObject.GetComponent<T>() : null;
    }

    public static void SetActiveChildrenRecursively(MonoBehaviour obj, bool act) {
        SetActiveChildrenRecursively(obj.gameObject, act);
    }

    /// <summary>
    /// Only the children are changed; obj keeps its own active state, and each child's subtree is
    /// handled by Util.SetActiveRecursivelySafe.
    /// </summary>
    public static void SetActiveChildrenRecursively(GameObject obj, bool act) {
        for(var i = 0; i < obj.transform.childCount; i++) {
            var child = obj.transform.GetChild(i);
            Util.SetActiveRecursivelySafe(child.gameObject, act);
        }
    }

    public delegate void ForeachAction(GameObject obj);
    /// <summary>
    /// Direct children only; grandchildren are not visited.
    /// </summary>
    public static void ForeachChildren(GameObject obj, ForeachAction action) {
        for(int i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            action(child);
        }
    }

    // action примет каждый полученный объект первым
    public static void ForeachRecursively(GameObject obj, ForeachAction action) {
        // Pre-order: each object is passed to action before its children.
        action(obj);

        for(var i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            ForeachRecursively(child, action);
        }
    }

    // в action не попадет родительский объект
    public static void ForeachChildrenRecursively(GameObject obj, ForeachAction action) {
        // Pre-order over descendants only; obj itself is not passed to action.
        for(int i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            action(child);
            ForeachChildrenRecursively(child, action);
        }
    }

    /// <summary>
    /// Direct children only; stops at the first child for which action returns true.
    /// </summary>
    public static bool FindChildren(GameObject obj, FindAction action) {
        for(int i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            if(action(child)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Depth-first, including obj, and stops at the first true anywhere in the tree.
    /// </summary>
    public static bool FindRecursively(GameObject obj, FindAction action) {
        if(action(obj)) {
            return true;
        }

        for(int i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            if(FindRecursively(child, action)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Like FindRecursively but without obj: each child is tested before its own subtree.
    /// </summary>
    public static bool FindChildrenRecursively(GameObject obj, FindAction action) {
        for(int i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            if(action(child)) {
                return true;
            }
            if(FindChildrenRecursively(child, action)) {
                return true;
            }
        }
        return false;
    }

    public static void Swap<T>(ref T a, ref T b) {
        var temp = a;
        a = b;
        b = temp;
    }

    public static void ArraySwap<T>(T[] arr, int i, int j) {
        var temp = arr[i];
        arr[i] = arr[j];
        arr[j] = temp;
    }

    // разрешает рекурсию в аргументе action  // action returns true to resume
    public delegate bool EnumerateAction(GameObject obj);
    /// <summary>
    /// Pruning walk: when action returns false, that object's subtree is skipped but its siblings
    /// are still visited, so the whole walk cannot be stopped from inside action.
    /// </summary>
    public static void Enumerate(GameObject obj, EnumerateAction action) {
        if(!action(obj)) {
            return;
        }
        for(int i = 0; i < obj.transform.childCount; ++i) {
            var child = obj.transform.GetChild(i).gameObject;
            Enumerate(child, action);
        }
    }

    /// <summary>
    /// The prefab is loaded through the IgResources singleton; a null load returns null before
    /// anything is instantiated. The clone is renamed, because Unity appends "(Clone)" to instance
    /// names.
    /// </summary>
    public static GameObject InstantiatePrefab(string prefab, string name) {
        var obj = IgSingletonClassic<IgResources>.i.Load(prefab);
        if(obj == null) {
            return null;
        }
        var instance = (GameObject)UnityEngine.Object.Instantiate(obj);
        instance.name = name;
        return instance;
    }

    public static GameObject InstantiatePrefabAtPosition(string prefab, string name, Vector3 position, Quaternion rotation) {
        var obj = IgSingletonClassic<IgResources>.i.Load(prefab);
        if(obj == null) {
            return null;
        }
        var instance = (GameObject)UnityEngine.Object.Instantiate(obj, position, rotation);
        instance.name = name;
        return instance;
    }

    /// <summary>
    /// The parent is set through Radical.SetParent, and by default the local position and rotation
    /// are zeroed; local scale is left alone. With no parent, or a failed load, the result is
    /// returned unparented.
    /// </summary>
    public static GameObject InstantiatePrefab(string prefab, string name, GameObject parent, bool resetLocal = true) {
        var ret = InstantiatePrefab(prefab, name);
        if(parent && ret) {
            Radical.SetParent(ret, parent);
            if(resetLocal) {
                ret.transform.localPosition = Vector3.zero;
                ret.transform.localEulerAngles = Vector3.zero;
            }
        }
        return ret;
    }
    #endregion

    #region Regex Helpers

    /// <summary>
    /// Turns a wildcard pattern into a Regex: dots are escaped, * becomes .* and ? matches exactly
    /// one character, so "*.txt" becomes ".*\.txt". The regex is not anchored, so IsMatch also
    /// accepts matches inside longer text. Returns null when the pattern holds no wildcard.
    /// </summary>
    public static Regex MakeWildcard(string pattern, bool caseSensitive) {
        if(pattern.Contains("*") || pattern.Contains("?")) {
            var flags = RegexOptions.Compiled;
            if(!caseSensitive) {
                flags |= RegexOptions.IgnoreCase;
            }
            return new Regex(pattern.Replace(".", @"\.").Replace("*", ".*").Replace("?", "(.{1,1})"), flags);
        }
        return null;
    }

    #endregion

    #region Particle Effect

    public static GameObject PlayParticleEffect(MonoBehaviour owner, string prefab, string name, Vector3 position, Vector3 direction) {
        return PlayParticleEffect(owner, prefab, name, position, direction, null);
    }

    public static GameObject PlayParticleEffect(MonoBehaviour owner, string prefab, string name, Vector3 position, Vector3 direction, Vector3? setGround) {
        return PlayParticleEffect(owner, prefab, name, position, direction, setGround, false);
    }

    /// <summary>
    /// Spawns the prefab and turns it to face direction; with keepOffset, position is added to the
    /// prefab's own spawn position instead of replacing it. When setGround is given, a child named
    /// "Ground" is moved to that point and its rotation is reset. Cleanup goes to the effect
    /// component when one exists and owner is an IgUnit; otherwise a coroutine on owner waits for
    /// the particles and destroys the object.
    /// </summary>
    public static GameObject PlayParticleEffect(MonoBehaviour owner, string prefab, string name, Vector3 position, Vector3 direction, Vector3? setGround, bool keepOffset) {
        var particleEffect = InstantiatePrefab(prefab, name);
        particleEffect.transform.forward = direction;
        if(keepOffset) {
            particleEffect.transform.position += position;
        } else {
            particleEffect.transform.position = position;
        }

        if(setGround != null) {
            var ground = particleEffect.FindChild("Ground");
            if(ground != null) {
                ground.transform.position = setGround.Value;
                ground.transform.eulerAngles = Vector3.zero;
            }
        }

        // Both component types are handled through their shared IgSkillFx type, and the
        // self-destructable one wins when both are present.
        IgSkillFx comp = particleEffect.GetComponent<IgSkillFxSelfDestructable>();
        if(comp == null) {
            comp = particleEffect.GetComponent<IgTimeoutAutoDestroy>();
        }

        if(comp == null || (owner as IgUnit) == null) {
            owner.StartCoroutine(IgUtils.DestroyWhenParticlesEnds(particleEffect, false));
        } else {
            comp.OnActivate(owner as IgUnit);
        }
        return particleEffect;
    }

    // уничтожить графический объект, если на нем не работают никакие эффекты, анимации, звуки и т.д.
    public static IEnumerator DestroyWhenParticlesEnds(GameObject go, bool stopEmit) {
        // Particle systems are collected with Enumerate, whose lambda returns false on an object
        // that has one, so the children of that object are not searched.
        var particles = new ParticleSystem[0];
        var hasLoop = false;
        Enumerate(go, (GameObject e) => {
            var x = e.GetComponent<ParticleSystem>();
            if(x != null) {
                ArrayAppend(ref particles, x);
                // With stopEmit, each system and its children are stopped at once; otherwise a
                // looping system marks the effect as endless.
                if(stopEmit) {
                    x.Stop(true);
                } else if(x.loop) {
                    hasLoop = true;
                }
                return false;
            }
            return true;
        });

        // With no particles, or any looping system, the coroutine ends without destroying go,
        // because a looping effect never stops by itself.
        if(particles.Length == 0 || hasLoop) {
            yield break;
        }

        // Polls once per second, so destruction can come up to a second after the last particle
        // dies.
        while(Array.Exists(particles, e => e != null && e.IsAlive())) {
            yield return new WaitForSeconds(1f);
        }

        UnityEngine.Object.Destroy(go);
    }

    public static IEnumerator DestroyWhenParticlesAndAnimationsEnds(GameObject go, bool stopEmit, bool toPool) {
        // Unlike DestroyWhenParticlesEnds, this visits every descendant and also waits for
        // Animation components; with stopEmit, the animations are stopped at once as well. With
        // nothing found, the wait loop exits at once and go is removed right away.
        var particles = new ParticleSystem[0];
        var animations = new Animation[0];
        var hasLoop = false;
        ForeachRecursively(go, (GameObject e) => {
            var x = e.GetComponent<ParticleSystem>();
            if(x != null) {
                ArrayAppend(ref particles, x);
                if(stopEmit) {
                    x.Stop(true);
                } else if(x.loop) {
                    hasLoop = true;
                }
            }
            var y = e.GetComponent<Animation>();
            if(y != null) {
                if(stopEmit) {
                    y.Stop();
                }
                ArrayAppend(ref animations, y);
            }
        });

        if(hasLoop) {
            yield break;
        }

        // The go != null test ends the wait if the object was destroyed elsewhere in the meantime.
        while(go != null && (Array.Exists(particles, e => e != null && e.IsAlive()) || Array.Exists(animations, e => e != null && e.isPlaying))) {
            yield return new WaitForSeconds(1f);
        }

        // With toPool, the object is handed back to the IgPreload pool for reuse instead of being
        // destroyed.
        if(go) {
            if(!toPool) {
                UnityEngine.Object.Destroy(go);
            } else {
                IgSingletonClassic<IgPreload>.i.ReturnPrefabToPool(go);
            }
        }
    }

    /// <summary>
    /// The coroutine runs on owner, so if owner is disabled or destroyed first, the effect is never
    /// removed.
    /// </summary>
    public static void PlayGeometricEffect(MonoBehaviour owner, string prefab, string name, Vector3 position, Vector3 direction, float lifetime) {
        owner.StartCoroutine(PlayGeometricEffectImpl(prefab, name, position, direction, lifetime));
    }

    private static IEnumerator PlayGeometricEffectImpl(string prefab, string name, Vector3 position, Vector3 direction, float lifetime) {
        var rotation = new Quaternion();
        rotation.SetLookRotation(direction);
        var go = IgUtils.InstantiatePrefabAtPosition(prefab, name, position, rotation);
        // Lifetime is measured in IgApp.i.gameTime and polled every 0.1 s of scaled time
        // (WaitForSeconds), so removal can lag the deadline by about one poll.
        var dieTime = IgApp.i.gameTime + lifetime;
        while(IgApp.i.gameTime < dieTime) {
            yield return new WaitForSeconds(0.1f);
        }
        UnityEngine.Object.Destroy(go);
    }
    #endregion

    #region Parsing tools
    /// <summary>
    /// Anything but null, empty, "0", "false" or "off" (the words in any case) counts as true, so
    /// "no" or "1" both give true.
    /// </summary>
    public static bool ParseBool(string s) {
        return !string.IsNullOrEmpty(s) && s != "0" && !s.ToLower().Equals("false") && !s.ToLower().Equals("off");
    }

    public static float ParseFloat(string s) {
        float val = 0;
        // Commas become dots before parsing with the invariant culture, so "1,5" gives 1.5. Input
        // that fails to parse yields 0, and a null string throws on Replace.
        float.TryParse(s.Replace(",", "."), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val);
        return val;
    }

    public static int ParseInt(string s) {
        var val = 0;
        // Parses with the current culture; null or invalid input leaves val at 0.
        int.TryParse(s, out val);
        return val;
    }

    public static string ParseString(string s) {
        return string.IsNullOrEmpty(s) ? string.Empty : s;
    }

    #endregion

    #region Logic Helper
    public static IgUnit FindUnit(string name) {
        // Linear search of IgUnit.units by GameObject name; returns the first match or null.
        return Array.Find(IgUnit.units, e => e.gameObject.name == name);
    }

    /// <summary>
    /// Names with no unit are skipped, so the result can be shorter than names and its positions
    /// need not match theirs.
    /// </summary>
    public static IgUnit[] FindUnits(string[] names) {
        var res = new IgUnit[0];
        foreach(var name in names) {
            var unit = IgUtils.FindUnit(name);
            if(unit != null) {
                IgUtils.ArrayAppend(ref res, unit);
            }
        }
        return res;
    }

    public static GameObject FindGameObject(string name, bool complain) {
        // GameObject.Find searches only active objects, by name or by hierarchy path.
        return GameObject.Find(name);
    }

    public static GameObject FindGameObject(string name) {
        return FindGameObject(name, true);
    }

    public static void SetRenderableRecursively(GameObject go, bool enabled) {
        // Turns the Renderer of obj and of every descendant on or off; objects without a renderer
        // are skipped.
        ForeachRecursively(go, x => {
            if(x.renderer) {
                x.renderer.enabled = enabled;
            }
        });
    }

    public static void SetRenderableFalseRecursively(GameObject go) {
        ForeachRecursively(go, x => {
            if(x.renderer) {
                x.renderer.enabled = false;
            }
        });
    }

    public static Vector3 Middle(params object[] objs) {
        return MiddleArray(objs);
    }

    /// <summary>
    /// Averages the positions of mixed items. A Vector2 is lifted by Unity's implicit conversion to
    /// (x, y, 0), unlike To3D, which puts y into z. Nulls are skipped and not counted, and an
    /// unsupported type throws. For example, (0,0,0) and (2,0,4) give (1,0,2).
    /// </summary>
    public static Vector3 MiddleArray(object[] objs) {
        var pos = Vector3.zero;
        var n = 0;
        foreach(var obj in objs) {
            if(obj == null) {
                continue;
            }

            Vector3 p;
            if(obj is Vector3) {
                p = (Vector3)obj;
            } else if(obj is Vector2) {
                p = (Vector2)obj;
            } else if(obj is GameObject) {
                p = ((GameObject)obj).transform.position;
            } else if(obj is Component) {
                p = ((Component)obj).transform.position;
            } else {
                throw new System.ArgumentException("unsupported type '" + obj.GetType() + "'");
            }

            pos += p;
            ++n;
        }
        // With 0 or 1 counted items the sum is already the answer, which makes Vector3.zero the
        // result for no items.
        if(n > 1) {
            pos *= (1f / n);
        }
        return pos;
    }

    public static void SetEndOfAnimation(GameObject obj) {
        // Jumps every state to its end time without starting playback.
        foreach(AnimationState state in obj.animation ) {
            state.time = state.length;
        }
    }

    /// <summary>
    /// The named state is moved to its end and played, so the object snaps to the last frame; a
    /// missing state leaves the object as it was.
    /// </summary>
    public static void SetEndOfAnimation(GameObject obj, string animName) {
        if(obj != null && obj.animation != null) {
            var state = obj.animation[animName];
            if(state) {
                state.time = state.length;
                obj.animation.Play(state.name);
            }
        }
    }

    /// <summary>
    /// Because of the Conditional attribute, call sites built without the ENABLE_ASSERT symbol drop
    /// the call together with its argument expressions.
    /// </summary>
    [System.Diagnostics.Conditional("ENABLE_ASSERT")]
    public static void Assert(bool condition) {
    }

    [System.Diagnostics.Conditional("ENABLE_ASSERT")]
    public static void Assert(bool condition, string message) {
    }

    #endregion

    #region Unity-optimized functions

    /// <summary>
    /// Unity's == treats destroyed objects as null, so repeat calls are harmless. Destroy is
    /// deferred to the end of the frame, and the caller's reference is cleared at once.
    /// </summary>
    public static void SafeDestroy<T>(ref T obj) where T : UnityEngine.Object {
        if(obj == null)
            return;
        GameObject.Destroy(obj);
        obj = null;
    }

    /// <summary>
    /// Same as SafeDestroy, but the object is destroyed immediately instead of at the end of the
    /// frame.
    /// </summary>
    public static void SafeDestroyImmediate<T>(ref T obj) where T : UnityEngine.Object {
        if(obj == null)
            return;
        GameObject.DestroyImmediate(obj);
        obj = null;
    }

    public static float RealTimeStep() {
        // Recovers unscaled frame time: a deltaTime of 0.01 at timeScale 0.5 gives 0.02. At
        // timeScale 0 it returns 0 instead of dividing by zero.
        return Time.timeScale > 0 ? Time.deltaTime / Time.timeScale : 0;
    }
    #endregion

    /// <summary>
    /// Average bits per pixel, used for the memory estimates below; compressed formats report their
    /// average rate. Formats not listed, and the ATF ones, return 0, so their size estimates come
    /// out as 0.
    /// </summary>
    public static int GetBitsPerPixel(TextureFormat format) {
        switch (format) {
            case TextureFormat.Alpha8: //	 Alpha-only texture format, 8 bit integer.
                return 8;
            case TextureFormat.ARGB4444: //	 A 16 bits/pixel texture format. Texture stores color with an alpha channel.
                return 16;
            case TextureFormat.RGB24:	// A color texture format.
                return 24;
            case TextureFormat.RGBA32:	//Color with alpha texture format, 8 bit per channel.
                return 32;
            case TextureFormat.ARGB32:  //Color with alpha texture format, 8 bit per channel.
                return 32;
            case TextureFormat.RGB565:	//	 A 16 bit color texture format.
                return 16;
            case TextureFormat.DXT1:	// Compressed color texture format.
                return 4;
            case TextureFormat.DXT5:	// Compressed color with alpha channel texture format.
                return 8;
                    
            case TextureFormat.PVRTC_RGB2:	//	 PowerVR (iOS) 2 bits/pixel compressed color texture format.
            case TextureFormat.PVRTC_RGBA2:	//	 PowerVR (iOS) 2 bits/pixel compressed with alpha channel texture format.
                return 2;

            case TextureFormat.PVRTC_RGB4:	//	 PowerVR (iOS) 4 bits/pixel compressed color texture format.
            case TextureFormat.PVRTC_RGBA4:	//	 PowerVR (iOS) 4 bits/pixel compressed with alpha channel texture format.
            case TextureFormat.ETC_RGB4:	//		ETC (GLES2.0) 4 bits/pixel compressed RGB texture format.
            case TextureFormat.ATC_RGB4:	// Compressed color texture format (Android).
                return 4;

            case TextureFormat.ATC_RGBA8:	//		Compressed color with alpha channel texture format (Android).
                return 8;

            case TextureFormat.BGRA32:	// Color with alpha texture format, 8 bit per channel.
                return 32;

            case TextureFormat.ATF_RGB_DXT1:	//		Adobe ATF RGB Texture Format (using DXT1 algorithm)
            case TextureFormat.ATF_RGBA_JPG:	//		Adobe ATF RGBA Texture Format (using JPG + DXT5 algorithms)
            case TextureFormat.ATF_RGB_JPG:	//		Adobe ATF RGB Texture Format (using JPG algorithm)
                return 0;

            default:
                return 0;
        }
    }

    /// <summary>
    /// Color bits only; CalculateTextureSizeBytes adds the depth buffer separately.
    /// </summary>
    public static int GetBitsPerPixel(RenderTextureFormat format) {
        switch (format) {
            case RenderTextureFormat.RGB565:
            case RenderTextureFormat.ARGB4444:
            case RenderTextureFormat.ARGB1555:
                return 16;
            case RenderTextureFormat.ARGB32:
                return 32;
            default:
                return 0;
        }
    }

    /// <summary>
    /// A Texture2D sums every mip level, halving width and height with integer division: a 256×256
    /// RGBA32 texture with 3 mips gives 262144 + 65536 + 16384 = 344064 bytes. A RenderTexture adds
    /// its depth bits to one level, a Cubemap counts six faces of the base level only, and other
    /// textures give 0.
    /// </summary>
    public static int CalculateTextureSizeBytes(Texture tTexture) {
        int tWidth = tTexture.width;
        int tHeight = tTexture.height;

        if(tTexture is Texture2D) {
            var tTexture2D = tTexture as Texture2D;
            int bitsPerPixel = GetBitsPerPixel(tTexture2D.format);
            int mipMapCount = tTexture2D.mipmapCount;
            int mipLevel = 1;
            int tSize = 0;
            while(mipLevel <= mipMapCount) {
                // Integer arithmetic drops fractions, so small mips of low-bit formats can count
                // as 0 bytes: a 1×1 DXT1 level gives 4 / 8 = 0.
                tSize += tWidth * tHeight * bitsPerPixel / 8;
                tWidth /= 2;
                tHeight /= 2;
                mipLevel++;
            }
            return tSize;
        }
        if(tTexture is RenderTexture) {
            var renderTexture = tTexture as RenderTexture;
            int bitsPerPixel = GetBitsPerPixel(renderTexture.format);
            bitsPerPixel += renderTexture.depth;
            return tWidth * tHeight * bitsPerPixel / 8;
        }
        if(tTexture is Cubemap) {
            var cubemap = tTexture as Cubemap;
            int bitsPerPixel = GetBitsPerPixel(cubemap.format);
            return tWidth * tHeight * 6 * bitsPerPixel / 8;
        }
        return 0;
    }

    /// <summary>
    /// Returns the length of the array from Enum.GetValues for T.
    /// </summary>
    public static int EnumValuesCount<T>() {
        return Enum.GetValues(typeof(T)).Length;
    }

    public static void LogDebug(string str) {
    }

    public static void SystemMessageBoxOK(string title, string message) {
        AndroidTools.MessageBox(title, message);
    }

    /// <summary>
    /// The image, when given, is passed as a lowercase file name without folder or extension:
    /// "Icons/Star.PNG" becomes "star". A coroutine on obj then waits for the press.
    /// </summary>
    public static void SystemMessageButtons3(string title, string message, string image, MonoBehaviour obj, string button1, Action pressedButton1, string button2, Action pressedButton2, string button3, Action pressedButton3) {
        AndroidTools.ShowDialogButtons3(title, message, button1, button2, button3,
            image != null ? (Path.GetFileNameWithoutExtension(image)).ToLower() : null);

        obj.StartCoroutine(WaitSystemMessageButtons3(pressedButton1, pressedButton2, pressedButton3));
    }

    /// <summary>
    /// Polls once per frame until AndroidTools reports a button number of 0 or more. 1 and 2 map to
    /// the first and second callbacks and 0 to the third; any other number ends the wait with no
    /// callback. It runs until a press comes or obj stops its coroutines.
    /// </summary>
    private static IEnumerator WaitSystemMessageButtons3(Action pressedButton1, Action pressedButton2, Action pressedButton3) {
        while(true) {
            int pressed = AndroidTools.GetLastPressedSystemMessageButton();
            if(pressed >= 0) {
                switch(pressed) {
                    case 1:
                        if(pressedButton1 != null) {
                            pressedButton1();
                        }
                        break;
                    case 2:
                        if(pressedButton2 != null) {
                            pressedButton2();
                        }
                        break;
                    case 0:
                        if(pressedButton3 != null) {
                            pressedButton3();
                        }
                        break;
                }
                yield break;
            }
            yield return null;
        }
    }

    public static void SystemMessageBoxYesNo(string title, string message, string yes, string no, Action onYes, Action onNo, MonoBehaviour obj) {
        AndroidTools.MessageBoxYesNo(title, message, yes, no, onYes, onNo, obj);
	}

#region Facebook

    /// <summary>
    /// Builds the page address from id and opens it in the system browser.
    /// </summary>
    public static void FacebookApplicationLink(string id)
    {
        Application.OpenURL("https://www.facebook.com/"+id);
    }

#endregion

#region Browser

    /// <summary>
    /// On Android this reads a static string field of a Java plugin class through JNI and returns
    /// an empty string if the thread cannot attach or any exception is raised. Other platforms
    /// return the clipboard text instead.
    /// </summary>
    public static string lastOpenURL
    {
        get
        {
            if(Application.platform == RuntimePlatform.Android)
            {
                try
                {
                    // JNI reports success as 0, so any other value means the thread could not
                    // attach.
                    if(AndroidJNI.AttachCurrentThread() != 0) return string.Empty;

                    var pluginClass = AndroidJNI.FindClass("ru/dalvivio/UnityPluginBrowserRequest");
                    var pasteboardFieldID = AndroidJNI.GetStaticFieldID(pluginClass,
                        "lastBrowserURI", "Ljava/lang/String;");
                    var pasteboardString = AndroidJNI.GetStaticStringField(pluginClass, pasteboardFieldID);
                    // Clears any pending Java exception so it does not surface in later JNI calls.
                    AndroidJNI.ExceptionClear();

                    return pasteboardString;
                }
                catch
                {
                    return string.Empty;
                }
            }
            else
            {
                return IgUtils.pasteboardString;
            }
        }
    }
#endregion
#region Clipboard

    /// <summary>
    /// Reads Unity's non-public static GUIUtility.systemCopyBuffer by reflection. On the iPhone
    /// player the empty branch falls through to the empty string, and a missing property or failed
    /// call also gives the empty string.
    /// </summary>
    public static string pasteboardString
    {
        get
        {
            if(Application.platform == RuntimePlatform.IPhonePlayer)
            {

            }
            else
            try
            {
                PropertyInfo systemCopyBufferPI = typeof(GUIUtility).GetProperty("systemCopyBuffer",
                                                                                 BindingFlags.Static |
                                                                                 BindingFlags.NonPublic);
                if(systemCopyBufferPI != null)
                    return (string)systemCopyBufferPI.GetValue(null, null);
            }
            catch {}
            return string.Empty;
        }
        // The setter writes the same reflected property; on the iPhone player, or when reflection
        // fails, nothing happens and no error is reported.
        set
        {
            if(Application.platform == RuntimePlatform.IPhonePlayer)
            {

            }
            else
            try
            {
                PropertyInfo systemCopyBufferPI = typeof(GUIUtility).GetProperty("systemCopyBuffer",
                                                                                 BindingFlags.Static |
                                                                                 BindingFlags.NonPublic);
                if(systemCopyBufferPI != null)
                    systemCopyBufferPI.SetValue(null, value, null);
            }
            catch {}
        }
    }

#endregion

    // Color from HSV, where h,s,v stands for hue, saturation, value.
    public static Color HSVtoRGBA(float h, float s, float v, float a) {
        // Zero saturation is a grey of brightness v, whatever the hue.
        if(s == 0)
            return new Color(v, v, v, a);

        // h in [0,1) is split into six sectors: i selects the sector and f is the position inside
        // it. p, q and t are the low, falling and rising channel levels. For h = 0.5, s = 1, v =
        // 1: x = 3, i = 3, f = 0, so p = 0 and q = 1, and sector 3 gives (0,1,1), cyan.
        var x = h * 6.0f;

        var i = (int)x;
        var f = x - i;

        var p = v * (1f - s);
        var q = v * (1f - s * f);
        var t = v * (1f - s * (1f - f));

        var color = new Color(0f, 0f, 0f, a);

        switch(i) {
            case 0:
                color.r = v;
                color.g = t;
                color.b = p;
                break;
            case 1:
                color.r = q;
                color.g = v;
                color.b = p;
                break;
            case 2:
                color.r = p;
                color.g = v;
                color.b = t;
                break;
            case 3:
                color.r = p;
                color.g = q;
                color.b = v;
                break;
            case 4:
                color.r = t;
                color.g = p;
                color.b = v;
                break;
            // Covers sector 5 and any i outside 0–4.
            default:
                color.r = v;
                color.g = p;
                color.b = q;
                break;
        }
        return color;
    }

    #region Bit Helpers

    /// <summary>
    /// Bit id lives in word id &gt;&gt; 5 at position id % 32, so id 37 is word 1, bit 5. Negative
    /// ids, a null set, or words past the end read as unset. The int cast keeps the bit pattern, so
    /// bit 31 is tested through int 1 &lt;&lt; 31.
    /// </summary>
    public static bool GetBitSet(uint[] set, int id) {
        if(id < 0) {
            return false;
        }
        if(set == null) {
            return false;
        }
        var u = id >> 5;
        if(u >= set.Length) {
            return false;
        }
        return ((((int)set[u]) & (1 << (id % 32))) != 0);
    }

    /// <summary>
    /// Grows the set to cover the word, with new words at zero, then sets the bit; id &amp; 31
    /// equals id % 32 for the non-negative ids allowed here. Setting id 70 on an empty set gives
    /// length 3, with word 2 bit 6 set.
    /// </summary>
    public static void SetBitSet(ref uint[] set, int id) {
        if(id < 0) {
            return;
        }
        if(set == null) {
            set = new uint[0];
        }
        var u = id >> 5;
        if(u >= set.Length) {
            var n = set.Length;
            Array.Resize(ref set, u + 1);
            for(var i = n; i < set.Length; i++) {
                set[i] = 0;
            }
        }
        set[u] |= (1u << (id & (32 - 1)));
    }

    #endregion

    #region Unique ID

    // uuid
    public static string MakeUUID() {
        // A random GUID in its default format: 32 hex digits split by hyphens.
        return System.Guid.NewGuid().ToString();
    }

    #endregion

    #region Keychain
    // Простейший Key-value storage save-data на PlayerPrefs. Сохранается кэш поумолчанию на устройстве.
    private static readonly string KCHTag = "rtqxfqy";

    /// <summary>
    /// Each query decodes the whole stored dictionary from PlayerPrefs again.
    /// </summary>
    public static bool KeychainCheck(string key) {
        return KeychainData.ContainsKey(key);
    }

    public static string KeychainGet(string key) {
        string val;
        if(KeychainData.TryGetValue(key, out val)) {
            return val;
        }
        return null;
    }

    /// <summary>
    /// Read-modify-write of the whole dictionary, followed by a flush to disk on every set.
    /// </summary>
    public static void KeychainSet(string key, string value) {
        var data = KeychainData;
        data[key] = value;
        KeychainData = data;
    }

    /// <summary>
    /// The store is rewritten only when the key existed.
    /// </summary>
    public static void KeychainRemove(string key) {
        var data = KeychainData;
        if(data.ContainsKey(key)) {
            data.Remove(key);
            KeychainData = data;
        }
    }

    /// <summary>
    /// Getter: the PlayerPrefs string is Base64-decoded and filled into a fresh dictionary by
    /// UnitySerializer. Exceptions are swallowed, so an unreadable value shows up as missing
    /// entries instead of an error. Setter: serializes, encodes, stores and flushes; a failure is
    /// swallowed too, leaving the earlier stored value in place.
    /// </summary>
    private static Dictionary<string, string> KeychainData {
        get {
            var result = new Dictionary<string, string>();
            try {
                if(PlayerPrefs.HasKey(KCHTag)) {
                    var bytes = System.Convert.FromBase64String(PlayerPrefs.GetString(KCHTag));
                    UnitySerializer.DeserializeInto(bytes, result);
                }
            } catch(Exception) { // corrupted value
            }
            return result;
        }
        set {
            try {
                var t = System.Convert.ToBase64String(UnitySerializer.SerializeForDeserializeInto(value));
                PlayerPrefs.SetString(KCHTag, t);
                PlayerPrefsSave();
            } catch(Exception) {
            }
        }
    }

    // кеширование локального хранилища
    public static void PlayerPrefsSave() {
        // Writes pending PlayerPrefs changes to disk.
        PlayerPrefs.Save();
    }

    #endregion

    #region Mono Tweaks

    public static uint GetMonoHeapSize() {
        // The native long is cast to uint, so heap sizes above 4 GiB wrap around.
        return (uint)mono_gc_get_heap_size();
    }

    // получить размер объекта (iOS only). Граница по размерам на конкретный класс 64KB. Крупные объекты производят фрагментацию памяти при сборке мусора
    public static uint GetMonoObjectSize(object obj) {
        // Pins obj, gets its address from the handle through Mono, and reads the object's size
        // there; the finally block frees the handle even when a native call throws.
        var h = GCHandle.Alloc(obj, GCHandleType.Pinned);
        uint size = 0;
        try {
            var p = mono_gchandle_get_target((IntPtr)h);
            size = mono_object_get_size(p);
        } finally {
            h.Free();
        }
        return size;
    }

    #endregion

    #region File Helpers
    /// <summary>
    /// Returns null when no TextAsset exists at path. The finally block unloads the asset after its
    /// text is read, so the asset is not kept in memory while the returned string stays valid.
    /// </summary>
    public static string LoadTextResource(string path) {
        var text = Resources.Load(path) as TextAsset;
        if(text == null) {
            return null;
        }
        try {
            return text.text;
        } finally {
            Resources.UnloadAsset(text);
        }
    }
    /// <summary>
    /// Collects, including from inactive children, the prefabs of IgPrefabRef components whose
    /// NeedDestroyPrefab is true, then repeats the walk on each of those prefabs. Collecting comes
    /// first, so the component array is fully read before the nested calls run.
    /// </summary>
    public static void DestroyInstatiationSource(GameObject obj) {
        if(obj == null) {
            return;
        }

        var preloadList = new List<GameObject>();

        var instances = obj.GetComponentsInChildren<IgPrefabRef>(true);
        if (instances != null) {
            foreach (var instanceRef in instances) {
                if (instanceRef != null && instanceRef.prefab != null) {
                    if (instanceRef.NeedDestroyPrefab()) {
                        preloadList.Add(instanceRef.prefab);
                    }
                }
            }
        }

        foreach (var pref in preloadList) {
            DestroyInstatiationSource(pref);
        }
    }

    /// <summary>The id of the current language (see IgLanguages).</summary>
    public static string GetCurLanguage() {
        return IgSingletonClassic<IgLocalization>.i.currentLanguage;
    }

    /// <summary>
    /// Writes the whole array at the stream's current position; a null array throws on data.Length.
    /// </summary>
    public static void WriteBytesToStream(byte[] data, MemoryStream stream) {
        stream.Write(data, 0, data.Length);
    }

    #endregion
}
