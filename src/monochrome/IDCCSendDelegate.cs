/*
 * Callbacks a DCC send uses: opening its source file, updating progress, percent and status text,
 * toggling running state, and reporting completion.
 */
using System;
using System.Threading.Tasks;

namespace monochrome
{
    public interface IDCCSendDelegate
    {
        Task<IDCCFileReader> OpenFile();

        void OnFinished(Exception e);

        string StatusText { get; set; }
        string MainText { get; set; }
        void SetProgress(ulong bytesTransferred);

        void SetPercentDone(uint percentDone);

        void ToggleRunning(bool bRunning);
    };
}
