namespace TelvoZa.Models;

public enum UpdateType
{
    Patcher,
    GameClient
}
