/*
 * Disposable async DCC target file that can be sought, truncated or extended, measured and
 * written.
 */
using System;
using System.Threading.Tasks;

namespace monochrome
{
    public interface IDCCFileWriter: IDisposable
    {
        Task Seek(ulong position);
        Task SetLength(ulong length);
        Task<ulong> GetLength();
        Task Write(byte[] buffer, uint length);
    }
}
