/*
 * Adapters that expose Unity's AsyncOperation and WWW through the IgProgress interface, and
 * IgProgressRange, which maps another IgProgress onto a sub-range. Nested ranges let several steps
 * report a single combined progress value.
 */
using UnityEngine;

public class IgAsyncOperationProgress: IgProgress {
	private AsyncOperation operation = null;
	public IgAsyncOperationProgress(AsyncOperation operation) {
		this.operation = operation;
	}

	public float progress { get { return operation.progress; } }

	public bool isDone { get { return operation.isDone; } }
}

public class IgWWWProgress: IgProgress {
	private WWW operation = null;
	public IgWWWProgress(WWW operation) {
		this.operation = operation;
	}

	public float progress { get { return operation.progress; } }

	public bool isDone { get { return operation.isDone; } }
}

public class IgProgressRange: IgProgress {
	private IgProgress operation = null;
	private float start = 0.0f;
	private float end = 1.0f;

	public IgProgressRange(IgProgress operation, float start, float end) {
		this.operation = operation;
		this.start = start;
		this.end = end;
	}

	/// <summary>
	/// The child's 0..1 progress is scaled into [start, end]. For example, start 0.5, end 1.0 and
	/// child 0.4 give 0.5 + 0.5 * 0.4 = 0.7.
	/// </summary>
	public float progress { get { return start + (end - start) * operation.progress; } }

	/// <summary>
	/// A range that ends below 1 never reports done, even after its operation finishes.
	/// </summary>
	public bool isDone { get { return operation.isDone && end >= 1.0f; } }
}
