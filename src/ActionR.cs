/// <summary>
/// A delegate that returns a value; the first type argument is the result, the others are the
/// arguments (ActionR&lt;int, T, T&gt; compares two T, ActionR&lt;T, S&gt; maps an S to a T).
/// </summary>
public delegate R ActionR<R, A>(A a);
public delegate R ActionR<R, A, B>(A a, B b);
