/*
 * Event filters that turn IRC server and services replies into outcomes for a pending services
 * command. Each filter returns a ServicesCommandOK or ServicesCommandFailure marker once the
 * outcome is known, returns null for unrelated events, and for identify and ghost replies throws
 * PasswordIncorrect or NickNotRegistered instead. State such as the channel, inviter or service
 * nick is captured in small classes so their methods match the one-argument EventFilter shape.
 */
using System;

namespace monochrome.IRCScripts
{
    class ServicesCommands
    {
        public class ServicesCommandOK { }
        public class ServicesCommandFailure { }

        /// <summary>
        /// True for a PRIVMSG or NOTICE whose source nick, compared with Nicks.Equals, is the given
        /// service.
        /// </summary>
        static bool IsServiceMsg(IRCUtils.IRCEvent ev, string service)
        {
            return (ev.What == "PRIVMSG" || ev.What == "NOTICE")
                && IRCUtils.Nicks.Equals(IRCUtils.Nicks.Extract(ev.Source), service);
        }

        public static object BotInviteFilter(string chan, IRCUtils.IRCEvent ev, string inviter)
        {
            // Numeric 401 naming the inviter as its second field means the inviting service is not
            // reachable, so the invite fails.
            if (ev.What == "401")
            {
                if (ev.Data.Length >= 2)
                {
                    if (IRCUtils.Nicks.Equals(ev.Data[1], inviter))
                    {
                        return new ServicesCommandFailure();
                    }
                }
            }
            // An INVITE whose second field matches the requested channel is the success signal.
            if (ev.What == "INVITE")
            {
                if (IRCUtils.Nicks.Equals(ev.Data[1], chan))
                {
                    return new ServicesCommandOK();
                }
            }
            // Other service replies are scanned as words: any of identify, insufficient or
            // register, or the WordsPresent check on access, level and required, marks failure;
            // any other service text keeps waiting.
            if (IsServiceMsg(ev, inviter))
            {
                var words = Lingustics.StringToWords(ev.Data[1]);
                // Anope
                if (Lingustics.WordsPresentAny(words, new string[] { "identify", "insufficient", "register" })
                    // Chanserv
                    || Lingustics.WordsPresent(words, new string[] { "access", "level", "required" }))
                {
                    return new ServicesCommandFailure();
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Captures the channel and inviter so Proc can be passed where a single-event filter is
        /// expected.
        /// </summary>
        public class EventFilter_BotInvite
        {
            string chan, inviter;
            public EventFilter_BotInvite(string _chan, string _inviter) { chan = _chan; inviter = _inviter; }
            public object Proc(IRCUtils.IRCEvent ev)
            {
                return BotInviteFilter(chan, ev, inviter);
            }
        }

        /// <summary>
        /// Filters for replies from one services nick, given to the constructor as the message
        /// source.
        /// </summary>
        public class Replies
        {
            string m_source;
            public Replies(string source) { m_source = source; }
            public object EventFilter_IdentifyResponse(IRCUtils.IRCEvent ev)
            {
                if (IsServiceMsg(ev, m_source))
                {
                    var msg = ev.Data[1];
                    // The password-incorrect and not-registered checks run before the success
                    // check, so a message matching several is reported as an error.
                    if (Lingustics.IsMsgPasswordIncorrect(msg))
                        throw new PasswordIncorrect();
                    if (Lingustics.IsMsgNickNotRegistered(msg))
                        throw new NickNotRegistered();
                    if (Lingustics.IsMsgSuccessfullyIdentified(msg))
                        return new ServicesCommandOK();
                    return null;
                }
                return null;
            }

            public object EventFilter_GhostResponse(IRCUtils.IRCEvent ev)
            {
                // For ghost requests, any other message from the service that is neither error
                // counts as success.
                if (IsServiceMsg(ev, m_source))
                {
                    var msg = ev.Data[1];
                    if (Lingustics.IsMsgPasswordIncorrect(msg))
                        throw new PasswordIncorrect();
                    if (Lingustics.IsMsgNickNotRegistered(msg))
                        throw new NickNotRegistered();
                    return new ServicesCommandOK();
                }
                return null;
            }
        }

        public class NickservReplies: Replies
        {
            public NickservReplies(): base("NICKSERV") { }
        }

        public class QReplies: Replies
        {
            public QReplies() : base("Q") { }
        }
    }
}
