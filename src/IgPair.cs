/// <summary>
/// A mutable two-field pair. Equals calls the other pair's members' Equals, so a null member there
/// throws.
/// </summary>
public class IgPair<T, U> {
	public T first;
	public U second;

	public IgPair() {
	}

	public IgPair(T first, U second) {
		this.first = first;
		this.second = second;
	}

	public bool Equals(IgPair<T, U> other) {
		return other.first.Equals(first) && other.second.Equals(second);
	}
}

public class IgIntPair: IgPair<int, int> {
	public IgIntPair(int first, int second): base(first, second) {
	}
}
