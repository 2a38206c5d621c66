/*
 * Declares the GameLogic class in DraneZa.Server, with no members.
 */
using DraneZa.Shared;

namespace DraneZa.Server;

public class GameLogic
{
}
