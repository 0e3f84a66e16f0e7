using System;
using System.Collections.Generic;

namespace Keza
{
    /// <summary>A list that disposes its items when it is disposed.</summary>
    public class AutoDisposingList<T> : List<T>, IDisposable where T : IDisposable
    {
        public void Dispose()
        {
            foreach (var item in this)
                item?.Dispose();
            Clear();
        }
    }
}
