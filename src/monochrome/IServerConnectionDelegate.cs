/*
 * Callbacks a server connection makes into its host UI: activity and log notices, creating query
 * and channel windows, switching to or moving windows by absolute index or relative delta,
 * checking for and applying external preference updates, picking and starting DCC sends and
 * receives, and manual away changes.
 */
using System;

namespace monochrome
{
    public interface IServerConnectionDelegate
    {
        
        void OnActivity();
        IMessageWindow NewQueryWindow(string forUser);
        IChannelWindow NewChannelWindow(string forChannel, ChannelStatus status);
        bool SwitchToWindowIndex(int index);
        void SwitchToWindowDelta(int delta);
        void MoveWindowDelta(IMessageWindow window, int delta);
        bool MoveWindowTo(IMessageWindow window, int index);
        bool CanExternalUpdatePreferences();
        void ExternalUpdatePreferences(PreferencesData prefs);
        void LogActivity(string context, TextLine line, int level);
        void OpenFileForDCCSend(Action<object, string> callMe, IMessageWindow context);
        void BeginDCCSend(object pathObj, DCCDescription desc);
        void BeginDCCReceive(DCCDescription desc, ulong _fileSize, PreferencesData _prefs, bool _autoAcceptTrigger);
        void OnManualAway(bool isAway);
    };
}
