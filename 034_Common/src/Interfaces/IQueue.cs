/*
 * Minimal generic queue: take one item, add one item with an extra argument, and read the count.
 */
namespace Common.Interfaces
{
    public interface IQueue<T>
    {
        T Dequeue();
        void Enqueue(T t, object tmp);
        int Count { get; }
    }
}
