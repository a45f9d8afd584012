/*
 * Hands out a repository of covariant type T and is itself disposable.
 */
using System;

namespace MinoVel.Core.Data
{
    public interface IRepositoryManager<out T> : IDisposable
    {
        T GetRepository();
    }
}
