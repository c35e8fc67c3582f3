/*
 * Operations every chat window offers: focusing, printing lines, clearing, closing, log targeting,
 * flashing, disconnection handling, and per-nick away, rename and host updates.
 */
namespace monochrome
{
    public interface IMessageWindow
    {
        void SwitchTo();
        void PrintOutputV2(TextLine line);
        void Clear();
        void Close();
        void SetLogTarget(object logTarget);
        void Flash(int flashLevel);
        void HandleDisconnection();
        void SetUserAway(string nick, bool isAway, string reasonOptional);
        void HandleNickChange(string oldNick, string newNick, bool clash);
        void UserHostHint(string nick, string userHost);
    };
}
