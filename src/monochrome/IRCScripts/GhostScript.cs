/*
 * Runs a one-shot ghost kill for a nick through the network's auth handler; it is started from the
 * constructor and reports through the script context.
 */
using System;
using IRCUtils;

namespace monochrome.IRCScripts
{
	class GhostScript
	{
		Auth.Handler m_auth;
		IScriptContext m_context;
		string m_victim;
		string m_password;
		
		public GhostScript(IScriptContext _context, string _victim, string _password)
		{
			m_context = _context;
			m_victim = _victim;
			m_password = _password;
			
			m_auth = Auth.CreateHandler(m_context);
			
			var dummy = Worker();
		}
		
		async System.Threading.Tasks.Task Worker()
		{
			try
			{
				// False means the network has no ghost command, and it is reported as a failure.
				if (!await m_auth.KillGhost(m_victim, m_password))
					throw new Exception("GHOST command not supported on this IRC network.");
				m_context.Done();
			}
			catch (Exception e)
			{
				m_context.Failure(e);
			}
		}
	}
}
