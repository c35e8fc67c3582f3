/*
 * Disposable async file source for DCC sends that can seek and read into a buffer.
 */
using System;
using System.Threading.Tasks;

namespace monochrome
{
    public interface IDCCFileReader: IDisposable
    {
        Task Seek(ulong position);
        Task<uint> Read(byte[] buffer);
    }
}
