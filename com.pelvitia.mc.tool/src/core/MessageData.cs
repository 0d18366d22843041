/*
 * Plain data holders: a MessageData keeps a list of MessageSetting entries, each an integer key
 * with NAT type, message type and message strings.
 */
using System.Collections.Generic;

namespace com.pelvitia.mc.tool.core
{
    public class MessageData
    {
        public List<MessageSetting> MessageSettings { get; set; }

        public MessageData() { }
    }


    public class MessageSetting
    {
        public int Key { get; set; }

        public string NATType { get; set; }

        public string MessageType { get; set; }

        public string Message { get; set; }

        public MessageSetting() { }

    }
}
