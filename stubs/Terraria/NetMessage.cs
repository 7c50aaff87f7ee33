// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds NetMessage: there is no server, so what a client is asked to send is recorded in Sent.
namespace Terraria;

public static class NetMessage
{
    /// <summary>One packet a client was asked to send.</summary>
    public readonly record struct Message(int MsgType, int RemoteClient, int IgnoreClient, string Text, int Number, float Number2, float Number3, float Number4, int Number5);

    /// <summary>Everything sent since the game started, oldest first.</summary>
    public static readonly List<Message> Sent = new();

    /// <summary>Sends a packet; in single player nothing is sent.</summary>
    public static void SendData(int msgType, int remoteClient = -1, int ignoreClient = -1, string text = null, int number = 0, float number2 = 0f, float number3 = 0f, float number4 = 0f, int number5 = 0)
    {
        if (Main.netMode == 0)
        {
            return;
        }

        Sent.Add(new Message(msgType, remoteClient, ignoreClient, text, number, number2, number3, number4, number5));
    }

    /// <summary>Sends a packet when there is a connection to send it on; false in single player.</summary>
    public static bool TrySendData(int msgType, int remoteClient = -1, int ignoreClient = -1, string text = null, int number = 0, float number2 = 0f, float number3 = 0f, float number4 = 0f, int number5 = 0)
    {
        if (Main.netMode == 0)
        {
            return false;
        }

        SendData(msgType, remoteClient, ignoreClient, text, number, number2, number3, number4, number5);
        return true;
    }
}
