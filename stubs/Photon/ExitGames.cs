// Stands in for Photon's ExitGames.Client.Photon types: Hashtable, EventData and SendOptions.
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

public class Hashtable : Dictionary<object, object> { }

public class EventData
{
    public byte Code;
    public object CustomData;
}

public struct SendOptions
{
    public bool Reliable;
    public static readonly SendOptions SendReliable = new() { Reliable = true };
}
