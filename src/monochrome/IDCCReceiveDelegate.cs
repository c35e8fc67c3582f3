/*
 * Callbacks a DCC receive uses to reach its host: creating or appending to the target file,
 * reporting progress, percent and status text, toggling the running state, and reporting
 * completion, where OnFinished's exception defaults to null.
 */
using System;
using System.Threading.Tasks;

namespace monochrome
{
    public interface IDCCReceiveDelegate
    {
        ulong FileSize { get; }
        Task<IDCCFileWriter> CreateFile();
        Task<IDCCFileWriter> AppendFile();
        
        void SetProgress(ulong bytesTransferred);
        void SetPercentDone(uint percentDone);

        string MainText { set; get; }
        string StatusText { set; get; }
        string SaveDialogFileName { set; get; }

        void OnFinished(Exception e = null);

        void ToggleRunning(bool bRunning);

        bool CanAcceptResume { get; }
    };
}
