using System.Linq;
using Xunit;

namespace monochrome.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void JoinAndTalk()
		{
			string nick = App.Nick("smk");
			using (var other = new RawClient(App.Nick("oth")))
			{
				ServerWindow server = App.Connect(nick);
				App.Type(server, "/join #smoke");
				ChannelWindow chan = App.Window<ChannelWindow>(server, "#smoke");
				other.Send("JOIN #smoke");
				App.Type(chan, "hello there");
				other.Expect("PRIVMSG #smoke :hello there");
				App.WaitForLine(chan, "hello there");
				App.Disconnect(server);
			}
		}
	}
}
