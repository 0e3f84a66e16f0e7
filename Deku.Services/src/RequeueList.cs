namespace Deku.Services;

/// <summary>
/// Work list of the attachment source directory verifier: items wait in line, Peek shows the one
/// due next, Pop takes it out while it is checked, and Requeue puts a checked item back at the end
/// so every directory gets its turn. Not thread-safe; the verifier's loop is its only user.
/// </summary>
public class RequeueList<T>
{
    private readonly Queue<T> _items = new();

    public int Count => _items.Count;

    public T Peek() => _items.Peek();

    public T Pop() => _items.Dequeue();

    public void Push(T item) => _items.Enqueue(item);

    public void Requeue(T item) => _items.Enqueue(item);
}
