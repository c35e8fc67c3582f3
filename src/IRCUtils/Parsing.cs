// Imported by src/monochrome/ServerWindow.cs; nothing in it is used
namespace IRCUtils.Parsing
{
}
