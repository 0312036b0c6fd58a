/*
 * Two message kinds that each carry one string; the Messenger tells them apart by their type.
 */
namespace DesignPatterns
{
    public class ConsoleMessage : Message<string>
    {
        public ConsoleMessage(string text) : base(text) { }
    }

    public class IPchangedMessage : Message<string>
    {
        public IPchangedMessage(string ip) : base(ip) { }
    }
}
