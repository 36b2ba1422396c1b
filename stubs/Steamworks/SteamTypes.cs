// Stand-in for Facepunch.Steamworks value types (Steamworks.SteamId, Friend, Result, RoomEnter) as the game uses them.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator ulong(SteamId value)
        {
            return value.Value;
        }

        public static implicit operator SteamId(ulong value)
        {
            return new SteamId { Value = value };
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public struct Friend
    {
        public SteamId Id;

        public bool IsMe => Id.Value == SteamClient.SteamId.Value;

        // Only the local user is known to this client; anyone else shows as Steam shows an unknown user.
        public string Name => IsMe ? SteamClient.Name : "[unknown]";

        public override string ToString()
        {
            return $"{Name} ({Id})";
        }
    }

    public enum Result
    {
        None = 0,
        OK = 1,
        Fail = 2,
    }

    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
    }
}
